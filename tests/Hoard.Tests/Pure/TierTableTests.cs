/*
 * Checks TierTable. Each config cell is "gate; slots; costs", and Parse builds a ladder where the
 * first broken cell ends the reachable tiers and every problem adds a warning.
 */
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>The tier ladder read from the config cells.</summary>
    public class TierTableTests
    {
        [Fact]
        public void A_broken_cell_stops_the_ladder_below_it_and_capacity_never_shrinks()
        {
            // "oops" is the third cell, so only tiers 1 and 2 are reachable. Tier 2 asks for 60
            // slots but keeps tier 1's 80. A gate of "-" reads back as an empty string.
            var t = TierTable.Parse(0, new[] { "-; 80; -", "defeated_gdking; 60; Bronze:1", "oops", "-; 300; -" });
            Assert.Equal(1, t.SlotsFor(-1)); // base slots below 1 become 1
            Assert.Equal(("", 80, 80), (t.Gate(1), t.SlotsFor(1), t.SlotsFor(2)));
            Assert.Equal(2, t.HighestReachable);
            Assert.False(t.CanReach(3));
            Assert.Null(t.Gate(3));
            // base, shrink, tier 3, and the missing tiers 5..7
            Assert.Equal(6, t.Warnings.Count);
        }

        [Theory]
        [InlineData("Iron:10, Wood:5", true)]
        [InlineData(" - ", true)]
        [InlineData("Iron:0", false)]
        [InlineData("Iron:1, Iron:2", false)]
        [InlineData("Iron", false)]
        [InlineData("Iron:1,,Wood:2", false)]
        [InlineData("Iron Bar:1", false)]
        public void Costs_parse_only_when_every_entry_is_a_distinct_prefab_and_positive_amount(string text, bool ok)
        {
            // The text is split into comma-separated prefab and amount pairs, and the whole list
            // fails on any empty, repeated, non-positive or malformed entry.
            Assert.Equal(ok, TierTable.TryParseCosts(text, out _, out _));
        }

        [Theory]
        [InlineData("defeated eikthyr; 80; -")]
        [InlineData("; 80; -")]
        [InlineData("-; 0; -")]
        [InlineData("-; 80")]
        public void A_cell_with_a_bad_gate_slot_count_or_shape_is_broken(string cell)
        {
            // Each cell is parsed as tier 1, and one fault alone is enough to make it invalid.
            Assert.False(TierTable.ParseLine(1, cell).Valid);
        }
    }
}
