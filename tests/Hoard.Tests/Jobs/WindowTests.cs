using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The Hoard window, at the Hoard Kit.Open walks to, in the player's own ward: its store holds
    /// only these tests' items.</summary>
    [Collection("game")]
    public sealed class WindowTests
    {
        readonly Game _g;
        public WindowTests(Game g) { _g = g; }

        // E on the Hoard brings up the window on the ward's store.
        [Fact]
        public void OpensTheWindowOnTheWardStore()
        {
            string ui = Kit.Open(_g);
            Assert.Contains("container_name  \"Hoard · Player's ward  ·  Tier ", ui);
            Assert.Matches("used  \"\\d+ / \\d+ slots\"", ui);
            Assert.Contains("depositall  [button]", ui);
            Assert.Matches("count  \"(\\d+) of \\1\"", ui);
            Kit.Close(_g);
        }

        // walking out of AccessRange, opening a chest, closing the inventory and the Hoard's removal each close
        // the window.
        [Fact]
        public void ClosesOnWalkingAwayOpeningAChestOrClosingTheInventory()
        {
            Kit.Open(_g);
            _g.Run("move 152 47");                              // 6 m from the Hoard
            Assert.DoesNotContain("hoard_window", _g.Run("ui"));
            Kit.Open(_g);
            Kit.Build(_g, "piece_chest_wood", 143, 48);
            string ui = _g.Run("use 143 48", "ui");
            Assert.Contains("\"Chest\"", ui);
            Assert.DoesNotContain("hoard_window", ui);
            _g.Run("input Escape");
            Kit.Open(_g);
            Assert.DoesNotContain("hoard_window", _g.Run("input Escape", "ui"));
            Kit.Hoard(_g, 105, 72);
            Assert.DoesNotContain("hoard_window", _g.Run("use 105 72", "remove 105 72", "ui"));
        }

        // a header click sorts and is written to ui_<id>.hui; another character has its own, and coming back
        // restores it.
        [Fact]
        public void SortIsRememberedPerCharacter()
        {
            Kit.Hoard(_g, 105, 52);                             // a Hoard anyone may open
            Kit.Open(_g);
            if (!_g.Run("click h0", "ui headers").Contains("Name  ^")) _g.Run("click h0");
            Assert.Contains("Name  v", _g.Run("click h0", "ui headers"));
            string file = Path.Combine(_g.Data, "Hoard", "ui_" + Player.m_localPlayer.GetPlayerID() + ".hui");
            Assert.Equal("hui1\nsort=Name\nreverse=1\ndrawer=0\n", File.ReadAllText(file));
            Kit.Close(_g);
            try
            {
                _g.Boot.Opt.Name = "Sorter";
                _g.Run("logout", "login");
                string other = _g.Run("move 104 50", "use 105 52", "ui headers");
                Assert.Contains("\"Name\"", other);
                Assert.DoesNotMatch("  [v^]\"", other);
                Kit.Close(_g);
            }
            finally { _g.Boot.Opt.Name = "Player"; _g.Run("logout", "login"); }
            Kit.Open(_g);
            Assert.Contains("Name  v", _g.Run("ui headers"));
            Kit.Close(_g);
        }

        // the search narrows the list to matching rows, a search matching nothing says so, Clear brings all back;
        // the Type popup offers the Tools group with a stored torch's type, and picking it lists the torch alone;
        // "Set pieces only" keeps the set's pieces.
        [Fact]
        public void FiltersNarrowTheList()
        {
            Kit.Open(_g);
            var frost = Kit.Give(_g, "SwordBronze magic=3 effects=AddFrostDamage:9");
            _g.Run("ctrl " + Kit.Cell(frost));
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "AxeBronze magic=1")));
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "Torch magic=1")));
            try
            {
                string ui = _g.Run("type search frost", "ui hoard_window");
                var rows = Rows(ui);
                Assert.Contains(rows, r => r.StartsWith("Legendary Bronze sword"));
                Assert.All(rows, r => Assert.Contains("Frost Damage", r));
                Assert.DoesNotMatch("count  \"(\\d+) of \\1\"", ui);
                Assert.Contains("Nothing matches these filters.", _g.Run("type search zzzz", "ui list"));
                var legendary = Rows(_g.Run("type search", "click rarity3", "ui list"));
                Assert.NotEmpty(legendary);
                Assert.All(legendary, r => Assert.StartsWith("Legendary ", r));
                Assert.Matches("label  \"Tools\"\n.*\n.*label  \"Torch\"", _g.Run("click clear", "click type", "ui hoard_popup"));
                var tools = Rows(_g.Run("click Tools", "ui list"));
                Assert.NotEmpty(tools);
                Assert.All(tools, r => Assert.Contains("Torch", r));
                _g.Run("click clear", "ctrl " + Kit.Cell(Kit.Give(_g, "CapeDeerHide magic=1 set=Hunter")));
                Assert.Contains("set  [button]", _g.Run("click more", "ui drawer"));
                Assert.Collection(Rows(_g.Run("click set", "ui list")), r => Assert.StartsWith("Rare Deer hide cape | ", r));
            }
            finally { _g.Run("click clear"); if (_g.Run("ui drawer").Contains("[ui] drawer")) _g.Run("click more"); }
            Assert.Matches("count  \"(\\d+) of \\1\"", _g.Run("ui hoard_window"));
            Kit.Close(_g);
        }

        // the drawer's stat rows compare the shown values; a value that isn't a number filters nothing; at most
        // three rows; the drawer's state is remembered.
        [Fact]
        public void DrawerStatRowsFilterOnShownValues()
        {
            Kit.Open(_g);
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "SwordIron magic=1")), "ctrl " + Kit.Cell(Kit.Give(_g, "SwordBronze magic=1")));
            try
            {
                string prefs = Path.Combine(_g.Data, "Hoard", "ui_" + Player.m_localPlayer.GetPlayerID() + ".hui");
                _g.Run("click more", "click + Stat", "click line0");
                Assert.Contains("drawer=1", File.ReadAllText(prefs));
                Assert.Matches("count  \"(\\d+) of \\1\"", _g.Run("type value abc", "ui hoard_window"));
                var rows = Rows(_g.Run("type value 50", "ui list"));
                Assert.Contains(rows, r => r.StartsWith("Rare Iron sword | ") && r.Contains("| 55 Damage"));
                Assert.All(rows, r => Assert.True(Damage(r) >= 50f, r));
                rows = Rows(_g.Run("click cmp", "ui list"));
                Assert.Contains(rows, r => r.StartsWith("Rare Bronze sword | "));
                Assert.All(rows, r => Assert.True(Damage(r) <= 50f, r));
                string drawer = _g.Run("click + Stat", "click line0", "click + Stat", "click line0", "click + Stat", "click line0", "ui drawer");
                Assert.Contains("stat2", drawer);
                Assert.DoesNotContain("stat3", drawer);
            }
            finally { _g.Run("click clear", "click more"); }
            Kit.Close(_g);
        }

        static float Damage(string row) => float.Parse(Regex.Match(row, "\\| ([\\d.]+) Damage").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        // resting on a row shows the item's tooltip, with the worn item of its slot beside it unless
        // TooltipCompare is off.
        [Fact]
        public void TooltipComparesWithTheEquippedItem()
        {
            Kit.Open(_g);
            var shield = Kit.Give(_g, "ShieldBronzeBuckler magic=2 effects=ModifyBlockPower:6");
            _g.Run("ctrl " + Kit.Cell(shield));
            var worn = Kit.Give(_g, "ShieldWood");
            _g.Run("equip " + Kit.Cell(worn));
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
                _g.Run("equip " + Kit.Cell(worn));
                Kit.Inv.RemoveItem(worn);
                _g.Run("click clear");
                Kit.Close(_g);
            }
        }

        // a click on a row, or a drag of it onto a cell of the inventory, takes the item back into
        // the inventory and the row goes; the server names the taker by its character's player ID and journals the
        // take's ACK; with no room the grant waits.
        [Fact]
        public void ClickingARowTakesTheItem()
        {
            Kit.Open(_g);
            var bow = Kit.Give(_g, "BowFineWood magic=1 effects=AddPoisonDamage:3");
            _g.Run("ctrl " + Kit.Cell(bow));
            Assert.False(Kit.Inv.ContainsItem(bow));
            int rows = Count(_g.Run("ui hoard_window"));
            string log = _g.Run("click Rare Finewood bow", "ui hoard_window");
            long me = Player.m_localPlayer.GetPlayerID();
            string req = Regex.Match(log, "\\[txn\\] TAKE Player \\(" + me + "\\) item .* req (\\w+) store").Groups[1].Value;
            Assert.NotEmpty(req);
            Kit.Until(_g, "frames 1", _ => File.ReadAllText(Path.Combine(Kit.Worlds(_g), "PlayWorld.hoard.journal")).Contains("\tACK\t" + me + "\tPlayer\t" + req + "\t"));
            Assert.Equal(rows - 1, Count(log));
            var back = Kit.Inv.GetAllItems().Where(i => i.m_dropPrefab.name == "BowFineWood").ToList();
            Assert.Contains(back, i => i.m_customData.ContainsKey(global::EpicLoot.MagicItemComponent.Key));
            foreach (var i in back) Kit.Inv.RemoveItem(i);
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "BowFineWood magic=1")));
            Vector2i free = Kit.Inv.FindEmptySlot();
            string dragged = _g.Run($"dragrow Rare Finewood bow {free.x} {free.y}", "ui hoard_window");
            Assert.Contains("[txn] TAKE Player", dragged);
            Assert.Equal(rows - 1, Count(dragged));
            var landed = Kit.Inv.GetItemAt(free.x, free.y);
            Assert.Equal("BowFineWood", landed?.m_dropPrefab.name);
            Kit.Inv.RemoveItem(landed);
            // A grant with no room to put it is held, said on the status line, and added once there is room.
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "BowFineWood magic=1")));
            int wood = Kit.Count("Wood"), bows = Kit.Count("BowFineWood");
            try
            {
                _g.Run("give Wood 5000");
                Kit.Until(_g, "click Rare Finewood bow", seen => seen.Contains("status  \"1 item(s) waiting: make room\""), "ui hoard_window");
                Assert.Equal(bows, Kit.Count("BowFineWood"));
            }
            finally
            {
                foreach (var i in Kit.Inv.GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").ToList()) Kit.Inv.RemoveItem(i);
                if (wood > 0) _g.Run("give Wood " + wood);
            }
            Kit.Until(_g, "frames 1", seen => seen.Contains("status  \"Click or drag a row"), "ui hoard_window");
            Assert.Equal(bows + 1, Kit.Count("BowFineWood"));
            foreach (var i in Kit.Inv.GetAllItems().Where(i => i.m_dropPrefab.name == "BowFineWood").ToList()) Kit.Inv.RemoveItem(i);
            Kit.Close(_g);
        }

        // Ctrl-click deposits (an equipped item is unequipped first, and stays worn when the deposit is refused);
        // an item carried on the cursor is deposited by a press on the window.
        [Fact]
        public void DepositsOneItemByCtrlClickOrDragAndPress()
        {
            Kit.Open(_g);
            var sword = Kit.Give(_g, "SwordIron magic=0 effects=AddLightningDamage:4");
            _g.Run("equip " + Kit.Cell(sword));
            int rows = Count(_g.Run("ui hoard_window"));
            Assert.Contains("[txn] PUT Player", _g.Run("ctrl " + Kit.Cell(sword)));
            Assert.False(Kit.Inv.ContainsItem(sword));
            Assert.Null(Player.m_localPlayer.GetRightItem());
            var axe = Kit.Give(_g, "AxeBronze magic=4");
            Assert.Contains("[txn] PUT Player", _g.Run("drag " + Kit.Cell(axe), "press list"));
            Assert.False(Kit.Inv.ContainsItem(axe));
            Assert.Equal(rows + 2, Count(_g.Run("ui hoard_window")));
            var worn = Kit.Give(_g, "SwordBronze magic=2");
            string slots = Config.Set(_g, "BaseSlots", "1");
            try
            {
                Config.Poll(_g);
                Kit.Close(_g);
                Kit.Open(_g);                                  // the window reads the new capacity on opening
                Assert.Contains("[msg] The Hoard is full.", _g.Run("equip " + Kit.Cell(worn), "ctrl " + Kit.Cell(worn)));
                Assert.True(Player.m_localPlayer.IsItemEquiped(worn));
            }
            finally
            {
                Config.Set(_g, "BaseSlots", slots);
                Config.Poll(_g);
                _g.Run("equip " + Kit.Cell(worn));
                Kit.Inv.RemoveItem(worn);
            }
            Kit.Close(_g);
        }

        // Deposit all takes the enchanted gear of the backpack; the hotbar and worn items stay.
        [Fact]
        public void DepositAllSkipsTheHotbarAndWornItems()
        {
            Kit.Open(_g);
            var packed = new[] { Kit.Give(_g, "SwordBronze magic=1"), Kit.Give(_g, "CapeDeerHide magic=2") };
            foreach (var i in packed) Kit.Place(_g, i, Kit.FreeCell());
            var hotbar = Kit.Give(_g, "Battleaxe magic=1");
            var worn = Kit.Give(_g, "BeltStrength magic=2");
            Kit.Place(_g, worn, Kit.FreeCell());
            _g.Run("equip " + Kit.Cell(worn));
            Assert.Equal(0, hotbar.m_gridPos.y);
            try
            {
                Assert.Contains("[ui] Deposit all: ", _g.Run("click Deposit all magic gear"));
                Assert.All(packed, i => Assert.False(Kit.Inv.ContainsItem(i)));
                Assert.True(Kit.Inv.ContainsItem(hotbar) && Kit.Inv.ContainsItem(worn));
                Assert.Contains("[msg] No enchanted gear to deposit.", _g.Run("click Deposit all magic gear"));
            }
            finally
            {
                _g.Run("equip " + Kit.Cell(worn));
                Kit.Inv.RemoveItem(worn);
                Kit.Inv.RemoveItem(hotbar);
                Kit.Close(_g);
            }
        }

        // the History tab lists the deposit, newest first.
        [Fact]
        public void HistoryTabListsTheDeposit()
        {
            Kit.Open(_g);
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "ShieldWood magic=1")));
            string ui = _g.Run("click tab_history", "ui hoard_window");
            Assert.Matches("line0\\s+\\[ui\\]\\s+when  \"just now\"\\s+\\[ui\\]\\s+who  \"Player\"\\s+\\[ui\\]\\s+what  \"deposited\"\\s+\\[ui\\]\\s+item  \"Rare Wood shield\"", ui);
            Kit.Close(_g);
        }

        // with a gamepad, LB takes the list, Y cycles the sort, A takes the selected row, RB gives it back.
        [Fact]
        public void GamepadDrivesTheList()
        {
            Kit.Open(_g);
            _g.Run("ctrl " + Kit.Cell(Kit.Give(_g, "SwordBronze magic=2 effects=AddSpiritDamage:2")));
            int before = Kit.Inv.GetAllItems().Count, rows = Count(_g.Run("ui hoard_window"));
            try
            {
                string ui = _g.Run("pad JoyTabLeft", "frames 10", "ui hoard_window");
                Assert.Contains("status  \"A take   X deposit all   Y sort", ui);
                string sort = Regex.Match(ui, "label  \"[^\"]*  [v^]\"").Value;
                Assert.NotEqual(sort, Regex.Match(_g.Run("pad JoyButtonY", "ui headers"), "label  \"[^\"]*  [v^]\"").Value);
                Assert.Contains("[txn] TAKE Player", _g.Run("pad JoyButtonA"));
                Assert.Equal(before + 1, Kit.Inv.GetAllItems().Count);
                Assert.Equal(rows - 1, Count(_g.Run("pad JoyTabRight", "ui hoard_window")));
            }
            finally { Kit.Close(_g); }
        }

        // the status line gives the hint; refused deposits say why on screen and leave the item.
        [Fact]
        public void RefusedDepositsSayWhy()
        {
            Assert.Contains("status  \"Click or drag a row to take it.", Kit.Open(_g));
            var cases = new (string give, string says)[]
            {
                ("SwordBronze", "Plain gear isn't kept in the Hoard."),
                ("SwordBronze magic=1 unidentified", "Unidentified items can't be stored."),
                ("DustMagic", "Materials go in a Rune Cache."),
            };
            foreach (var (give, says) in cases)
            {
                string prefab = give.Split(' ')[0];
                int had = Kit.Count(prefab);
                var item = Kit.Give(_g, give);
                Assert.Contains("[msg] " + says, _g.Run("ctrl " + Kit.Cell(item)));
                Assert.Equal(had + 1, Kit.Count(prefab));
                Kit.Inv.RemoveItem(item, 1);
            }
            Kit.Close(_g);
        }

        /// <summary>The list's rows as printed by 'ui': their cells joined by " | ".</summary>
        static List<string> Rows(string ui)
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
        static int Count(string ui) => int.Parse(Regex.Match(ui, "count  \"\\d+ of (\\d+)\"").Groups[1].Value);
    }
}
