using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>J23, J39-J42: stores bound to wards, windows that follow ward changes, upgrades and claims.
    /// Wards stand at x 238..250 (radius 32) near z 10 and are taken down again; the upgrade's ward (245, 80,
    /// radius 10) stays.</summary>
    [Collection("game")]
    public sealed class WardTests
    {
        readonly Game _g;
        public WardTests(Game g) { _g = g; }

        // J41, J22, J23: outside wards a Hoard opens the player's own store; a ward put up around the open
        // window turns it to the ward's store; another's ward refuses the open and closes it; a permitted
        // player opens it while the ward is on, and only the owner once it is off.
        [Fact]
        public void WardDecidesTheStore()
        {
            ServerKit.Vault(_g, 248, 14);
            try
            {
                Assert.Contains("Hoard · Yours", _g.Run("use 248 14", "ui container_name"));
                string o = ServerKit.Ward(_g, 245, 10) + _g.Run("wait 1");
                Assert.Contains("[msg] This Hoard now opens another store.", o);
                Assert.Contains("Hoard · Player's ward", _g.Run("ui container_name"));

                o = ServerKit.Ward(_g, 245, 10, "owner=Bob") + _g.Run("wait 1");
                Assert.Contains("[msg] Only Bob's ward members can open this Hoard.", o);
                Assert.Contains("nothing visible", _g.Run("ui hoard_window"));

                ServerKit.Ward(_g, 245, 10, "permit=Player");
                Assert.Contains("Hoard · Bob's ward", _g.Run("use 248 14", "ui container_name"));
                _g.Run("input Escape");
                ServerKit.Ward(_g, 245, 10, "off");
                o = _g.Run("use 248 14");
                Assert.Contains("$hoard_refuse_wardoff_owner", o);
                Assert.Contains("nothing visible", _g.Run("ui hoard_window"));
            }
            finally { _g.Run("input Escape"); ServerKit.Unward(_g, 245, 10); }
        }

        // J39, J24: tier 1's cost and boss key; Upgrade is off before the key, then takes the materials
        // and doubles the slots; the stores table re-sent to the client gives the vault its tier's coins.
        [Fact]
        public void UpgradeTakesCostsAndRaisesTier()
        {
            ServerKit.Ward(_g, 245, 80, "radius=10");
            ServerKit.Vault(_g, 248, 84);
            _g.Run("give DeerHide 10", "give HardAntler 1", "give DustMagic 5", "give EssenceMagic 2");
            int hides = ServerKit.Count("DeerHide");
            try
            {
                Assert.DoesNotContain("Coins/", _g.Run("hover 248 84"));
                string o = _g.Run("use 248 84", "ui upgradeline", "ui upgrade");
                Assert.Contains("Next: tier 1 (80 slots)", o);
                Assert.Contains("needs Eikthyr defeated", o);
                Assert.Contains("upgrade  [button, disabled]", o);
                o = _g.Run("key defeated_eikthyr", "wait 0.6", "click upgrade", "wait 0.5", "ui used", "ui container_name");
                Assert.Contains("[msg] The Hoard was upgraded.", o);
                Assert.Contains("UPGRADE", o);
                Assert.Contains("0 / 80 slots", o);
                Assert.Contains("Tier 1", o);
                Assert.Equal(hides - 10, ServerKit.Count("DeerHide"));
                Assert.Contains("Coins/Stack1", _g.Run("input Escape", "wait 0.5", "hover 248 84"));
            }
            finally
            {
                _g.Run("input Escape");
                // The key is the world's: taken away again so other tests see the world without it.
                var keys = (HashSet<string>)typeof(ZoneSystem).GetField("m_globalKeys", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZoneSystem.instance);
                keys.Remove("defeated_eikthyr");
            }
        }

        // J40: the ladder is read from the config file again when it changes: an edited tier 1 is what
        // the window offers, and a broken tier 2 cell leaves only tiers 0-1 reachable.
        [Fact]
        public void TierLadderFollowsConfig()
        {
            string cfg = System.IO.Path.Combine(_g.Data, "config", "helix.hoard.cfg"), original = System.IO.File.ReadAllText(cfg);
            ServerKit.Ward(_g, 245, 10);
            ServerKit.Vault(_g, 241, 16);
            try
            {
                System.IO.File.WriteAllText(cfg, System.Text.RegularExpressions.Regex.Replace(
                    System.Text.RegularExpressions.Regex.Replace(original, @"(?m)^Tier1 = .*$", "Tier1 = -; 50; Wood:3"), @"(?m)^Tier2 = .*$", "Tier2 = -; lots; Wood:4"));
                Assert.Contains("tiers rebuilt: 0-1 reachable, 40 to 50 slots", Reload());
                string o = _g.Run("use 241 16", "ui upgradeline");
                Assert.Contains("Next: tier 1 (50 slots)", o);
                Assert.Contains("Wood", o);
            }
            finally
            {
                _g.Run("input Escape");
                System.IO.File.WriteAllText(cfg, original);
                Reload();
                ServerKit.Unward(_g, 245, 10);
            }
        }

        /// <summary>Lets the config poll (every 10 s) read the file again.</summary>
        string Reload()
        {
            string o = "";
            for (int i = 0; i < 24 && !o.Contains("config file re-read"); i++) o += _g.Run("wait 0.5");
            return o;
        }

        // J42: the owner's store left behind by a removed ward is offered at their new storeless ward;
        // Claim brings its items there.
        [Fact]
        public void ClaimKeptStoreAtNewWard()
        {
            ServerKit.Ward(_g, 250, 10);
            ServerKit.Vault(_g, 250, 16);
            string cell = ServerKit.GiveCell(_g, "BowFineWood magic=4");
            int bows = ServerKit.Count("BowFineWood");
            try
            {
                Assert.Contains("PUT Player", _g.Run("use 250 16", "ctrl " + cell, "input Escape"));
                ServerKit.Unward(_g, 250, 10);
                ServerKit.Ward(_g, 238, 10);
                ServerKit.Vault(_g, 238, 18);
                string o = _g.Run("use 238 18", "ui claims");
                Assert.Contains("Your kept stores", o);
                Assert.Contains("its ward is gone", o);
                o = _g.Run("click claim", "wait 0.5", "ui list");
                Assert.Contains("[msg] Store claimed: its items are here now.", o);
                Assert.Contains("CLAIM store", o);
                Assert.Contains("Mythic Finewood bow", o);
                _g.Run("click Mythic Finewood bow");
                Assert.Equal(bows, ServerKit.Count("BowFineWood"));
            }
            finally { _g.Run("input Escape"); ServerKit.Unward(_g, 250, 10); ServerKit.Unward(_g, 238, 10); }
        }
    }
}
