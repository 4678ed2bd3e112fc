using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Hoard.Access;
using Hoard.Net;
using Jotunn.Managers;
using UnityEngine;

namespace Hoard.Pieces
{
    // Ward scan, the vault's tier looks and the client upgrade, ticked together.
    internal sealed class TierFeature : IFeature
    {
        public string Name => "Tiers";
        public bool Core => false;

        public void Init()
        {
            // One tick drives the ward scan, the looks and the upgrade, in that order.
            Plugin.Tick += Tick;
            ClientSession.TierChanged += HoardTierModel.RefreshAll;
            ClientSession.StoresChanged += HoardTierModel.RefreshAll;
            // The changed setting's value is ignored, and every vault is simply made due.
            Cfg.WardSettingChanged += _ => HoardTierModel.RefreshAll();
        }

        // The vault is another HoardPiece: VaultFeature registers it.
        public void RegisterPrefabs() { }

        /// <summary>
        /// No patches of its own. Null means no error.
        /// </summary>
        public string Patch(HarmonyLib.Harmony harmony) => null;

        static void Tick()
        {
            // Each step has its own try, so a failing step never stops the ones after it.
            try { Wards.Tick(); }
            catch (Exception e) { Once("wards", "ward scan failed: " + Log.Innermost(e)); }

            // A dedicated server has no visible pieces.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try { HoardTierModel.TickAll(); }
            catch (Exception e) { Once("look", "tier look failed: " + Log.Innermost(e)); }

            // The ward upgrade runs from here too.
            try { ClientUpgrade.Tick(); }
            catch (Exception e) { Once("upgrade", "upgrade tick failed: " + Log.Innermost(e)); }
        }

        // Each failure kind is reported once, so a recurring failure never floods.
        static readonly HashSet<string> Reported = new HashSet<string>();

        static void Once(string key, string msg)
        {
            // Add is false for a key already reported.
            if (Reported.Add(key)) Log.Error("tier", msg + " (reported once)");
        }
    }

    // One piece, several shapes: child holders on the GameObject, one per tier model, cloned out of
    // existing chests, plus coin stacks and a pile. A missing clone doesn't show the wrong level: the
    // tier falls back to the nearest model below it, and the problem is logged here. The per-instance
    // switch is HoardTierModel; at build the first holder shows.
    internal static class TierVisuals
    {
        // What the last Build made, for the logs.
        internal static string Summary = "";

        // Headless gets the collider and the empty holders alone: no meshes.
        public static string Build(GameObject vault)
        {
            // Headless builds skip the meshes but still get the holders, so HoardTierModel finds
            // the same names everywhere.
            Summary = BuildInto(vault, !PieceKit.Headless);
            return Summary;
        }

        internal static string BuildInto(GameObject vault, bool meshes)
        {
            // This runs after VaultPiece has destroyed the chest's children, so this collider and
            // the holders survive.
            var col = new GameObject("HoardCollider") { layer = vault.layer };
            col.transform.SetParent(vault.transform, false);
            var box = col.AddComponent<BoxCollider>();
            box.size = Keys.VaultColliderSize;
            box.center = Keys.VaultColliderCenter;

            var models = Keys.TierModels;
            var chests = new Transform[models.Length];
            for (int i = 0; i < models.Length; i++)
            {
                var h = new GameObject(models[i].Child) { layer = vault.layer };
                h.transform.SetParent(vault.transform, false);
                // Every tier model is shown at 1.5 times the size of its source prefab.
                h.transform.localScale = Vector3.one * 1.5f;
                // Only the first holder is on at build, and HoardTierModel switches them per
                // instance.
                h.SetActive(i == 0);
                chests[i] = h.transform;
            }

            var coins = new GameObject("Coins") { layer = vault.layer };
            coins.transform.SetParent(vault.transform, false);
            var stacks = new Transform[3];
            for (int i = 0; i < stacks.Length; i++) stacks[i] = Holder(coins.transform, "Stack" + (i + 1));
            // The pile is scaled 1.3 and the stacks 1.
            Transform pile = Holder(coins.transform, "Pile", 1.3f);
            // HoardTierModel looks up the holders by these names: each tier's Child, "Coins",
            // "Stack1" to "Stack3" and "Pile".
            vault.AddComponent<HoardTierModel>();

            if (!meshes)
                return $"collider + {models.Length} empty tier holders and coin holders (headless: no meshes)";

            var problems = new List<string>();
            var parts = new List<string>();
            for (int i = 0; i < models.Length; i++)
            {
                int n = CloneModel(models[i], chests[i], problems);
                // For example "Child=3/4" when one of four paths is missing from the source.
                parts.Add($"{models[i].Child}={n}/{models[i].Paths.Length}");
            }

            int made = 0;
            MeshFilter stackSrc = FindMesh("treasure_stack", "coin_stack", problems, out Transform stackRoot);
            if (stackSrc != null)
                foreach (Transform h in stacks) { MeshCopy(stackSrc, stackRoot, h, "coin_stack"); made++; }
            MeshFilter pileSrc = FindMesh("treasure_pile", "treasure_pile", problems, out Transform pileRoot);
            if (pileSrc != null) { MeshCopy(pileSrc, pileRoot, pile, "treasure_pile"); made++; }
            if (problems.Count > 0)
                Log.Warn("piece", "tier models: " + string.Join("; ", problems) + " (those tiers show the model below them)");
            return $"collider + tier models [{string.Join(", ", parts)}] + {made}/4 coin meshes";
        }

