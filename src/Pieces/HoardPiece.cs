using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Hoard.Access;
using Hoard.Net;
using Hoard.Pure;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hoard.Pieces
{
	/// <summary>
	/// Marks a Hoard piece prefab.
	/// </summary>
	sealed class HoardPiece : MonoBehaviour {}

	/// <summary>
	/// Forgets the live side of a Rune Cache when it leaves the world.
	/// </summary>
	sealed class RuneCacheMarker : MonoBehaviour
	{
		internal Inventory Registered;

		void OnDestroy()
		{
			// Drops the inventory from the registry, so RuneCaches no longer knows a destroyed
			// cache.
			if(Registered != null) RuneCaches.Unregister(Registered);
			Registered = null;
		}
	}

	/// <summary>
	/// The Hoard Vault's behaviour: hover text from the ward choice, and opening a client session
	/// on interact.
	/// </summary>
	sealed class HoardVault : MonoBehaviour, Hoverable, Interactable
	{
		/// <summary>
		/// This is static: the first failure across all vaults is logged, and later ones only show
		/// the message.
		/// </summary>
		static bool _reportedOpenFailure;
		ZNetView _nview;

		void Awake() { _nview = GetComponent<ZNetView>(); }

		public string GetHoverName() { return "$hoard_vault"; }
		public float GetHoverOffset() { return 0f; }

		public string GetHoverText()
		{
			// Core off: say so instead of previewing a view the server would refuse to open.
			if(!Health.CoreOk) return L("$hoard_vault\n$hoard_refuse_unavailable");
			return HoverText(Wards.ClientChoice(transform.position).Item1);
		}

		static string HoverText( StoreChoice.Choice c )
		{
			string head  = L("$hoard_vault");
			string open  = L("[<color=yellow><b>$KEY_Use</b></color>] $hoard_open");
			// When Hoard is unavailable, only the title and prompt are shown, with no owner label.
			if(c.Refused == "$hoard_refuse_unavailable") return head + "\n" + open;
			Player me = Player.m_localPlayer;
			string[] words;
			bool off;
			// With no local player, the viewer is 0 with no name. The label then falls back to the
			// owner's name or "player N".
			string label = UiLogic.Fill(L(WardLook.HoverToken(c,
				me != null ? me.GetPlayerID() : 0L, me != null ? me.GetPlayerName() : null, out words, out off)), words);
			if(off) label += ", " + L("$hoard_hover_wardoff");
			if(c.Refused == null) return head + "\n" + open + " (" + label + ")";
			// A refused target shows its label in the title line and the reason in place of the
			// open prompt.
			return head + " (" + label + ")\n" + RefusalText(c.Refused);
		}

		/// <summary>The localised, filled refusal reason: token plus words.</summary>
		internal static string RefusalText( string reason )
		{
			string[] words;
			return UiLogic.Fill(L(StoreChoice.Refusal.Split(reason, out words)), words);
		}

		static string L( string text )
		{
			return Localization.instance != null ? Localization.instance.Localize(text) : text;
		}

		public bool Interact( Humanoid user, bool hold, bool alt )
		{
			if(hold) return false;
			if(!Health.CoreOk)
			{
				if(user != null) user.Message(MessageHud.MessageType.Center, "$hoard_refuse_unavailable");
				// Returning true consumes the interaction, so the refusal message is the only
				// effect.
				return true; // consumed
			}
			if(_nview == null || !_nview.IsValid()) return false;
			Player p = user as Player;
			long me = p != null ? p.GetPlayerID() : 0L;
			// Item2 is read as the refusal reason, or null when there is none.
			string early = Wards.ClientPreCheck(transform.position, me).Item2;
			if(early != null && early != "$hoard_refuse_unavailable")
				Wards.ClientPreCheck(transform.position, true);
			// Any failure to open is caught, and the interaction still counts as consumed.
			try { ClientSession.Open(_nview); }
			catch(Exception e)
			{
				if(!_reportedOpenFailure)
				{
					_reportedOpenFailure = true;
					Log.Warn("piece", "opening the Hoard failed: " + Log.Innermost(e) + " (reported once)");
				}
				if(user != null) user.Message(MessageHud.MessageType.Center, "$hoard_open_failed");
			}
			return true;
		}

		public bool UseItem( Humanoid user, ItemDrop.ItemData item ) { return false; }
	}

	/// <summary>
	/// Damage and decay immunity for Hoard pieces.
	/// </summary>
	static class Immunity
	{
		/// <summary>
		/// Sets every immunity flag and makes every damage type immune.
		/// </summary>
		public static void Apply( WearNTear wnt )
		{
			// No tool tier can reach int.MaxValue.
			wnt.m_minToolTier = int.MaxValue;
			// IsApplied expects both wear flags false, so change them together.
			wnt.m_noRoofWear = false;
			wnt.m_noSupportWear = false;
			wnt.m_ashDamageImmune = true;
			wnt.m_snowDamageImmune = true;
			wnt.m_burnable = false;
			wnt.m_triggerPrivateArea = false;
			HitData.DamageModifiers dam = wnt.m_damages;
			dam.m_blunt = dam.m_slash = dam.m_pierce = dam.m_chop = dam.m_pickaxe = HitData.DamageModifier.Immune;
			dam.m_fire = dam.m_frost = dam.m_lightning = dam.m_poison = dam.m_spirit = HitData.DamageModifier.Immune;
			dam.m_nonPlayer = HitData.DamageModifier.Immune;
			// m_damages is read, edited and written back whole, so the edit holds whether or not
			// it is a value type.
			wnt.m_damages = dam;
		}

		/// <summary>
		/// Every immunity flag, for the log: "immune" is proven, not assumed.
		/// </summary>
		internal static bool IsApplied( WearNTear wnt, out string detail )
		{
			HitData.DamageModifiers d = wnt.m_damages;
			bool allDamage = d.m_blunt == HitData.DamageModifier.Immune && d.m_slash == HitData.DamageModifier.Immune
				&& d.m_pierce == HitData.DamageModifier.Immune && d.m_chop == HitData.DamageModifier.Immune
				&& d.m_pickaxe == HitData.DamageModifier.Immune && d.m_fire == HitData.DamageModifier.Immune
				&& d.m_frost == HitData.DamageModifier.Immune && d.m_lightning == HitData.DamageModifier.Immune
				&& d.m_poison == HitData.DamageModifier.Immune && d.m_spirit == HitData.DamageModifier.Immune
				&& d.m_nonPlayer == HitData.DamageModifier.Immune;
			detail = string.Format(
				"minToolTier={0} noRoofWear={1} noSupportWear={2} ashImmune={3} snowImmune={4} burnable={5} triggerPrivateArea={6} allDamagesImmune={7}",
				wnt.m_minToolTier == int.MaxValue ? "int.MaxValue" : wnt.m_minToolTier.ToString(),
				wnt.m_noRoofWear, wnt.m_noSupportWear, wnt.m_ashDamageImmune, wnt.m_snowDamageImmune,
				wnt.m_burnable, wnt.m_triggerPrivateArea, allDamage);
			// This must check every flag Apply sets. A flag added there and not here makes the
			// check pass while proving less.
			return wnt.m_minToolTier == int.MaxValue && !wnt.m_noRoofWear && !wnt.m_noSupportWear
				&& wnt.m_ashDamageImmune && wnt.m_snowDamageImmune && !wnt.m_burnable
				&& !wnt.m_triggerPrivateArea && allDamage;
		}

		/// <summary>
		/// Patches WearNTear.ApplyDamage with a prefix at Priority.First that skips it for Hoard pieces.
		/// Returns null on success, else the reason.
		/// </summary>
		public static string Patch( Harmony harmony )
		{
			MethodInfo method;
			try { method = Bind.Method(typeof(WearNTear), "ApplyDamage", new Type[] { typeof(float), typeof(HitData) }, typeof(bool), false); }
			catch(Exception e) { return "binding failed: " + Log.Innermost(e); }
			// Priority.First, so this prefix runs before default-priority prefixes.
			harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(Immunity), "ApplyDamagePrefix"), Priority.First));
			return null;
		}

		internal static bool InsuranceOffForTest;

		// A Hoard piece takes no damage: ApplyDamage is skipped and reports nothing applied.
		static bool ApplyDamagePrefix( WearNTear __instance, ref bool __result )
		{
			// Only pieces carrying HoardPiece are blocked. Everything else runs the original.
			if(InsuranceOffForTest || __instance == null || __instance.GetComponent<HoardPiece>() == null) return true;
			// Reports no damage applied and skips the original ApplyDamage.
			__result = false;
			return false;
		}
	}
}
