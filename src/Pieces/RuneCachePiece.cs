/*
 * Builds the Rune Cache piece by cloning a game chest through Jotunn, stripping every listed
 * behaviour except its Container, reshaping that container and making the piece damage-immune
 * before adding it. Prefab and PrefabPiece are set only after Jotunn accepts the piece, so on each
 * earlier failure reported through Health.Fail they stay null, and PieceCosts then leaves costs
 * and rows alone.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Hoard.Pure;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hoard.Pieces
{
	/// <summary>
	/// The Rune Cache piece: a public, damage-immune 8-wide chest cloned from the wardrobe chest,
	/// with its other behaviours stripped.
	/// </summary>
	static class RuneCachePiece
	{
		internal static GameObject Prefab { get; private set; }
		internal static Piece PrefabPiece { get; private set; }

		/// <summary>
		/// Registers the piece always; it is buildable only when Core is up and `rulesReady`.
		/// </summary>
		public static void Register( IFeature feature, bool rulesReady )
		{
			// An unbuildable piece is still configured and added, only with Enabled false.
			bool buildable = Health.CoreOk && rulesReady;
			PieceConfig cfg = new PieceConfig
			{
				Name = "$hoard_runecache", Description = "$hoard_runecache_desc",
				PieceTable = PieceTables.Hammer, Category = PieceCategories.Misc,
				Requirements = PieceKit.Requirements(Cfg.RuneCacheBuildCost), Enabled = buildable
			};
			CustomPiece cp = new CustomPiece("hoard_runecache", "piece_chest_warderobe", cfg);
			GameObject go = cp.PiecePrefab;
			if(go == null) { Health.Fail(feature, "base piece 'piece_chest_warderobe' not found, so the Rune Cache can't be registered"); return; }
			// Container is passed as the one kept type, so the chest keeps its storage; the
			// stripped count goes to the log.
			int stripped = PieceKit.Strip(go, typeof(Container));
			Piece piece = go.GetComponent<Piece>();
			Container cont = go.GetComponent<Container>();
			WearNTear wnt = go.GetComponent<WearNTear>();
			if(piece == null || cont == null || wnt == null)
			{
				Health.Fail(feature, "'piece_chest_warderobe' lacks Piece/Container/WearNTear"); return; }
			piece.m_craftingStation = null;
			// An empty configured cost list also clears the clone's resources directly, making the
			// piece free.
			if(cfg.Requirements.Length == 0) piece.m_resources = new Piece.Requirement[0];
			cont.m_name = "$hoard_runecache";
			cont.m_privacy = Container.PrivacySetting.Public;
			// Guard-stone checks stay on, so ward access still applies even though privacy is
			// Public.
			cont.m_checkGuardStone = true;
			cont.m_autoDestroyEmpty = false;
			cont.m_width = ShelfMap.Width;
			// The log reports this height as 6 shelf rows plus the configured free rows.
			cont.m_height = ShelfMap.Height(Cfg.RuneCacheFreeRows.Value);
			ZNetView nview = go.GetComponent<ZNetView>();
			if(nview != null) nview.m_persistent = true;
			Immunity.Apply(wnt);
			go.AddComponent<HoardPiece>();
			go.AddComponent<RuneCacheMarker>();
			if(!PieceManager.Instance.AddPiece(cp)) { Health.Fail(feature, "Jotunn refused the Rune Cache piece"); return; }
			Prefab = go;
			PrefabPiece = piece;
			// Only the detail string is used here, for the log; the returned bool is not checked.
			string immune; Immunity.IsApplied(wnt, out immune);
			Log.Info("piece", string.Format(
				"{0}: hammer/Misc, no crafting station (near-table rule, {1:0.#} m), from {2} ({3} behaviour components stripped), Public, {4}x{5} (6 shelf rows + {6} free), cost [{7}], doors {8}; immunity {9}{10}",
				"hoard_runecache", Cfg.RuneCacheTableRange.Value, "piece_chest_warderobe", stripped, cont.m_width, cont.m_height, Cfg.RuneCacheFreeRows.Value,
				PieceKit.Describe(cfg.Requirements),
				cont.m_open != null && cont.m_closed != null ? cont.m_open.name + "/" + cont.m_closed.name : "none",
				immune, buildable ? "" : "; NOT buildable (" + (Health.CoreOk ? "its rules are off" : "Hoard is off") + ")"));
		}
	}
}
