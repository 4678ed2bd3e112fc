using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The Hoard and Rune Cache pieces (J5-J9), at this helper's spots outside its ward.</summary>
    [Collection("game")]
    public sealed class PieceTests
    {
        readonly Game _g;
        public PieceTests(Game g) { _g = g; }

        // J5: the Hammer builds a Hoard at a workbench for its cost: a persistent piece with no inventory.
        [Fact]
        public void BuildsAHoardAtAWorkbench()
        {
            Spot.Hammer(_g);
            _g.Run("move 104 10", "give Wood 10", "give FineWood 10", "give Bronze 2", "build piece_workbench 102 10");
            int fine = Spot.Stock("FineWood"), bronze = Spot.Stock("Bronze");
            Assert.Contains("built hoard_vault", _g.Run("build hoard_vault 105 12"));
            Assert.Equal((fine - 10, bronze - 2), (Spot.Stock("FineWood"), Spot.Stock("Bronze")));
            Piece vault = Spot.PieceAt("hoard_vault", 105, 12);
            Assert.Null(vault.GetComponent<Container>());
            Assert.True(vault.GetComponent<ZNetView>().m_persistent);
        }

        // J6 (+ J10's refusal): the hover names the store; in another's ward the reason replaces the prompt and
        // E opens nothing.
        [Fact]
        public void HoverNamesTheStoreOrWhyNot()
        {
            Spot.Vault(_g, 120, 86, ward: false);
            Assert.Contains("[hover] [E] Open Hoard (yours)", _g.Run("hover 121 88"));
            try
            {
                string seen = _g.Run("ward 120 84 owner=Other", "wait 1.5", "hover 121 88", "use 121 88", "ui");
                Assert.Contains("[hover] Hoard (Other's ward)\n[hover] Only Other's ward members can open this Hoard.", seen);
                Assert.Contains("[msg] Only Other's ward members can open this Hoard.", seen);
                Assert.DoesNotContain("hoard_window", seen);
            }
            finally { _g.Run("ward 120 84 owner=Player", "remove 120 84"); }
        }

        // J7: no hit or direct damage harms a Hoard piece; other pieces still take damage.
        [Fact]
        public void HoardPiecesTakeNoDamage()
        {
            Spot.Vault(_g, 104, 30, ward: false);
            WearNTear vault = Spot.PieceAt("hoard_vault", 105, 32).GetComponent<WearNTear>();
            var hit = new HitData { m_toolTier = 99 };
            hit.m_damage.m_slash = hit.m_damage.m_fire = hit.m_damage.m_pickaxe = 500f;
            vault.Damage(hit);
            Assert.False(vault.ApplyDamage(500f, hit));
            Assert.Equal(vault.m_health, vault.GetHealth());
            Assert.True(Spot.PieceAt("piece_workbench", 102, 30).GetComponent<WearNTear>().ApplyDamage(1f));
        }

        // J8: the vault shows its tier: at tier 0 the plain model, after an upgrade to tier 1 one coin stack.
        [Fact]
        public void VaultShowsItsTier()
        {
            string ui = Spot.Open(_g);
            Assert.Contains("·  Tier 0\"", ui);
            UnityEngine.Transform vault = Spot.PieceAt("hoard_vault", 146, 47).transform;
            Assert.True(vault.Find("Tier0").gameObject.activeSelf);
            Assert.False(vault.Find("Coins/Stack1").gameObject.activeSelf);
            string gate = Config.Set(_g, "Tier1", "-; 80; DeerHide:10, HardAntler:1, DustMagic:5, EssenceMagic:2");
            try
            {
                Config.Poll(_g);
                _g.Run("give DeerHide 10", "give HardAntler 1", "give DustMagic 5", "give EssenceMagic 2");
                Assert.Contains("[msg] The Hoard was upgraded.", _g.Run("wait 0.6", "click upgrade", "wait 1.5"));
                Assert.True(vault.Find("Tier0").gameObject.activeSelf);
                Assert.True(vault.Find("Coins/Stack1").gameObject.activeSelf);
                Assert.False(vault.Find("Coins/Stack2").gameObject.activeSelf || vault.Find("Coins/Pile").gameObject.activeSelf);
            }
            finally { Config.Set(_g, "Tier1", gate); Config.Poll(_g); Spot.Close(_g); }
        }

        // J9: a Rune Cache is refused without an enchanting table in range, and built (8 wide, 6 + 2 rows) near one.
        [Fact]
        public void RuneCacheNeedsAnEnchantingTable()
        {
            Spot.Hammer(_g);
            _g.Run("move 180 16", "give Wood 10", "give FineWood 30", "give SurtlingCore 1", "give GreydwarfEye 10", "give DustMagic 5",
                "build piece_workbench 178 8", "build piece_enchantingtable 186 10");
            int dust = Spot.Stock("DustMagic");
            string refused = _g.Run("move 181 30", "build hoard_runecache 181 32");     // the player 20 m from the table
            Assert.Contains("[msg] Missing requirements\nBuild near an enchanting table.", refused);
            Assert.Null(Spot.PieceAt("hoard_runecache", 181, 32));
            _g.Run("move 180 16");
            Assert.Contains("built hoard_runecache", _g.Run("build hoard_runecache 181 12"));
            Assert.Equal(dust - 5, Spot.Stock("DustMagic"));
            Container box = Spot.PieceAt("hoard_runecache", 181, 12).GetComponent<Container>();
            Assert.Equal((8, 8), (box.m_width, box.m_height));
        }
    }
}
