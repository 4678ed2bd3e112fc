using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Hoard.Pure;
using Jotunn.Configs;
using UnityEngine;

namespace Hoard.Pieces
{
	/// <summary>
	/// Live costs: configured lists are mapped a prefab at a time through ObjectDB; a setting naming
	/// an unknown item is reported and its default used instead.
	/// </summary>
	static class PieceCosts
	{
		public static void ApplyAll( string why )
		{
			// Both costs come before the Rune Cache height. Each call returns early on its own if
			// its prefab is missing.
			ApplyCost(true, why);
			ApplyCost(false, why);
			ApplyRows(why);
		}

		/// <summary>
		/// Set one Hoard cost on its piece prefab and on every live piece of that kind, once the item
		/// database is populated.
		/// </summary>
		public static void ApplyCost( bool vault, string why )
		{
			GameObject go = vault ? VaultPiece.Prefab : RuneCachePiece.Prefab;
			// An empty ObjectDB would make every item look missing and force the default fallback,
			// so nothing is mapped yet.
			if(go == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
			string note;
			List<Cost> costs = Resolve(vault ? Cfg.HoardBuildCost : Cfg.RuneCacheBuildCost, out note);
			Piece prefab = go.GetComponent<Piece>();
			// The prefab covers future builds, and the loop below covers pieces already placed.
			prefab.m_resources = Requirements(costs);
			int live = 0;
			foreach(HoardPiece h in UnityEngine.Object.FindObjectsByType<HoardPiece>(FindObjectsSortMode.None))
			{
				// RuneCacheMarker tells the kinds apart: without it the piece is a vault.
				if((h.GetComponent<RuneCacheMarker>() == null) != vault) continue; // other kind's
				Piece piece = h.GetComponent<Piece>();
				if(piece == null) continue;
				piece.m_resources = Requirements(costs);
				live++;
			}
			Log.Info("piece", string.Format(
				"{0} cost [{1}]{2} ({3}); {4} live piece(s) updated",
				vault ? "hoard_vault" : "hoard_runecache",
				PieceKit.Describe(prefab.m_resources), note, why, live));
		}

		/// <summary>
		/// Set the Rune Cache prefab's height from the configured free rows; existing caches take it
		/// when their area next loads.
		/// </summary>
		public static void ApplyRows( string why )
		{
			GameObject prefab = RuneCachePiece.Prefab;
			Container c = prefab != null ? prefab.GetComponent<Container>() : null;
			int rows = ShelfMap.Height(Cfg.RuneCacheFreeRows.Value);
			// Unchanged heights return early, so repeated applies do not log again.
			if(c == null || c.m_height == rows) return;
			c.m_height = rows;
			Log.Info("piece", string.Format(
				"{0}: new Rune Caches are {1}x{2} ({3} free rows, {4}); " +
				"existing ones take it when their area next loads " +
				"(never fewer rows than their items need)",
				"hoard_runecache",
				c.m_width, c.m_height, Cfg.RuneCacheFreeRows.Value, why));
		}

		internal static List<Cost> Resolve( ConfigEntry<string> entry, out string note )
		{
			note = "";
			List<Cost> costs = Cfg.PieceCost(entry);
			string missing = FirstMissing(costs);
			if(missing == null) return costs;
			Log.Warn("cfg", string.Format(
				"{0} {1} '{2}': no item prefab '{3}'; using the default '{4}'",
				entry.Definition.Section, entry.Definition.Key, entry.Value, missing, entry.DefaultValue));
			string ignore;
			// The default's parse result is not checked. Any item still unknown is dropped by
			// Requirements.
			TierTable.TryParseCosts((string)entry.DefaultValue, out costs, out ignore);
			note = " (default: unknown item in the setting)";
			return costs;
		}

		static string FirstMissing( List<Cost> costs )
		{
			foreach(Cost c in costs)
				if(Item(c.Prefab) == null) return c.Prefab;
			return null;
		}

		static ItemDrop Item( string prefab )
		{
			GameObject p = ObjectDB.instance.GetItemPrefab(prefab);
			return p != null ? p.GetComponent<ItemDrop>() : null;
		}

		static Piece.Requirement[] Requirements( List<Cost> costs )
		{
			List<Piece.Requirement> reqs = new List<Piece.Requirement>();
			foreach(Cost c in costs)
			{
				ItemDrop drop = Item(c.Prefab);
				// Unknown items are skipped, so a cost never holds a null item.
				if(drop == null) continue;
				// The amount is fixed across levels, and resources come back when the piece is
				// removed.
				reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = c.Amount, m_amountPerLevel = 0, m_recover = true });
			}
			return reqs.ToArray();
		}

	}
}