        static Transform Holder(Transform parent, string name, float scale = 1f)
        {
            var h = new GameObject(name) { layer = parent.gameObject.layer };
            h.transform.SetParent(parent, false);
            h.transform.localScale = Vector3.one * scale;
            h.SetActive(false);
            return h.transform;
        }

        // The named parts of the source prefab, kept at their local poses. Everything but transforms,
        // mesh filters, renderers and LOD groups goes, colliders included.
        static int CloneModel(TierModel model, Transform holder, List<string> problems)
        {
            GameObject src = PrefabManager.Instance.GetPrefab(model.Prefab);
            // A missing prefab leaves the holder empty. HoardTierModel.Show treats an empty holder
            // as absent and steps down.
            if (src == null) { problems.Add(model.Prefab + " not found"); return 0; }
            int n = 0;
            foreach (string path in model.Paths)
            {
                Transform t = src.transform.Find(path);
                if (t == null) { problems.Add(model.Prefab + " has no " + path); continue; }
                // worldPositionStays false keeps the part's local pose under the holder, and the
                // name drops Unity's "(Clone)".
                GameObject c = UnityEngine.Object.Instantiate(t.gameObject, holder, false);
                c.name = t.name;
                StripToVisuals(c);
                n++;
            }
            return n;
        }

        static void StripToVisuals(GameObject go)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                // A component whose script is missing comes back as null.
                if (c == null) continue;
                if (c is Transform || c is MeshFilter || c is Renderer || c is LODGroup) continue;
                // Immediate, so the stripped components are gone before the prefab is registered.
                UnityEngine.Object.DestroyImmediate(c);
            }
        }

        static MeshFilter FindMesh(string prefab, string meshName, List<string> problems, out Transform root)
        {
            root = null;
            GameObject src = PrefabManager.Instance.GetPrefab(prefab);
            if (src == null) { problems.Add(prefab + " not found"); return null; }
            root = src.transform;
            foreach (MeshFilter mf in src.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || mf.sharedMesh.name != meshName) continue;
                var r = mf.GetComponent<MeshRenderer>();
                // Only a mesh with an enabled renderer counts, and the first match wins.
                if (r != null && r.enabled) return mf;
            }
            problems.Add(prefab + " has no enabled mesh '" + meshName + "'");
            return null;
        }

        static void MeshCopy(MeshFilter src, Transform srcRoot, Transform parent, string name)
        {
            var c = new GameObject(name) { layer = parent.gameObject.layer };
            c.transform.SetParent(parent, false);
            // Re-based from the source's own root: whatever the prefab nests around the mesh stays out.
            Matrix4x4 m = srcRoot.worldToLocalMatrix * src.transform.localToWorldMatrix;
            c.transform.localPosition = m.GetColumn(3);
            c.transform.localRotation = m.rotation;
            c.transform.localScale = m.lossyScale;
            c.AddComponent<MeshFilter>().sharedMesh = src.sharedMesh;
            var r = c.AddComponent<MeshRenderer>();
            MeshRenderer srcR = src.GetComponent<MeshRenderer>();
            // FindMesh only returns a filter that has a MeshRenderer, so srcR isn't null.
            r.sharedMaterials = srcR.sharedMaterials;
            r.shadowCastingMode = srcR.shadowCastingMode;
            r.receiveShadows = srcR.receiveShadows;
        }
    }
}
