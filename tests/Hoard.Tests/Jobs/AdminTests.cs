using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The `hoard` console command on the host, from the start (spot x 300..315 and z 60..90).</summary>
    [Collection("game")]
    public sealed class AdminTests
    {
        readonly Game _g;
        public AdminTests(Game g) { _g = g; }

        /// <summary>Deposits a new magic sword at the Hoard at (x, z) and returns its store item ID.</summary>
        string Deposit(string effects, float x = 303, float z = 42)
        {
            Kit.Hoard(_g, x, z);
            ItemDrop.ItemData sword = Kit.Give(_g, "SwordBronze magic=1 effects=" + effects);
            string o = _g.Run("use " + x + " " + z, "ctrl " + Kit.Cell(sword), "input Escape");
            return Regex.Match(o, @"\] PUT .* item (\d+) '").Groups[1].Value;
        }

        // `hoard` alone prints the usage; an unknown verb is named, with the usage; Tab offers the verbs.
        [Fact]
        public void HelpAndUnknownVerbsPrintTheUsage()
        {
            Assert.Contains("[console] usage: hoard stats | hoard journal", _g.Run("hoard"));
            string o = _g.Run("hoard frobnicate");
            Assert.Contains("[console] hoard: ", o);
            Assert.Contains("[console] usage: hoard stats", o);
            Assert.Contains("[play] completions: restore reattach", _g.Run("complete hoard re"));
            Assert.Contains("[play] completions: stats journal restore export verify stores reattach", _g.Run("complete hoard "));
            Assert.Contains("[play] completions: " + System.Environment.NewLine, _g.Run("complete hoard frob"));
        }

        // stats counts the stored items.
        [Fact]
        public void StatsCountsTheStoredItems()
        {
            Deposit("AddFireDamage:1");
            int Items() => int.Parse(Regex.Match(_g.Run("hoard stats"), @"\[console\] hoard stats: PlayWorld\.hoard: (\d+) items").Groups[1].Value);
            int before = Items();
            Deposit("AddFireDamage:2");
            Assert.Equal(before + 1, Items());
        }

        // journal lists an item's lines, narrowed to a store; a filter nothing matches says so.
        [Fact]
        public void JournalListsAnItemsLines()
        {
            string id = Deposit("AddFireDamage:3");
            string o = _g.Run("hoard journal " + id, "frames 10");
            Assert.Contains("[console] hoard journal '" + id + "': 1 line(s)", o);
            Assert.Contains("PUT", o);
            Assert.Contains("no matching line", _g.Run("hoard journal 0x7fffffff", "frames 10"));
            // store:<id> keeps only that store's lines
            string store = Regex.Match(_g.Output, @"\] PUT .* item " + id + @" '.* store (\d+)").Groups[1].Value;
            Assert.Contains("1 line(s)", _g.Run("hoard journal " + id + " store:" + store, "frames 10"));
            Assert.Contains("no matching line", _g.Run("hoard journal " + id + " store:" + (int.Parse(store) + 1000), "frames 10"));
        }

        // restore grants the journal's copy to the player, noting the item is still in the Hoard; an absent player gets it later.
        [Fact]
        public void RestoreGrantsTheJournalsCopy()
        {
            string id = Deposit("AddFireDamage:4");
            int before = Kit.Count("SwordBronze");
            Assert.Contains("still in the Hoard", Kit.Until(_g, "hoard restore " + id, seen => seen.Contains("granted to Player")));
            Kit.Until(_g, "frames 1", _ => Kit.Count("SwordBronze") == before + 1);
            // to a player who isn't here: kept for their next join
            Kit.Until(_g, "hoard restore " + id + " 4242", seen => seen.Contains("delivered when they next join"));
        }

        // export writes one line per stored item.
        [Fact]
        public void ExportWritesEveryItem()
        {
            string id = Deposit("AddFireDamage:5");
            string o = _g.Run("hoard export", "frames 10");
            string path = Regex.Match(o, @"\[console\] hoard export: \d+ item\(s\) written to (.+?) \(one line").Groups[1].Value;
            Assert.Contains(File.ReadAllLines(path), l => l.Split('\t')[1] == id);
        }

        // verify reads every stored item back through the game.
        [Fact]
        public void VerifyReadsEveryItemBack()
        {
            Deposit("AddFireDamage:6");
            string o = Kit.Until(_g, "hoard verify", seen => seen.Contains("stored item(s)"));
            Assert.Matches(@"\[console\] hoard verify: \d+ stored item\(s\)", o);
            Assert.DoesNotContain("PROBLEM", o);
        }

        // stores lists a player's store with its owner and binding; a ward store is an orphan as soon as its ward is removed.
        [Fact]
        public void StoresListsThePlayersStore()
        {
            Deposit("AddFireDamage:7");
            string o = _g.Run("hoard stores Player");
            Assert.Matches(@"\[console\] hoard stores: \d+ of \d+ store\(s\) \(owner 'Player'\)", o);
            Assert.Matches(@"store \d+: personal, owner Player \(\d+\)", o);
            Kit.Ward(_g, 313, 64, "radius=6");
            Deposit("AddFireDamage:9", 313, 66);
            string store = Regex.Match(_g.Output, @"BIND store (\d+) -> ward \S+ of \d+ at \(313\.00").Groups[1].Value;
            Assert.DoesNotContain("store " + store + ":", _g.Run("hoard stores orphans"));
            Assert.Matches("store " + store + ": ward at .*, orphan, ", _g.Run("remove 313 64", "hoard stores orphans"));
        }

        // reattach moves a switched-off ward's store to the ward where the admin stands; a live ward needs force.
        [Fact]
        public void ReattachMovesAWardStoreToTheAdminsWard()
        {
            Kit.Ward(_g, 305, 80, "radius=6");
            Deposit("AddFireDamage:8", 305, 82);
            string store = Regex.Match(_g.Output, @"BIND store (\d+) -> ward \S+ of \d+ at \(305\.00").Groups[1].Value;
            _g.Run("move 330 80", "ward 330 80 radius=6", "wait 1.2");
            Assert.Contains("ward is still there and on", _g.Run("hoard reattach " + store));
            _g.Run("move 305 80", "ward 305 80 off", "move 330 80", "wait 1.2");
            string o = _g.Run("hoard reattach " + store, "frames 10");
            Assert.Contains("[console] hoard reattached store " + store, o);
            Assert.Contains("ward at 330", _g.Run("hoard stores Player"));
        }

        // a placeholder store (one the journal names but no BIND made) is reattached to a player with transfer.
        [Fact]
        public void ReattachGivesAPlaceholderStoreToAPlayer()
        {
            try
            {
                string seq = Regex.Match(_g.Run("logout"), @"\[store\] closed: .*, last seq (\d+)").Groups[1].Value;
                var tier = new JournalEvent { Seq = long.Parse(seq) + 1, Kind = EventKind.Tier, Tier = 1, StoreId = 9000 };
                File.AppendAllText(Path.Combine(Kit.Worlds(_g), "PlayWorld.hoard.journal"), StoreFormat.EncodeLine(tier, tier.Seq));
                Assert.Contains("store 9000: placeholder, no owner, orphan", _g.Run("login", "hoard stores orphans"));
                Assert.Contains("[console] hoard reattached store 9000 (was placeholder", _g.Run("hoard reattach 9000 transfer 4343", "frames 10"));
            }
            finally { if (!_g.Boot.InWorld) _g.Run("login"); }
        }
    }
}
