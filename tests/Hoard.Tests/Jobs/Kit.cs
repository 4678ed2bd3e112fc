using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit.Sdk;

namespace Hoard.Tests.Jobs
{
    /// <summary>The job tests' shared steps: items and cells, pieces, wards, world keys, polling.</summary>
    static class Kit
    {
        public static Inventory Inv => Player.m_localPlayer.GetInventory();

        public static string Cell(ItemDrop.ItemData i) => i.m_gridPos.x + " " + i.m_gridPos.y;

        /// <summary>How many of the prefab the inventory holds (the player's unless another is given).</summary>
        public static int Count(string prefab, Inventory inv = null) =>
            (inv ?? Inv).GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>The player's newest stack of the prefab.</summary>
        public static ItemDrop.ItemData Newest(string prefab) => Inv.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>Runs a give line and returns the stack it made (or joined).</summary>
        public static ItemDrop.ItemData Give(Game g, string line)
        {
            var had = new HashSet<ItemDrop.ItemData>(Inv.GetAllItems());
            g.Run("give " + line);
            return Inv.GetAllItems().FirstOrDefault(i => !had.Contains(i)) ?? Newest(line.Split(' ')[0]);
        }

        /// <summary>A free cell of the player's main grid below the hotbar row (which Deposit all skips).</summary>
        public static string FreeCell()
        {
            for (int y = 1; y < 4; y++)
                for (int x = 0; x < 8; x++)
                    if (Inv.GetItemAt(x, y) == null) return x + " " + y;
            throw new InvalidOperationException("the inventory is full");
        }

        /// <summary>Drags the item to a cell of the player's grid (the inventory screen is open).</summary>
        public static void Place(Game g, ItemDrop.ItemData item, string cell) => g.Run("drag " + Cell(item), "drag " + cell);

        public static void Hammer(Game g) { if (!Inv.GetAllItems().Any(i => i.m_shared.m_buildPieces != null)) g.Run("give Hammer"); }

        public static Piece PieceAt(string prefab, float x, float z) =>
            Piece.s_allPieces.FirstOrDefault(p => p != null && Utils.GetPrefabName(p.gameObject) == prefab
                                                  && Utils.DistanceXZ(p.transform.position, new Vector3(x, 0f, z)) < 0.5f);

        public static Container ContainerAt(float x, float z) =>
            UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => Utils.DistanceXZ(c.transform.position, new Vector3(x, 0f, z)) < 0.5f);

        /// <summary>Builds the piece at (x, z) unless it stands there, with the Hammer and the piece's cost given first.</summary>
        public static void Build(Game g, string piece, float x, float z)
        {
            if (PieceAt(piece, x, z) != null) return;
            Hammer(g);
            foreach (Piece.Requirement r in ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>().m_resources)
                if (r.m_amount > 0) g.Run("give " + r.m_resItem.name + " " + r.m_amount);
            g.Run("move " + x + " " + (z - 2), "build " + piece + " " + x + " " + z);
        }

        /// <summary>A Hoard at (x, z) with a workbench beside it; the player stands next to it.</summary>
        public static void Hoard(Game g, float x, float z)
        {
            Build(g, "piece_workbench", x - 2, z);
            Build(g, "hoard_vault", x, z);
            g.Run("move " + x + " " + (z - 2));
        }

        /// <summary>Presses E at the window tests' Hoard at (146, 47), in the player's ward at (145, 45) (radius 32 m,
        /// inside x 100..190).</summary>
        public static string Open(Game g)
        {
            if (PieceAt("hoard_vault", 146, 47) == null) g.Run("ward 145 45");
            Hoard(g, 146, 47);
            return g.Run("move 145 45", "use 146 47", "ui hoard_window");
        }

        public static void Close(Game g) => g.Run("input Escape");

        /// <summary>Puts up the player's ward and lets the ward scan see it.</summary>
        public static string Ward(Game g, int x, int z, string more = "") => g.Run($"ward {x} {z} {more}", "wait 1.2");

        /// <summary>Takes the ward down (giving it back to the player first) and lets the scan see it.</summary>
        public static void Unward(Game g, int x, int z) => g.Run($"move {x} {z}", $"ward {x} {z} owner=Player", $"remove {x} {z}", "wait 1.2");

        public static void RemoveGlobalKey(string key) =>
            ((HashSet<string>)typeof(ZoneSystem).GetField("m_globalKeys", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(ZoneSystem.instance)).Remove(key);

        public static string Worlds(Game g) => Path.Combine(g.Data, "worlds");

        /// <summary>Runs the first line, then a few frames and the others again and again until all they printed
        /// satisfies <paramref name="done"/> (the store's writer thread works in real time); fails after 20 s.</summary>
        public static string Until(Game g, string first, Func<string, bool> done, params string[] again)
        {
            string o = g.Run(first);
            for (DateTime end = DateTime.UtcNow.AddSeconds(20); !done(o); o += g.Run(again.Prepend("frames 3").ToArray()))
                if (DateTime.UtcNow > end) throw new XunitException("not seen within 20 s:\n" + o.Substring(Math.Max(0, o.Length - 3000)));
            return o;
        }
    }
}
