using System.IO;
using System.Linq;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The world's store on disk under &lt;data&gt;/worlds, as the server keeps it.</summary>
    [Collection("game")]
    public sealed class StoreTests
    {
        readonly Game _g;
        public StoreTests(Game g) { _g = g; }

        string World(string suffix) => Path.Combine(Kit.Worlds(_g), "PlayWorld" + suffix);

        int Puts() => File.Exists(World(".hoard.journal")) ? File.ReadAllLines(World(".hoard.journal")).Count(l => l.Contains("\tPUT\t")) : 0;

        // a deposit is in the journal when it is answered; a quiet moment later a snapshot
        // replaces the last (kept as .old); saving the world adds a dated copy.
        [Fact]
        public void ChangesAreJournalledThenSnapshotted()
        {
            Kit.Hoard(_g, 220, 10);
            string cell = Kit.Cell(Kit.Give(_g, "Battleaxe magic=2"));
            try
            {
                int puts = Puts();
                string o = _g.Run("use 220 10", "ctrl " + cell);
                Assert.Contains("PUT Player", o);
                Assert.Equal(puts + 1, Puts());
                Kit.Until(_g, "frames 1", seen => seen.Contains("[store] snapshot"));
                Kit.Until(_g, "click Epic Battleaxe", seen => seen.Contains("[store] snapshot"));
                Assert.True(File.Exists(World(".hoard.old")));
                o = _g.Run("save");
                string copy = System.Text.RegularExpressions.Regex.Match(o, @"copy (PlayWorld\.hoard\.\d{8}-\d{6})").Groups[1].Value;
                Assert.True(copy.Length > 0 && File.Exists(Path.Combine(Kit.Worlds(_g), copy)), o);
            }
            finally { _g.Run("input Escape"); }
        }

        // the store closes with the world and opens again with it; a torn journal tail
        // is cut, a damaged snapshot is set aside and the rest rebuilds the store, whose rows are built
        // again from the stored items.
        [Fact]
        public void ReopensAndRecoversFromDamage()
        {
            Kit.Hoard(_g, 225, 30);
            string cell = Kit.Cell(Kit.Give(_g, "ShieldBronzeBuckler magic=3"));
            int bucklers = Kit.Count("ShieldBronzeBuckler");
            try
            {
                Assert.Contains("PUT Player", _g.Run("save", "use 225 30", "ctrl " + cell, "input Escape", "wait 3"));
                Assert.Contains("[store] closed: ", _g.Run("logout"));
                File.AppendAllText(World(".hoard.journal"), "999\t2026-01-01T00:00:00.000Z\tPUT\t1\tTorn");
                string o = _g.Run("login");
                Assert.Contains("dropped a torn tail of 1 line(s)", o);
                Assert.Contains("[store] loaded PlayWorld.hoard", o);
                Assert.Contains("Legendary Bronze buckler", _g.Run("move 225 30", "use 225 30", "ui list", "input Escape"));

                _g.Run("logout");
                File.WriteAllText(World(".hoard"), "not a snapshot");
                o = _g.Run("login");
                Assert.Contains("PlayWorld.hoard is damaged", o);
                Assert.NotEmpty(Directory.GetFiles(Kit.Worlds(_g), "PlayWorld.hoard.corrupt-*"));
                o = _g.Run("move 225 30", "use 225 30", "ui list");
                Assert.Contains("Legendary Bronze buckler", o);
                Assert.Contains("28 Block", o);
                _g.Run("click Legendary Bronze buckler");
                Assert.Equal(bucklers, Kit.Count("ShieldBronzeBuckler"));
            }
            finally { _g.Run("input Escape"); if (!_g.Boot.InWorld) _g.Run("login"); }
        }
    }
}
