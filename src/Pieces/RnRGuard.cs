/*
 * Keeps the Recycle_N_Reclaim plugin's bulk recycle off Rune Cache inventories. Patch finds the
 * plugin by its GUID in the chainloader and looks up the reclaimer type by name in that plugin's
 * assembly, then Install binds the method and adds a first-priority prefix. The outcome is kept in
 * State ("absent", "ok" or the failure reason) and logged. The prefix lets the call through for
 * any other inventory; for a Rune Cache it tells the player and skips it.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Hoard.Pure;

namespace Hoard.Pieces
{
	/// <summary>
	/// Keeps Recycle_N_Reclaim's "Reclaim all" off a Rune Cache: it recycles into the same container,
	/// which a Rune Cache refuses, so items could be lost.
	/// </summary>
	static class RnRGuard
	{
		internal const string ReclaimerType = "Recycle_N_Reclaim.GamePatches.Recycling.Reclaimer";
		internal static string State { get; private set; } = "not bound yet";

		public static void Patch( Harmony harmony )
		{
			PluginInfo plugin;
			if(!Chainloader.PluginInfos.TryGetValue("Renberex.Recycle_N_Reclaim", out plugin) || plugin?.Instance == null)
			{
				State = "absent";
				Log.Info("bind", "Recycle_N_Reclaim not installed: no Reclaim all to guard for the Rune Cache");
				return;
			}
			// throwOnError false turns a renamed or missing type into null, which becomes a logged
			// reason instead of an exception.
			Type reclaimer = plugin.Instance.GetType().Assembly.GetType(ReclaimerType, throwOnError: false);
			string why = reclaimer == null
				? "type " + ReclaimerType + " not found"
				: Install(harmony, reclaimer);
			State = why ?? "ok";
			if(why == null)
				Log.Info("bind", "ok Recycle_N_Reclaim "
					+ plugin.Metadata.Version + " " + ReclaimerType + ".RecycleInventoryForAllRecipes: "
					+ "Reclaim all does nothing on a Rune Cache");
			else
				Log.Warn("bind", "failed Recycle_N_Reclaim "
					+ ReclaimerType + ".RecycleInventoryForAllRecipes (" + why + "); "
					+ "Reclaim all on a Rune Cache could lose items: exclude hoard_runecache "
					+ "in its ExcludeLists yml");
		}

		/// <summary>
		/// Returns null on success, else the innermost exception message; a binding or patching
		/// failure is caught here, so Patch never throws from it.
		/// </summary>
		internal static string Install( Harmony harmony, Type reclaimer )
		{
			try
			{
				MethodInfo method = Bind.Method(reclaimer, "RecycleInventoryForAllRecipes",
					new[] { typeof(Inventory), typeof(string), typeof(Player) }, typeof(void), true);
				// Priority.First, so the guard runs before default-priority prefixes.
				harmony.Patch(method, prefix: new HarmonyMethod(
					AccessTools.Method(typeof(RnRGuard), nameof(Prefix)), priority: Priority.First));
				return null;
			}
			catch(Exception e) { return Log.Innermost(e); }
		}

		/// <summary>
		/// __0 binds the patched method's first argument by position, so the prefix does not depend
		/// on its parameter names; returning false skips the original method.
		/// </summary>
		static bool Prefix( Inventory __0 )
		{
			if(!RuneCaches.IsRuneCache(__0)) return true;
			Log.Debug("runecache", "Reclaim all skipped: it recycles into the same container, which a Rune Cache refuses (items could be lost)");
			RuneCacheRules.Tell("$hoard_shelf_noreclaim");
			return false;
		}
	}
}
