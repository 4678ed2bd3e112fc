using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The Rune Cache, and the other mods' dealings with it, from the start (spot x 320..345, z 0..15).</summary>
    [Collection("game")]
    public sealed class RuneCacheTests
    {
        readonly Game _g;
        public RuneCacheTests(Game g) { _g = g; }

        /// <summary>A Rune Cache at (x, z) near the spot's enchanting table.</summary>
        Container Cache(float x, float z)
        {
            Kit.Build(_g, "piece_workbench", 328, 0);
            Kit.Build(_g, "piece_enchantingtable", 332, 0);
            Kit.Build(_g, "hoard_runecache", x, z);
            return Kit.ContainerAt(x, z);
        }

        /// <summary>The Rune Cache at (x, z), open in the inventory screen.</summary>
        Container OpenCache(float x, float z)
        {
            Cache(x, z);
            _g.Run("use " + x + " " + z);
            return Kit.ContainerAt(x, z);
        }

        static ItemDrop.ItemData At(Container c, int x, int y) => c.GetInventory().GetItemAt(x, y);

        /// <summary>A new Rune Cache at (x, z) whose save is that of an older version: the items in the cells given,
        /// no shelf marker. A prefab the game doesn't know stands for an item whose mod is missing.</summary>
        Container OldCache(float x, float z, params (string Prefab, int X, int Y)[] items)
        {
            Container c = Cache(x, z);
            var old = new Inventory("old", null, c.GetInventory().GetWidth(), c.GetInventory().GetHeight());
            foreach (var (prefab, cx, cy) in items)
            {
                GameObject p = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop.ItemData item = (p ?? ObjectDB.instance.GetItemPrefab("DustMagic")).GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = p ?? new GameObject(prefab);
                old.AddItem(item, new Vector2i(cx, cy));
            }
            var pkg = new ZPackage();
            old.Save(pkg);
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
            zdo.Set("hoard_shelf", 0);
            _g.Run("frames 2");
            return c;
        }

        // materials land in their own shelf cell whatever cell they are dropped on; foreign items are refused.
        [Fact]
        public void MaterialsGoToTheirShelfCellAndForeignItemsAreRefused()
        {
            Container c = OpenCache(326, 6);
            string o = _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "ShardLegendary 2")), "drag " + Kit.Cell(Kit.Give(_g, "EssenceMythic 3")), "cdrag 7 7",
                "ctrl " + Kit.Cell(Kit.Give(_g, "Stone 2")));
            Assert.Equal("ShardLegendary", At(c, 3, 3)?.m_dropPrefab.name);   // column Shard, row Legendary
            Assert.Equal("EssenceMythic", At(c, 1, 4)?.m_dropPrefab.name);    // column Essence, row Mythic
            Assert.Contains("[msg] Only runestones, shard stones and enchanting materials go in a Rune Cache.", o);
            Assert.Equal(0, Kit.Count("Stone", c.GetInventory()));
            _g.Run("input Escape");
        }

        // a Rune Cache holding anything can't be removed; once empty it can.
        [Fact]
        public void NonEmptyCacheIsNotRemoved()
        {
            OpenCache(330, 7);
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "DustRare 1")), "input Escape");
            string o = _g.Run("remove 330 7");
            Assert.Contains("[msg] Can't remove this now\nEmpty the Rune Cache before removing it.", o);
            // a removal request that skipped the hammer's check (another player's stale copy) is refused too
            int from = _g.Output.Length;
            Kit.ContainerAt(330, 7).GetComponent<WearNTear>().Remove();
            _g.Run("frames 3");
            Assert.Contains("refused removing a Rune Cache that holds 1 item(s)", _g.Output.Substring(from));
            Assert.NotNull(Kit.ContainerAt(330, 7));
            o = _g.Run("use 330 7", "click TakeAll", "input Escape", "remove 330 7");
            Assert.Contains("removing hoard_runecache", o);
        }

        // a cache saved before the shelf is re-slotted when its owner opens it; Sort tidies instead of sorting.
        [Fact]
        public void OldCacheIsTidiedOnOpenAndSortKeepsTheShelf()
        {
            Container c = OldCache(334, 7, ("RunestoneEpic", 0, 7), ("DustMagic", 1, 7));
            string o = _g.Run("use 334 7", "frames 5");
            Assert.Contains("tidied 2 item(s) (first open after the shelf update)", o);
            Assert.Equal("RunestoneEpic", At(c, 4, 2)?.m_dropPrefab.name);
            Assert.Equal("DustMagic", At(c, 0, 0)?.m_dropPrefab.name);
            _g.Run("sort");
            Assert.Equal("RunestoneEpic", At(c, 4, 2)?.m_dropPrefab.name);   // QuickStackStore's sort would pack it at (1,0)
            _g.Run("input Escape");
        }

        // a cache whose save didn't load whole (an item of a missing mod) is neither converted nor sorted.
        [Fact]
        public void IncompleteCacheIsLeftAlone()
        {
            Container c = OldCache(336, 10, ("DustRare", 1, 7), ("RunestoneOfAMissingMod", 0, 7));
            string o = _g.Run("use 336 10", "frames 5");
            Assert.Contains("has 2 saved item(s) but only 1 loaded", o);
            Assert.Contains("[msg] Some items in this Rune Cache didn't load", _g.Run("sort", "input Escape"));
            Assert.Equal("DustRare", At(c, 1, 7)?.m_dropPrefab.name);
        }

        // with RuneCacheShelfView on, an open Rune Cache shows the labelled shelf.
        [Fact]
        public void ShelfViewSkinsAnOpenCache()
        {
            var view = Chainloader.PluginInfos["helix.hoard"].Instance.Config.Bind("9 Client", "RuneCacheShelfView", false);
            view.Value = true;
            try
            {
                OpenCache(338, 5);
                string o = _g.Run("frames 3", "ui Container");
                Assert.Contains("\"Loose\"", o);
                Assert.Contains("\"Shard stones & etched runestones\"", o);
                // another container shows the plain grid
                Kit.Build(_g, "piece_chest_wood", 341, 9);
                Assert.DoesNotContain("\"Loose\"", _g.Run("use 341 9", "frames 3", "ui Container"));
            }
            finally
            {
                view.Value = false;
                _g.Run("input Escape");
            }
        }

        // at the enchanting table, a material in a Rune Cache is refused and stays; the same material carried or
        // in a plain chest nearby is sacrificed, and AzuCraftyBoxes' removal for it passes over the Rune Cache's stack.
        [Fact]
        public void CacheContentsAreKeptOutOfSacrifices()
        {
            Container c = OpenCache(324, 3);
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "ReagentAncient 2")), "input Escape");
            Kit.Build(_g, "piece_chest_wood", 321, 6);
            _g.Run("use 321 6", "ctrl " + Kit.Cell(Kit.Give(_g, "ReagentAncient 2")), "input Escape");
            Kit.Give(_g, "ReagentAncient 1");
            int dust = Kit.Count("DustAncient");
            Assert.Contains("[msg] This item is kept from sacrifice.", _g.Run("sacrifice ReagentAncient 1 324 3"));
            _g.Run("sacrifice ReagentAncient 1", "sacrifice ReagentAncient 2 321 6");
            Assert.Equal(2, Kit.Count("ReagentAncient", c.GetInventory()));
            Assert.Equal(0, Kit.Count("ReagentAncient", Kit.ContainerAt(321, 6).GetInventory()) + Kit.Count("ReagentAncient"));
            Assert.Equal(dust + 3, Kit.Count("DustAncient"));
        }

        // Recycle_N_Reclaim's Reclaim all does nothing on a Rune Cache.
        [Fact]
        public void ReclaimAllIsRefusedOnACache()
        {
            Container c = OpenCache(328, 9);
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "DustLegendary 4")));
            string o = _g.Run("reclaim", "input Escape");
            Assert.Contains("[msg] Reclaim all doesn't work on a Rune Cache.", o);
            Assert.Equal(4, Kit.Count("DustLegendary", c.GetInventory()));
        }
    }
}
