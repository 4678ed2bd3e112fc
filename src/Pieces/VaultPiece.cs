using System;
using BepInEx.Configuration;
using Hoard.Access;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Hoard.Pieces
{
    // The core feature: the Vault piece and the immunity insurance.
    internal sealed class VaultFeature : IFeature
    {
        public string Name => "Vault";
        public bool Core => true;

        public void Init()
        {
            // Costs are applied again once the pieces are registered.
            PieceManager.OnPiecesRegistered += () => PieceCosts.ApplyAll("pieces registered");
        }

        public void RegisterPrefabs() => VaultPiece.Register(this);

        public string Patch(HarmonyLib.Harmony harmony)
        {
            string err = Immunity.Patch(harmony);
            if (err == null) Log.Info("piece", "immunity insurance installed (WearNTear.ApplyDamage refuses every Hoard piece)");
            return err;
        }
    }

    // The Vault: cloned from the wooden chest piece, stripped of its behaviour components and its
    // children, made immune to damage, with the tier models on top. Built with the hammer (Misc) at a
    // workbench, at the configured cost.
    internal static class VaultPiece
    {
        // The registered Vault prefab.
        internal static GameObject Prefab { get; private set; }

        public static void Register(IFeature feature)
        {
            var config = new PieceConfig
            {
                Name = "$hoard_vault",
                Description = "$hoard_vault_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = PieceKit.Requirements(Cfg.HoardBuildCost),
                // Off while Hoard is off: the build card stays, greyed.
                Enabled = Health.CoreOk,
            };
            var custom = new CustomPiece("hoard_vault", "piece_chest_wood", config);
            GameObject p = custom.PiecePrefab;
            if (p == null) { Health.Fail(feature, "base piece 'piece_chest_wood' not found, so the Hoard piece can't be registered"); return; }

            int stripped = PieceKit.Strip(p, null);

            // The chest's own children go: the tier models replace them.
            for (int i = p.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(p.transform.GetChild(i).gameObject);

            ZNetView nview = p.GetComponent<ZNetView>();
            // A persistent view keeps the piece's ZDO saved with the world.
            if (nview != null) nview.m_persistent = true;

            WearNTear wear = p.GetComponent<WearNTear>();
            if (wear == null) { Health.Fail(feature, "'piece_chest_wood' has no WearNTear"); return; }
            Immunity.Apply(wear);
            // The wear looks pointed at the removed children.
            wear.m_new = null;
            wear.m_worn = null;
            wear.m_broken = null;
            wear.m_snow = null;
            wear.m_snowWorn = null;
            wear.m_snowBroken = null;
            wear.m_wet = null;

            // A free cost must not fall back to the chest's own.
            if (config.Requirements.Length == 0)
                p.GetComponent<Piece>().m_resources = new Piece.Requirement[0];

            // Runs after the children are gone, so the loop above can't destroy the tier holders.
            string visuals = TierVisuals.Build(p);

            p.AddComponent<HoardPiece>();
            p.AddComponent<HoardVault>();

            if (!PieceManager.Instance.AddPiece(custom)) { Health.Fail(feature, "Jotunn refused the Hoard piece"); return; }
            // Prefab is set only once Jotunn has accepted the piece.
            Prefab = p;

            Immunity.IsApplied(wear, out string immunity);
            Log.Info("piece", $"hoard_vault: hammer/Misc at a workbench, from piece_chest_wood ({stripped} behaviour components stripped, no Container), "
                + $"cost [{PieceKit.Describe(config.Requirements)}], {visuals}; immunity {immunity}"
                + (Health.CoreOk ? "" : "; NOT buildable (Hoard is off)"));
        }
    }
}
