using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Hoard.Tests.Jobs
{
    /// <summary>Shared steps of the server, store, client and ward job tests (x 200..290).</summary>
    static class ServerKit
    {
        static Inventory Inv => Player.m_localPlayer.GetInventory();

        /// <summary>Walks to (x, z) and builds a workbench and a Hoard there, paying for them.</summary>
        public static string Vault(Game g, int x, int z)
        {
            if (!Inv.GetAllItems().Any(i => i.m_shared.m_buildPieces != null)) g.Run("give Hammer");
            return g.Run("give Wood 10", "give FineWood 10", "give Bronze 2", $"move {x} {z}",
                $"build piece_workbench {x} {z - 4}", $"build hoard_vault {x} {z}");
        }

        /// <summary>Gives the item and returns its grid cell as "x y".</summary>
        public static string GiveCell(Game g, string give)
        {
            var before = new HashSet<ItemDrop.ItemData>(Inv.GetAllItems());
            g.Run("give " + give);
            ItemDrop.ItemData item = Inv.GetAllItems().First(i => !before.Contains(i));
            return item.m_gridPos.x + " " + item.m_gridPos.y;
        }

        /// <summary>The cell of the newest item of that prefab.</summary>
        public static string CellOf(string prefab)
        {
            ItemDrop.ItemData item = Inv.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            return item.m_gridPos.x + " " + item.m_gridPos.y;
        }

        /// <summary>Moves the item out of the hotbar (row 0, which Deposit all skips) to a free cell below, by
        /// hand (the inventory must be open); returns the new cell.</summary>
        public static string ToBag(Game g, string cell)
        {
            for (int y = 1; y < Inv.GetHeight(); y++)
                for (int x = 0; x < Inv.GetWidth(); x++)
                    if (Inv.GetItemAt(x, y) == null) { g.Run("drag " + cell, $"drag {x} {y}"); return x + " " + y; }
            return cell;
        }

        /// <summary>How many of the prefab the player carries.</summary>
        public static int Count(string prefab) =>
            Inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Puts up the player's ward and lets the ward scan see it.</summary>
        public static string Ward(Game g, int x, int z, string more = "") => g.Run($"ward {x} {z} {more}", "wait 1.2");

        /// <summary>Takes the ward down (giving it back to the player first) and lets the scan see it.</summary>
        public static void Unward(Game g, int x, int z) => g.Run($"move {x} {z}", $"ward {x} {z} owner=Player", $"remove {x} {z}", "wait 1.2");

        public static string Worlds(Game g) => Path.Combine(g.Data, "worlds");
    }
}
