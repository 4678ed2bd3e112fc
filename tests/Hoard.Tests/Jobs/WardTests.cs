using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>Stores bound to wards, windows that follow ward changes, upgrades and claims.
    /// Wards stand at x 238..250 (radius 32) near z 10 and are taken down again; the upgrade's ward (245, 80,
    /// radius 10) stays.</summary>
    [Collection("game")]
    public sealed class WardTests
    {
        readonly Game _g;
        public WardTests(Game g) { _g = g; }

        // outside wards a Hoard opens the player's own store; a ward put up around the open
        // window turns it to the ward's store; another's ward refuses the open and closes it; a permitted
        // player opens it while the ward is on, and only the owner once it is off.
        [Fact]
        public void WardDecidesTheStore()
        {
            Kit.Hoard(_g, 248, 14);
            try
            {
                Assert.Contains("Hoard · Yours", _g.Run("use 248 14", "ui container_name"));
                string o = Kit.Ward(_g, 245, 10) + _g.Run("wait 1");
                Assert.Contains("[msg] This Hoard now opens another store.", o);
                Assert.Contains("Hoard · Player's ward", _g.Run("ui container_name"));

                o = Kit.Ward(_g, 245, 10, "owner=Bob") + _g.Run("wait 1");
                Assert.Contains("[msg] Only Bob's ward members can open this Hoard.", o);
                Assert.Contains("nothing visible", _g.Run("ui hoard_window"));

                Kit.Ward(_g, 245, 10, "permit=Player");
                Assert.Contains("Hoard · Bob's ward", _g.Run("use 248 14", "ui container_name"));
                _g.Run("input Escape");
                Kit.Ward(_g, 245, 10, "off");
                o = _g.Run("use 248 14");
                Assert.Contains("[msg] This ward is off: only Bob can open this Hoard.", o);
                Assert.Contains("nothing visible", _g.Run("ui hoard_window"));
            }
            finally { _g.Run("input Escape"); Kit.Unward(_g, 245, 10); }
        }

        // tier 1's cost and boss key; Upgrade is off before the key, then takes the materials
        // and doubles the slots; the stores table re-sent to the client gives the vault its tier's coins.
        [Fact]
        public void UpgradeTakesCostsAndRaisesTier()
        {
            Kit.Ward(_g, 245, 80, "radius=10");
            Kit.Hoard(_g, 248, 84);
            _g.Run("give DeerHide 10", "give HardAntler 1", "give DustMagic 5", "give EssenceMagic 2");
            int hides = Kit.Count("DeerHide");
            try
            {
                Assert.DoesNotContain("Coins/", _g.Run("hover 248 84"));
                string o = _g.Run("use 248 84", "ui upgradeline", "ui upgrade");
                Assert.Contains("Next: tier 1 (80 slots)", o);
                Assert.Contains("needs Eikthyr defeated", o);
                Assert.Contains("upgrade  [button, disabled]", o);
                Kit.Until(_g, "key defeated_eikthyr", seen => seen.Contains("upgrade  [button]"), "ui upgrade");
                o = Kit.Until(_g, "click upgrade", seen => seen.Contains("upgraded.") && seen.Contains("0 / 80 slots"), "ui used", "ui container_name");
                Assert.Contains("[msg] The Hoard was upgraded.", o);
                Assert.Contains("UPGRADE", o);
                Assert.Contains("0 / 80 slots", o);
                Assert.Contains("Tier 1", o);
                Assert.Equal(hides - 10, Kit.Count("DeerHide"));
                Kit.Until(_g, "input Escape", seen => seen.Contains("Coins/Stack1"), "hover 248 84");
            }
            finally
            {
                _g.Run("input Escape");
                Kit.RemoveGlobalKey("defeated_eikthyr");
            }
        }

        // the ladder is read from the config file again when it changes: an edited tier 1 is what
        // the window offers, and a broken tier 2 cell leaves only tiers 0-1 reachable.
        [Fact]
        public void TierLadderFollowsConfig()
        {
            string cfg = System.IO.Path.Combine(_g.Data, "config", "helix.hoard.cfg"), original = System.IO.File.ReadAllText(cfg);
            Kit.Ward(_g, 245, 10);
            Kit.Hoard(_g, 241, 16);
            try
            {
                System.IO.File.WriteAllText(cfg, System.Text.RegularExpressions.Regex.Replace(
                    System.Text.RegularExpressions.Regex.Replace(original, @"(?m)^Tier1 = .*$", "Tier1 = -; 50; Wood:3"), @"(?m)^Tier2 = .*$", "Tier2 = -; lots; Wood:4"));
                Assert.Contains("tiers rebuilt: 0-1 reachable, 40 to 50 slots", Config.Poll(_g));
                string o = _g.Run("use 241 16", "ui upgradeline");
                Assert.Contains("Next: tier 1 (50 slots)", o);
                Assert.Contains("Wood", o);
            }
            finally
            {
                _g.Run("input Escape");
                System.IO.File.WriteAllText(cfg, original);
                Config.Poll(_g);
                Kit.Unward(_g, 245, 10);
            }
        }

        // the owner's store left behind by a removed ward is offered at their new storeless ward;
        // Claim brings its items there.
        [Fact]
        public void ClaimKeptStoreAtNewWard()
        {
            Kit.Ward(_g, 250, 10);
            Kit.Hoard(_g, 250, 16);
            string cell = Kit.Cell(Kit.Give(_g, "BowFineWood magic=4"));
            int bows = Kit.Count("BowFineWood");
            try
            {
                Assert.Contains("PUT Player", _g.Run("use 250 16", "ctrl " + cell, "input Escape"));
                Kit.Unward(_g, 250, 10);
                Kit.Ward(_g, 238, 10);
                Kit.Hoard(_g, 238, 18);
                string o = _g.Run("use 238 18", "ui claims");
                Assert.Contains("Your kept stores", o);
                Assert.Contains("its ward is gone", o);
                o = Kit.Until(_g, "click claim", seen => seen.Contains("Store claimed") && seen.Contains("Mythic Finewood bow"), "ui list");
                Assert.Contains("[msg] Store claimed: its items are here now.", o);
                Assert.Contains("CLAIM store", o);
                Assert.Contains("Mythic Finewood bow", o);
                _g.Run("click Mythic Finewood bow");
                Assert.Equal(bows, Kit.Count("BowFineWood"));
            }
            finally { _g.Run("input Escape"); Kit.Unward(_g, 250, 10); Kit.Unward(_g, 238, 10); }
        }
    }
}
