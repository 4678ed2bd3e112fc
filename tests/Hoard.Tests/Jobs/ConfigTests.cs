using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Jobs
{
    /// <summary>Settings read again from the edited file and the English texts.</summary>
    [Collection("game")]
    public sealed class ConfigTests
    {
        readonly Game _g;
        public ConfigTests(Game g) { _g = g; }

        // an edit of the file is picked up by the reload timer; the open window follows it (no History tab).
        [Fact]
        public void EditedFileIsReadAgainOnTheTimer()
        {
            Assert.Contains("tab_history", Kit.Open(_g));
            string old = Config.Set(_g, "HistoryLength", "0");
            try
            {
                string seen = _g.Run("wait 11", "ui hoard_window");      // ConfigReloadSeconds is 10
                Assert.Contains("[cfg] config file re-read: ", seen);
                Assert.DoesNotContain("tab_history", seen);
            }
            finally { Config.Set(_g, "HistoryLength", old); Config.Poll(_g); }
            Assert.Contains("tab_history", _g.Run("ui hoard_window"));
            Kit.Close(_g);
        }

        // a new cost applies to standing Hoards and the next build; an unknown item falls back to the default;
        // the Rune Cache height follows its free rows.
        [Fact]
        public void PieceCostsAndRuneCacheHeightFollowTheSettings()
        {
            Kit.Hoard(_g, 109, 22);
            string cost = Config.Set(_g, "HoardBuildCost", "Wood:3"), rows = Config.Set(_g, "RuneCacheFreeRows", "4");
            try
            {
                string log = Config.Poll(_g);
                Assert.Matches("\\[piece\\] hoard_vault cost \\[Wood:3\\] \\(HoardBuildCost changed\\); [1-9]\\d* live piece\\(s\\) updated", log);
                Piece.Requirement standing = Assert.Single(Kit.PieceAt("hoard_vault", 109, 22).m_resources);
                Assert.Equal(("Wood", 3), (standing.m_resItem.name, standing.m_amount));
                Assert.Contains("hoard_runecache: new Rune Caches are 8x10 (4 free rows", log);
                _g.Run("give Wood 3");
                int wood = Kit.Count("Wood"), fine = Kit.Count("FineWood");
                Assert.Contains("built hoard_vault", _g.Run("build hoard_vault 111 24"));
                Assert.Equal((wood - 3, fine), (Kit.Count("Wood"), Kit.Count("FineWood")));

                Config.Set(_g, "HoardBuildCost", "NoSuchThing:2");
                log = Config.Poll(_g);
                Assert.Contains("'NoSuchThing:2': no item prefab 'NoSuchThing'; using the default 'FineWood:10, Bronze:2'", log);
                Assert.Contains("hoard_vault cost [FineWood:10, Bronze:2] (default: unknown item in the setting)", log);
            }
            finally
            {
                Config.Set(_g, "HoardBuildCost", cost);
                Config.Set(_g, "RuneCacheFreeRows", rows);
                Config.Poll(_g);
            }
        }

        // the English table: AddStore's ward-aware text replaces the first one, every stat and group label
        // exists, and the window and hover texts show no untranslated key.
        [Fact]
        public void EveryShownTextIsEnglish()
        {
            Localization loc = Localization.instance;
            Assert.StartsWith("Opens a hoard of enchanted gear. Inside your ward", loc.Localize("$hoard_vault_desc"));
            foreach (Stat s in Enum.GetValues<Stat>()) Assert.DoesNotContain("[", loc.Localize(Query.StatToken(s)));
            foreach (TypeGroup t in Enum.GetValues<TypeGroup>()) Assert.DoesNotContain("[", loc.Localize(Query.GroupToken(t)));
            string shown = Kit.Open(_g) + _g.Run("click tab_history", "ui hoard_window", "click tab_items", "hover 146 47");
            Kit.Close(_g);
            Assert.DoesNotMatch("\\[hoard_|\\$hoard_|\\$KEY", shown);
        }
    }

    /// <summary>The plug-in's settings file under the game's data folder, edited as an admin does.</summary>
    internal static class Config
    {
        static string File(Game g) => Path.Combine(g.Data, "config", "helix.hoard.cfg");

        /// <summary>Sets <paramref name="key"/>'s line to the value; returns the value it had.</summary>
        public static string Set(Game g, string key, string value)
        {
            string text = System.IO.File.ReadAllText(File(g));
            var line = new Regex("^" + key + " = (.*)$", RegexOptions.Multiline);
            string old = line.Match(text).Groups[1].Value.TrimEnd('\r');
            System.IO.File.WriteAllText(File(g), line.Replace(text, key + " = " + value, 1));
            return old;
        }

        /// <summary>Runs the plug-in's reload poll now (as its timer does) and returns what it printed.</summary>
        public static string Poll(Game g)
        {
            int from = g.Output.Length;
            Assembly.Load("Hoard").GetType("Hoard.Cfg", true).GetMethod("PollReload").Invoke(null, null);
            g.Run("frames 2");
            return g.Output.Substring(from);
        }
    }
}
