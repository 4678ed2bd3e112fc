using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>The Hoard and Rune Cache pieces, at spots of their own outside the player's ward.</summary>
    [Collection("game")]
    public sealed class PieceTests
    {
        readonly Game _g;
        public PieceTests(Game g) { _g = g; }

        // the Hammer builds a Hoard at a workbench for its cost: a persistent piece with no inventory.
        [Fact]
        public void BuildsAHoardAtAWorkbench()
        {
            Kit.Hammer(_g);
            _g.Run("move 104 10", "give Wood 10", "give FineWood 10", "give Bronze 2", "build piece_workbench 102 10");
            int fine = Kit.Count("FineWood"), bronze = Kit.Count("Bronze");
            Assert.Contains("built hoard_vault", _g.Run("build hoard_vault 105 12"));
            Assert.Equal((fine - 10, bronze - 2), (Kit.Count("FineWood"), Kit.Count("Bronze")));
            Piece vault = Kit.PieceAt("hoard_vault", 105, 12);
            Assert.Null(vault.GetComponent<Container>());
            Assert.True(vault.GetComponent<ZNetView>().m_persistent);
        }

        // the hover names the store; in another's ward the reason replaces the prompt and
        // E opens nothing.
        [Fact]
        public void HoverNamesTheStoreOrWhyNot()
        {
            Kit.Hoard(_g, 121, 88);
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

        // the same hit leaves a Hoard and a Rune Cache whole and takes health off a workbench.
        [Fact]
        public void HoardPiecesTakeNoDamage()
        {
            Kit.Build(_g, "piece_workbench", 102, 30);
            Kit.Build(_g, "hoard_vault", 105, 32);
            Kit.Build(_g, "piece_enchantingtable", 100, 34);
            Kit.Build(_g, "hoard_runecache", 104, 35);
            string o = _g.Run("move 103 32", "hit 105 32 300", "hit 104 35 300", "hit 102 30 300");
            Assert.Contains("hoard_vault hit for 300: health 400 -> 400", o);
            Assert.Contains("hoard_runecache hit for 300: health 400 -> 400", o);
            Assert.Contains("piece_workbench hit for 300: health 1000 -> 700", o);
        }

        // the vault shows its tier: at tier 0 the plain model; at tier 2 the next model and two coin stacks;
        // at tier 5 the third model, three stacks and the pile.
        [Fact]
        public void VaultShowsItsTier()
        {
            Assert.Contains("·  Tier 0\"", Kit.Open(_g));
            Assert.Contains("visible: Tier0/model (piece_chest_wood)\n", _g.Run("hover 146 47"));
            var gates = new string[6];
            for (int t = 1; t <= 5; t++) gates[t] = Config.Set(_g, "Tier" + t, "-; " + (40 + 40 * t) + "; Wood:1");
            try
            {
                Config.Poll(_g);
                Kit.Until(_g, "give Wood 5", seen => seen.Contains("upgrade  [button]"), "ui upgrade");
                string two = "visible: Tier1/model (piece_chest_wood), Coins/Stack1/coin_stack (coin_stack), Coins/Stack2/coin_stack (coin_stack)\n";
                string five = "visible: Tier2/model (piece_chest_warderobe), Coins/Stack1/coin_stack (coin_stack), Coins/Stack2/coin_stack (coin_stack), "
                    + "Coins/Stack3/coin_stack (coin_stack), Coins/Pile/treasure_pile (treasure_pile)\n";
                Up("upgraded");
                Assert.Contains(two, Up(two));
                Up("upgraded"); Up("upgraded");
                Assert.Contains(five, Up(five));
            }
            finally
            {
                for (int t = 1; t <= 5; t++) Config.Set(_g, "Tier" + t, gates[t]);
                Config.Poll(_g); Kit.Close(_g);
            }
        }

        /// <summary>Clicks Upgrade and lets the game run until the text shows.</summary>
        string Up(string until) => Kit.Until(_g, "click upgrade", seen => seen.Contains(until), "hover 146 47");

        // a Rune Cache is refused without an enchanting table in range, and built (8 wide, 6 + 2 rows) near one.
        [Fact]
        public void RuneCacheNeedsAnEnchantingTable()
        {
            Kit.Hammer(_g);
            _g.Run("move 180 16", "give Wood 10", "give FineWood 30", "give SurtlingCore 1", "give GreydwarfEye 10", "give DustMagic 5",
                "build piece_workbench 178 8", "build piece_enchantingtable 186 10");
            int dust = Kit.Count("DustMagic");
            string refused = _g.Run("move 181 30", "build hoard_runecache 181 32");     // the player 20 m from the table
            Assert.Contains("[msg] Missing requirements\nBuild near an enchanting table.", refused);
            Assert.Null(Kit.PieceAt("hoard_runecache", 181, 32));
            _g.Run("move 180 16");
            Assert.Contains("built hoard_runecache", _g.Run("build hoard_runecache 181 12"));
            Assert.Equal(dust - 5, Kit.Count("DustMagic"));
            Container box = Kit.PieceAt("hoard_runecache", 181, 12).GetComponent<Container>();
            Assert.Equal((8, 8), (box.m_width, box.m_height));
        }
    }
}
