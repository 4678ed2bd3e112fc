using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The Hoard window (J10-J20), at a Hoard in the player's own ward at (145, 45): its radius of 32 m
    /// stays inside x 100..190, so its store holds only these tests' items.</summary>
    [Collection("game")]
    public sealed class WindowTests
    {
        readonly Game _g;
        public WindowTests(Game g) { _g = g; }

        // J10: E on the Hoard brings up the window on the ward's store.
        [Fact]
        public void OpensTheWindowOnTheWardStore()
        {
            string ui = Spot.Open(_g);
            Assert.Contains("container_name  \"Hoard · Player's ward  ·  Tier ", ui);
            Assert.Matches("used  \"\\d+ / \\d+ slots\"", ui);
            Assert.Contains("depositall  [button]", ui);
            Assert.Matches("count  \"(\\d+) of \\1\"", ui);
            Spot.Close(_g);
        }

        // J11: walking out of AccessRange, opening a chest, closing the inventory and the Hoard's removal each close
        // the window.
        [Fact]
        public void ClosesOnWalkingAwayOpeningAChestOrClosingTheInventory()
        {
            Spot.Open(_g);
            _g.Run("move 152 47");                              // 6 m from the Hoard
            Assert.DoesNotContain("hoard_window", _g.Run("ui"));
            Spot.Open(_g);
            if (Spot.PieceAt("piece_chest_wood", 143, 48) == null) _g.Run("give Wood 10", "build piece_chest_wood 143 48");
            string ui = _g.Run("use 143 48", "ui");
            Assert.Contains("\"Chest\"", ui);
            Assert.DoesNotContain("hoard_window", ui);
            _g.Run("input Escape");
            Spot.Open(_g);
            Assert.DoesNotContain("hoard_window", _g.Run("input Escape", "ui"));
            Spot.Vault(_g, 104, 70, ward: false);
            Assert.DoesNotContain("hoard_window", _g.Run("use 105 72", "remove 105 72", "ui"));
        }

        // J12: a header click sorts and is written to ui_<id>.hui; another character has its own, and coming back
        // restores it.
        [Fact]
        public void SortIsRememberedPerCharacter()
        {
            Spot.Vault(_g, 104, 50, ward: false);               // a Hoard anyone may open
            Spot.Open(_g);
            if (!_g.Run("click h0", "ui headers").Contains("Name  ^")) _g.Run("click h0");
            Assert.Contains("Name  v", _g.Run("click h0", "ui headers"));
            string file = Path.Combine(_g.Data, "Hoard", "ui_" + Player.m_localPlayer.GetPlayerID() + ".hui");
            Assert.Equal("hui1\nsort=Name\nreverse=1\ndrawer=0\n", File.ReadAllText(file));
            Spot.Close(_g);
            try
            {
                Spot.Relog(_g, "Sorter");
                string other = _g.Run("move 104 50", "use 105 52", "ui headers");
                Assert.Contains("\"Name\"", other);
                Assert.DoesNotMatch("  [v^]\"", other);
                Spot.Close(_g);
            }
            finally { Spot.Relog(_g, "Player"); }
            Spot.Open(_g);
            Assert.Contains("Name  v", _g.Run("ui headers"));
            Spot.Close(_g);
        }

        // J13: the search narrows the list to matching rows, a search matching nothing says so, Clear brings all back;
        // the Type popup offers the Tools group with a stored torch's type, and picking it lists the torch alone;
        // "Set pieces only" keeps the set's pieces.
        [Fact]
        public void FiltersNarrowTheList()
        {
            Spot.Open(_g);
            var frost = Spot.Give(_g, "SwordBronze magic=3 effects=AddFrostDamage:9");
            _g.Run("ctrl " + Spot.Cell(frost));
            _g.Run("ctrl " + Spot.Cell(Spot.Give(_g, "AxeBronze magic=1")));
            _g.Run("ctrl " + Spot.Cell(Spot.Give(_g, "Torch magic=1")));
            try
            {
                string ui = _g.Run("type search frost", "ui hoard_window");
                var rows = Spot.Rows(ui);
                Assert.Contains(rows, r => r.StartsWith("Legendary Bronze sword"));
                Assert.All(rows, r => Assert.Contains("Frost Damage", r));
                Assert.DoesNotMatch("count  \"(\\d+) of \\1\"", ui);
                Assert.Contains("Nothing matches these filters.", _g.Run("type search zzzz", "ui list"));
                var legendary = Spot.Rows(_g.Run("type search", "click rarity3", "ui list"));
                Assert.NotEmpty(legendary);
                Assert.All(legendary, r => Assert.StartsWith("Legendary ", r));
                Assert.Matches("label  \"Tools\"\n.*\n.*label  \"Torch\"", _g.Run("click clear", "click type", "ui hoard_popup"));
                var tools = Spot.Rows(_g.Run("click Tools", "ui list"));
                Assert.NotEmpty(tools);
                Assert.All(tools, r => Assert.Contains("Torch", r));
                _g.Run("click clear", "ctrl " + Spot.Cell(Spot.Give(_g, "CapeDeerHide magic=1 set=Hunter")));
                Assert.Contains("set  [button]", _g.Run("click more", "ui drawer"));
                Assert.Collection(Spot.Rows(_g.Run("click set", "ui list")), r => Assert.StartsWith("Rare Deer hide cape | ", r));
            }
            finally { _g.Run("click clear"); if (_g.Run("ui drawer").Contains("[ui] drawer")) _g.Run("click more"); }
            Assert.Matches("count  \"(\\d+) of \\1\"", _g.Run("ui hoard_window"));
            Spot.Close(_g);
        }

        // J13: the drawer's stat rows compare the shown values; a value that isn't a number filters nothing; at most
        // three rows; the drawer's state is remembered.
        [Fact]
        public void DrawerStatRowsFilterOnShownValues()
        {
            Spot.Open(_g);
            _g.Run("ctrl " + Spot.Cell(Spot.Give(_g, "SwordIron magic=1")), "ctrl " + Spot.Cell(Spot.Give(_g, "SwordBronze magic=1")));
            try
            {
                string prefs = Path.Combine(_g.Data, "Hoard", "ui_" + Player.m_localPlayer.GetPlayerID() + ".hui");
                _g.Run("click more", "click + Stat", "click line0");
                Assert.Contains("drawer=1", File.ReadAllText(prefs));
                Assert.Matches("count  \"(\\d+) of \\1\"", _g.Run("type value abc", "ui hoard_window"));
                var rows = Spot.Rows(_g.Run("type value 50", "ui list"));
                Assert.Contains(rows, r => r.StartsWith("Rare Iron sword | ") && r.Contains("| 55 Damage"));
                Assert.All(rows, r => Assert.True(Damage(r) >= 50f, r));
                rows = Spot.Rows(_g.Run("click cmp", "ui list"));
                Assert.Contains(rows, r => r.StartsWith("Rare Bronze sword | "));
                Assert.All(rows, r => Assert.True(Damage(r) <= 50f, r));
                string drawer = _g.Run("click + Stat", "click line0", "click + Stat", "click line0", "click + Stat", "click line0", "ui drawer");
                Assert.Contains("stat2", drawer);
                Assert.DoesNotContain("stat3", drawer);
            }
            finally { _g.Run("click clear", "click more"); }
            Spot.Close(_g);
        }

        static float Damage(string row) => float.Parse(Regex.Match(row, "\\| ([\\d.]+) Damage").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        // J14: resting on a row shows the item's tooltip, with the worn item of its slot beside it unless
        // TooltipCompare is off.
        [Fact]
        public void TooltipComparesWithTheEquippedItem()
        {
            Spot.Open(_g);
            var shield = Spot.Give(_g, "ShieldBronzeBuckler magic=2 effects=ModifyBlockPower:6");
            _g.Run("ctrl " + Spot.Cell(shield));
            var worn = Spot.Give(_g, "ShieldWood");
            _g.Run("equip " + Spot.Cell(worn));
            try
            {
                string ui = _g.Run("type search buckler", "point row0", "ui");
                Assert.Matches("hoard_tooltip/Bkg\\s+\\[ui\\]\\s+Topic  \"Epic Bronze buckler\"", ui);
                Assert.Matches("hoard_tooltip_equipped/Bkg\\s+\\[ui\\]\\s+Topic  \"Equipped: Wood shield\"", ui);
                Config.Set(_g, "TooltipCompare", "false");
                Config.Poll(_g);
                ui = _g.Run("point row0", "ui");
                Assert.Contains("Topic  \"Epic Bronze buckler\"", ui);
                Assert.DoesNotContain("hoard_tooltip_equipped", ui);
            }
            finally
            {
                Config.Set(_g, "TooltipCompare", "true");
                Config.Poll(_g);
                _g.Run("equip " + Spot.Cell(worn));
                Spot.Inv.RemoveItem(worn);
                _g.Run("click clear");
                Spot.Close(_g);
            }
        }

        // J15: a click on a row, or a drag of it onto a cell of the inventory, takes the item back into the inventory
        // and the row goes; with no room the grant waits.
        [Fact]
        public void ClickingARowTakesTheItem()
        {
            Spot.Open(_g);
            var bow = Spot.Give(_g, "BowFineWood magic=1 effects=AddPoisonDamage:3");
            _g.Run("ctrl " + Spot.Cell(bow));
            Assert.False(Spot.Inv.ContainsItem(bow));
            int rows = Spot.Count(_g.Run("ui hoard_window"));
            string log = _g.Run("click Rare Finewood bow", "ui hoard_window");
            Assert.Contains("[txn] TAKE Player", log);
            Assert.Equal(rows - 1, Spot.Count(log));
            var back = Spot.Inv.GetAllItems().Where(i => i.m_dropPrefab.name == "BowFineWood").ToList();
            Assert.Contains(back, i => i.m_customData.ContainsKey(global::EpicLoot.MagicItemComponent.Key));
            foreach (var i in back) Spot.Inv.RemoveItem(i);
            _g.Run("ctrl " + Spot.Cell(Spot.Give(_g, "BowFineWood magic=1")));
            Vector2i free = Spot.Inv.FindEmptySlot();
            string dragged = _g.Run($"dragrow Rare Finewood bow {free.x} {free.y}", "ui hoard_window");
            Assert.Contains("[txn] TAKE Player", dragged);
            Assert.Equal(rows - 1, Spot.Count(dragged));
            var landed = Spot.Inv.GetItemAt(free.x, free.y);
            Assert.Equal("BowFineWood", landed?.m_dropPrefab.name);
            Spot.Inv.RemoveItem(landed);
            // A grant with no room to put it is held, said on the status line, and added once there is room.
            _g.Run("ctrl " + Spot.Cell(Spot.Give(_g, "BowFineWood magic=1")));
            int wood = Spot.Stock("Wood"), bows = Spot.Stock("BowFineWood");
            try
            {
                string full = _g.Run("give Wood 5000", "click Rare Finewood bow", "wait 0.5", "ui hoard_window");
                Assert.Contains("status  \"1 item(s) waiting: make room\"", full);
                Assert.Equal(bows, Spot.Stock("BowFineWood"));
            }
            finally
            {
                foreach (var i in Spot.Inv.GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").ToList()) Spot.Inv.RemoveItem(i);
                if (wood > 0) _g.Run("give Wood " + wood);
            }
            Assert.Contains("status  \"Click or drag a row", _g.Run("wait 1.5", "ui hoard_window"));
            Assert.Equal(bows + 1, Spot.Stock("BowFineWood"));
            foreach (var i in Spot.Inv.GetAllItems().Where(i => i.m_dropPrefab.name == "BowFineWood").ToList()) Spot.Inv.RemoveItem(i);
            Spot.Close(_g);
        }

        // J16: Ctrl-click deposits (an equipped item is unequipped first, and stays worn when the deposit is refused);
        // an item carried on the cursor is deposited by a press on the window.
        [Fact]
        public void DepositsOneItemByCtrlClickOrDragAndPress()
        {
            Spot.Open(_g);
            var sword = Spot.Give(_g, "SwordIron magic=0 effects=AddLightningDamage:4");
            _g.Run("equip " + Spot.Cell(sword));
            int rows = Spot.Count(_g.Run("ui hoard_window"));
            Assert.Contains("[txn] PUT Player", _g.Run("ctrl " + Spot.Cell(sword)));
            Assert.False(Spot.Inv.ContainsItem(sword));
            Assert.Null(Player.m_localPlayer.GetRightItem());
            var axe = Spot.Give(_g, "AxeBronze magic=4");
            Assert.Contains("[txn] PUT Player", _g.Run("drag " + Spot.Cell(axe), "press list"));
            Assert.False(Spot.Inv.ContainsItem(axe));
            Assert.Equal(rows + 2, Spot.Count(_g.Run("ui hoard_window")));
            var worn = Spot.Give(_g, "SwordBronze magic=2");
            string slots = Config.Set(_g, "BaseSlots", "1");
            try
            {
                Config.Poll(_g);
                Spot.Close(_g);
                Spot.Open(_g);                                  // the window reads the new capacity on opening
                Assert.Contains("[msg] The Hoard is full.", _g.Run("equip " + Spot.Cell(worn), "ctrl " + Spot.Cell(worn)));
                Assert.True(Player.m_localPlayer.IsItemEquiped(worn));
            }
            finally
            {
                Config.Set(_g, "BaseSlots", slots);
                Config.Poll(_g);
                _g.Run("equip " + Spot.Cell(worn));
                Spot.Inv.RemoveItem(worn);
            }
            Spot.Close(_g);
        }

        // J17: Deposit all takes the enchanted gear of the backpack; the hotbar and worn items stay.
        [Fact]
        public void DepositAllSkipsTheHotbarAndWornItems()
        {
            Spot.Open(_g);
            var packed = new[] { Spot.Give(_g, "SwordBronze magic=1"), Spot.Give(_g, "CapeDeerHide magic=2") };
            foreach (var i in packed) Spot.ToBackpack(_g, i);
            var hotbar = Spot.Give(_g, "Battleaxe magic=1");
            var worn = Spot.Give(_g, "BeltStrength magic=2");
            Spot.ToBackpack(_g, worn);
            _g.Run("equip " + Spot.Cell(worn));
            Assert.Equal(0, hotbar.m_gridPos.y);
            try
            {
                Assert.Contains("[ui] Deposit all: ", _g.Run("click Deposit all magic gear"));
                Assert.All(packed, i => Assert.False(Spot.Inv.ContainsItem(i)));
                Assert.True(Spot.Inv.ContainsItem(hotbar) && Spot.Inv.ContainsItem(worn));
                Assert.Contains("[msg] No enchanted gear to deposit.", _g.Run("click Deposit all magic gear"));
            }
            finally
            {
                _g.Run("equip " + Spot.Cell(worn));
                Spot.Inv.RemoveItem(worn);
                Spot.Inv.RemoveItem(hotbar);
                Spot.Close(_g);
            }
        }

        // J18: the History tab lists the deposit, newest first.
        [Fact]
        public void HistoryTabListsTheDeposit()
        {
            Spot.Open(_g);
            _g.Run("ctrl " + Spot.Cell(Spot.Give(_g, "ShieldWood magic=1")));
            string ui = _g.Run("click tab_history", "ui hoard_window");
            Assert.Matches("line0\\s+\\[ui\\]\\s+when  \"just now\"\\s+\\[ui\\]\\s+who  \"Player\"\\s+\\[ui\\]\\s+what  \"deposited\"\\s+\\[ui\\]\\s+item  \"Rare Wood shield\"", ui);
            Spot.Close(_g);
        }

        // J19: with a gamepad, LB takes the list, Y cycles the sort, A takes the selected row, RB gives it back.
        [Fact]
        public void GamepadDrivesTheList()
        {
            Spot.Open(_g);
            _g.Run("ctrl " + Spot.Cell(Spot.Give(_g, "SwordBronze magic=2 effects=AddSpiritDamage:2")));
            int before = Spot.Inv.GetAllItems().Count, rows = Spot.Count(_g.Run("ui hoard_window"));
            try
            {
                string ui = _g.Run("pad JoyTabLeft", "frames 10", "ui hoard_window");
                Assert.Contains("status  \"A take   X deposit all   Y sort", ui);
                string sort = Regex.Match(ui, "label  \"[^\"]*  [v^]\"").Value;
                Assert.NotEqual(sort, Regex.Match(_g.Run("pad JoyButtonY", "ui headers"), "label  \"[^\"]*  [v^]\"").Value);
                Assert.Contains("[txn] TAKE Player", _g.Run("pad JoyButtonA"));
                Assert.Equal(before + 1, Spot.Inv.GetAllItems().Count);
                Assert.Equal(rows - 1, Spot.Count(_g.Run("pad JoyTabRight", "ui hoard_window")));
            }
            finally { Spot.Close(_g); }
        }

        // J20: the status line gives the hint; refused deposits say why on screen and leave the item.
        [Fact]
        public void RefusedDepositsSayWhy()
        {
            Assert.Contains("status  \"Click or drag a row to take it.", Spot.Open(_g));
            var cases = new (string give, string says)[]
            {
                ("SwordBronze", "Plain gear isn't kept in the Hoard."),
                ("SwordBronze magic=1 unidentified", "Unidentified items can't be stored."),
                ("DustMagic", "Materials go in a Rune Cache."),
            };
            foreach (var (give, says) in cases)
            {
                string prefab = give.Split(' ')[0];
                int had = Spot.Stock(prefab);
                _g.Run("give " + give);
                var item = Spot.Inv.GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
                Assert.Contains("[msg] " + says, _g.Run("ctrl " + Spot.Cell(item)));
                Assert.Equal(had + 1, Spot.Stock(prefab));
                Spot.Inv.RemoveItem(item, 1);
            }
            Spot.Close(_g);
        }
    }

    /// <summary>The window tests' place and the player's hands: Hoards at this helper's spots, items given and
    /// found again, the lines the screen prints.</summary>
    internal static class Spot
    {
        public static Inventory Inv => Player.m_localPlayer.GetInventory();

        /// <summary>Walks to the ward Hoard at (146, 47) (building the ward and it once) and presses E there.</summary>
        public static string Open(Game g)
        {
            Vault(g, 145, 45, ward: true);
            return g.Run("move 145 45", "use 146 47", "ui hoard_window");
        }

        public static void Close(Game g) => g.Run("input Escape");

        /// <summary>A Hoard at (x+1, z+2), its workbench at (x-2, z) and, when asked, a ward of the player's at (x, z).</summary>
        public static void Vault(Game g, int x, int z, bool ward)
        {
            g.Run($"move {x} {z}");
            if (PieceAt("hoard_vault", x + 1, z + 2) != null) return;
            Hammer(g);
            g.Run("give Wood 10", "give FineWood 10", "give Bronze 2");
            if (ward) g.Run($"ward {x} {z}");
            g.Run($"build piece_workbench {x - 2} {z}", $"build hoard_vault {x + 1} {z + 2}");
        }

        public static void Hammer(Game g)
        {
            if (!Inv.GetAllItems().Any(i => i.m_shared.m_buildPieces != null)) g.Run("give Hammer");
        }

        /// <summary>How many of the item the player carries.</summary>
        public static int Stock(string prefab) => Inv.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        public static Piece PieceAt(string prefab, float x, float z) =>
            Piece.s_allPieces.FirstOrDefault(p => p != null && Utils.GetPrefabName(p.gameObject) == prefab
                                                  && Utils.DistanceXZ(p.transform.position, new Vector3(x, 0f, z)) < 0.5f);

        /// <summary>Gives one unstackable item and returns it.</summary>
        public static ItemDrop.ItemData Give(Game g, string args)
        {
            var before = new HashSet<ItemDrop.ItemData>(Inv.GetAllItems());
            g.Run("give " + args);
            return Inv.GetAllItems().Single(i => !before.Contains(i));
        }

        public static string Cell(ItemDrop.ItemData i) => i.m_gridPos.x + " " + i.m_gridPos.y;

        /// <summary>Drags the item into a free cell below the hotbar (the inventory must be shown).</summary>
        public static void ToBackpack(Game g, ItemDrop.ItemData item)
        {
            for (int y = 1; y < Inv.GetHeight(); y++)
                for (int x = 0; x < Inv.GetWidth(); x++)
                    if (Inv.GetItemAt(x, y) == null) { g.Run("drag " + Cell(item), $"drag {x} {y}"); return; }
        }

        /// <summary>Logs out and in again as the named character.</summary>
        public static void Relog(Game g, string name)
        {
            g.Run("logout");
            g.Boot.Opt.Name = name;
            g.Run("login");
        }

        /// <summary>The list's rows as printed by 'ui': their cells joined by " | ".</summary>
        public static List<string> Rows(string ui)
        {
            var rows = new List<string>();
            foreach (string line in ui.Split('\n'))
            {
                if (Regex.IsMatch(line, "^\\[ui\\].*[\\s/]row\\d+  ")) rows.Add("");
                Match c = Regex.Match(line, "^\\[ui\\]\\s+c\\d  \"(.*)\"");
                if (c.Success && rows.Count > 0) rows[rows.Count - 1] += (rows[rows.Count - 1].Length > 0 ? " | " : "") + c.Groups[1].Value;
            }
            return rows;
        }

        /// <summary>The total of the window's "N of M" count.</summary>
        public static int Count(string ui) => int.Parse(Regex.Match(ui, "count  \"\\d+ of (\\d+)\"").Groups[1].Value);
    }
}
