using System.Linq;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The EpicLoot bridge and the other mods' bridges, from the start (spot x 350..390).</summary>
    [Collection("game")]
    public sealed class BridgeTests
    {
        readonly Game _g;
        public BridgeTests(Game g) { _g = g; }

        // EpicLoot bound at start; a magic item goes in (plain and unidentified ones: WindowTests.RefusedDepositsSayWhy); an EpicLoot call that
        // throws (unreadable magic data) counts as not magic.
        [Fact]
        public void MagicGearIsAdmittedAndPlainGearRefused()
        {
            Assert.Contains("[bind] ok EpicLoot 0.10.7 API (EpicLoot.API): IsMagicItem, IsUnidentified", _g.Output);
            Kit.Hoard(_g, 352, 2);
            ItemDrop.ItemData magic = Kit.Give(_g, "SwordBronze magic=2 effects=AddFrostDamage:3"), broken = Kit.Give(_g, "SwordBronze");
            broken.m_customData[global::EpicLoot.MagicItemComponent.Key] = "{broken";
            try
            {
                string o = _g.Run("use 352 2", "ctrl " + Kit.Cell(magic), "ctrl " + Kit.Cell(broken), "input Escape");
                Assert.Contains(" PUT ", o);
                Assert.Contains("[msg] Plain gear isn't kept in the Hoard.", o);
                Assert.True(!Kit.Inv.ContainsItem(magic) && Kit.Inv.ContainsItem(broken));
            }
            finally { Kit.Inv.RemoveItem(broken); }
            Assert.Contains("an EpicLoot call threw", _g.Output);
        }

        // the row's columns come from EpicLoot: rarity name, damage with the enchantment, type and biome, effects.
        [Fact]
        public void RowsAreComputedFromEpicLoot()
        {
            Kit.Hoard(_g, 356, 8);
            ItemDrop.ItemData bow = Kit.Give(_g, "BowFineWood magic=3 effects=AddFireDamage:50");
            string o = _g.Run("use 356 8", "ctrl " + Kit.Cell(bow), "type search finewood", "ui list", "input Escape");
            Assert.Contains("\"Legendary Finewood bow\"", o);
            Assert.Contains("\"Bow · ", o);
            Assert.Contains("\"Fire Damage\"", o);
            Assert.Matches("\"\\d+ Damage\"", o);
        }

        // AzuCraftyBoxes: the upgrade counts the materials in a nearby chest and item drawer (less one each with
        // leave-one) and pays from them.
        [Fact]
        public void UpgradeCountsAndPaysFromNearbyChests()
        {
            // A ward of its own, so the upgrade raises that ward's store only.
            Kit.Ward(_g, 370, 50, "radius=6");
            Kit.Hoard(_g, 372, 50);
            Kit.Build(_g, "piece_chest_wood", 370, 53);
            _g.Run("drawer 374 53 DeerHide 6");
            // what goes in the chest: the cost, less the 4 hides the drawer pays
            var cost = new[] { ("DeerHide", 6), ("HardAntler", 1), ("DustMagic", 5), ("EssenceMagic", 2) };
            foreach (var (prefab, n) in cost) _g.Run("give " + prefab + " " + n);
            _g.Run("use 370 53");
            foreach (ItemDrop.ItemData i in Kit.Inv.GetAllItems().Where(i => cost.Any(c => c.Item1 == i.m_dropPrefab.name)).ToList())
                _g.Run("ctrl " + Kit.Cell(i));
            _g.Run("input Escape");
            Inventory chest = Kit.ContainerAt(370, 53).GetInventory();
            var before = cost.ToDictionary(c => c.Item1, c => Kit.Count(c.Item1, chest));
            bool had = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            try
            {
                // with its leave-one setting on, one of each stays in the chest and isn't counted
                AzuCraftyBoxes.AzuCraftyBoxesPlugin.leaveOne.Value = AzuCraftyBoxes.AzuCraftyBoxesPlugin.Toggle.On;
                try { Assert.Contains("Deer hide " + (before["DeerHide"] + 4) + "/10", _g.Run("move 372 48", "use 372 50", "ui upgradeline", "input Escape")); }
                finally { AzuCraftyBoxes.AzuCraftyBoxesPlugin.leaveOne.Value = AzuCraftyBoxes.AzuCraftyBoxesPlugin.Toggle.Off; }
                string o = _g.Run("key defeated_eikthyr", "use 372 50", "ui upgradeline");
                Assert.Contains("Deer hide " + (before["DeerHide"] + 6) + "/10", o);
                o = Kit.Until(_g, "click upgrade", seen => seen.Contains("Tier 1"), "ui container_name") + _g.Run("input Escape");
                Assert.Contains("DeerHide 10/10 (inventory 0 + containers 10)", o);
                Assert.Contains(": 2 DeerHide", _g.Run("drawer 374 53"));
                Assert.Contains("Tier 1", o);
                foreach (var (prefab, n) in cost) Assert.Equal(before[prefab] - n, Kit.Count(prefab, chest));
            }
            finally { if (!had) Kit.RemoveGlobalKey("defeated_eikthyr"); }
        }

        // Deposit all skips AzuExtendedPlayerInventory's quick slots and QuickStackStore favourites;
        // the other mods are detected.
        [Fact]
        public void DepositAllSkipsExtensionSlotsAndFavourites()
        {
            Kit.Hoard(_g, 362, 20);
            ItemDrop.ItemData quick = Kit.Give(_g, "AxeBronze magic=1 effects=AddPoisonDamage:1"),
                fav = Kit.Give(_g, "AxeBronze magic=1 effects=AddPoisonDamage:2"),
                loose = Kit.Give(_g, "AxeBronze magic=1 effects=AddPoisonDamage:3");
            _g.Run("use 362 20");
            Kit.Place(_g, quick, "7 4");
            Kit.Place(_g, fav, Kit.FreeCell());
            Kit.Place(_g, loose, Kit.FreeCell());
            string o = _g.Run("fav " + Kit.Cell(fav), "click depositall", "input Escape");
            Assert.Contains(" PUT ", o);
            Assert.True(Kit.Inv.ContainsItem(quick) && Kit.Inv.ContainsItem(fav) && !Kit.Inv.ContainsItem(loose));
            Assert.Contains("ok MultiUserChest 0.6.0: its AddItem prefixes are installed", _g.Output);
            Assert.Contains("Equipment and Quick Slots is installed", _g.Output);
        }
    }
}
