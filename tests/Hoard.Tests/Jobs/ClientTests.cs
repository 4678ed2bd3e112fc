using System.IO;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The character's ledger (&lt;data&gt;/Hoard/*.hjl) across crashes, crafting and worlds.</summary>
    [Collection("game")]
    public sealed class ClientTests
    {
        readonly Game _g;
        public ClientTests(Game g) { _g = g; }

        /// <summary>A crash: the game goes without saving the character or the world.</summary>
        void Crash() => _g.Boot.LeaveWorld(false);

        // the plug-in saves the character before a deposit (the world's save has the vault,
        // not the sword); after a crash the next session asks the server, which kept the sword, and
        // removes it from the character.
        [Fact]
        public void DepositSurvivesCrash()
        {
            Kit.Hoard(_g, 230, 60);
            _g.Run("save");
            string cell = Kit.Cell(Kit.Give(_g, "SwordBronze magic=1"));
            int swords = Kit.Count("SwordBronze");
            try
            {
                Assert.Contains("PUT Player", _g.Run("use 230 60", "ctrl " + cell, "input Escape"));
                Crash();
                Assert.Contains("removed 1", _g.Run("login"));
                Assert.Equal(swords - 1, Kit.Count("SwordBronze"));
                _g.Run("move 230 60", "use 230 60", "click Rare Bronze sword");
                Assert.Equal(swords, Kit.Count("SwordBronze"));
            }
            finally { _g.Run("input Escape"); if (!_g.Boot.InWorld) _g.Run("login"); }
        }

        // in a session that saves nothing no save can hold the item, so depositing is off.
        [Fact]
        public void NoDepositWhenNothingIsSaved()
        {
            Kit.Hoard(_g, 235, 40);
            string cell = Kit.Cell(Kit.Give(_g, "AxeBronze magic=2"));
            int axes = Kit.Count("AxeBronze");
            SaveSystem.SetSessionFlag(SaveSystemSessionFlags.DisableChanges, true);
            try
            {
                string o = _g.Run("use 235 40", "ctrl " + cell);
                Assert.Contains("[msg] This game doesn't save your character, so depositing is off.", o);
                Assert.DoesNotContain("PUT Player", o);
                Assert.Equal(axes, Kit.Count("AxeBronze"));
            }
            finally { SaveSystem.SetSessionFlag(SaveSystemSessionFlags.DisableChanges, false); _g.Run("input Escape"); }
        }

        // a save whose cloud write fails is dumped to a local file and doesn't count as saved, so the
        // deposit it was made for is refused (a worn item is worn again); once the cloud takes writes again the
        // deposit goes through.
        [Fact]
        public void NoDepositWhenTheCloudSaveFails()
        {
            Kit.Hoard(_g, 215, 45);
            ItemDrop.ItemData sword = Kit.Give(_g, "SwordBronze magic=1");
            string cell = Kit.Cell(sword);
            int swords = Kit.Count("SwordBronze");
            PlayerProfile profile = global::Game.instance.GetPlayerProfile();
            byte[] local = File.ReadAllBytes(profile.GetPath());
            profile.m_fileSource = FileHelpers.FileSource.Cloud;
            FileHelpers.CloudWritesFail = true;
            try
            {
                string o = _g.Run("use 215 45", "equip " + cell, "ctrl " + cell);
                Assert.Contains("[msg] Your character couldn't be saved, so that deposit didn't happen.", o);
                Assert.True(Player.m_localPlayer.IsItemEquiped(sword));   // unequipped for the deposit, worn again
                Assert.Contains("its cloud write failed", o);
                Assert.DoesNotContain("PUT Player", o);
                Assert.Equal(swords, Kit.Count("SwordBronze"));
                Assert.False(File.Exists(profile.GetPath()));
                profile.m_fileSource = FileHelpers.FileSource.Local;
                Assert.NotEqual(local, File.ReadAllBytes(profile.GetPath()));   // the dump holds the sword
                FileHelpers.CloudWritesFail = false;
                Assert.Contains("PUT Player", _g.Run("ctrl " + cell));
            }
            finally { FileHelpers.CloudWritesFail = false; profile.m_fileSource = FileHelpers.FileSource.Local; _g.Run("input Escape"); }
        }

        // a sword taken back and then upgraded is followed to its upgraded copy, so the ledger keeps
        // it until a save holds it: after a crash (the last save predates the take) it is given back.
        [Fact]
        public void UpgradedItemIsFollowed()
        {
            Kit.Hoard(_g, 230, 80);
            string cell = Kit.Cell(Kit.Give(_g, "SwordIron magic=3"));
            _g.Run("give Iron 10", "give Wood 1", "give LeatherScraps 1");
            int swords = Kit.Count("SwordIron");
            try
            {
                _g.Run("save", "use 230 80", "ctrl " + cell, "click Legendary Iron sword", "input Escape");
                Assert.Contains("q2", _g.Run("craft SwordIron " + Kit.Cell(Kit.Newest("SwordIron")), "inv"));
                _g.Run("wait 6");   // past the ledger's retry: an item it lost track of is released by now
                Crash();
                Assert.Contains("re-added 1", _g.Run("login"));
                Assert.Equal(swords, Kit.Count("SwordIron"));
            }
            finally { _g.Run("input Escape"); if (!_g.Boot.InWorld) _g.Run("login"); }
        }

        // a deposit made in another world before a crash is settled when the character comes back here.
        [Fact]
        public void OtherWorldDepositIsSettled()
        {
            int before = Kit.Count("CapeDeerHide");
            try
            {
                _g.Boot.Opt.World = "OtherWorld";
                _g.Run("logout", "login");
                Kit.Hoard(_g, 240, 60);
                string cell = Kit.Cell(Kit.Give(_g, "CapeDeerHide magic=2"));
                Assert.Contains("PUT Player", _g.Run("use 240 60", "ctrl " + cell, "input Escape"));
                Crash();
                _g.Boot.Opt.World = "PlayWorld";
                string o = _g.Run("login");
                Assert.Contains("stored in another world's Hoard", o);
                Assert.Equal(before, Kit.Count("CapeDeerHide"));
            }
            finally
            {
                _g.Run("input Escape");
                if (_g.Boot.Opt.World != "PlayWorld") { _g.Boot.Opt.World = "PlayWorld"; _g.Run("logout"); }
                if (!_g.Boot.InWorld) _g.Run("login");
            }
        }

        // deposits and takes over sessions (each start settles what the last one left) make the
        // ledger compact itself: the .hjl file shrinks.
        [Fact]
        public void LedgerCompacts()
        {
            string file = Path.Combine(_g.Data, "Hoard", Player.m_localPlayer.GetPlayerID() + "_" + ZNet.instance.GetWorldUID() + ".hjl");
            Kit.Hoard(_g, 205, 80);
            Kit.Cell(Kit.Give(_g, "Bow magic=0"));
            _g.Run("save");
            long largest = 0, len = 0;
            var sizes = new System.Collections.Generic.List<long>();
            try
            {
                for (int i = 0; i < 48 && len >= largest; i++)
                {
                    largest = len;
                    if (i % 12 == 11) _g.Run("input Escape", "logout", "login", "move 205 80");
                    else _g.Run("use 205 80", "ctrl " + Kit.Cell(Kit.Newest("Bow")), "click Magic Crude bow", "input Escape");
                    sizes.Add(len = File.Exists(file) ? new FileInfo(file).Length : 0);
                }
                Assert.True(len < largest, "the ledger never shrank: " + string.Join(" ", sizes));
            }
            finally { _g.Run("input Escape"); }
        }
    }
}
