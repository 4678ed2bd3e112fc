using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// Gates and capacities as one editable string cell per tier.
    ///
    ///   tier 1 = "defeated_eikthyr; 80; DeerHide:10, HardAntler:1, DustMagic:5, EssenceMagic:2"
    ///
    /// Capacity is monotone: a tier whose slots undercut the tier below does not
    /// shrink the store. A broken cell makes that tier and every tier above it
    /// unreachable.
    ///
    /// Leave a gate "-" to make a tier free; leave costs "-" for the same.
    /// </summary>
    public sealed class TierTable
    {
        /// <summary>
        /// Seven tiers sit above tier 0. Parse always adds exactly this many lines, so SlotsFor,
        /// Gate and Cost can index _lines by tier - 1 without a bounds check.
        /// </summary>
        public const int MaxTier = 7;
        public const int DefaultBaseSlots = 40;

        /// <summary>Tier 0's capacity - deliberately not in the per-tier cells.</summary>
        public int BaseSlots { get; private set; }
        public IReadOnlyList<TierLine> Lines => _lines;
        public IReadOnlyList<string> Warnings => _warnings;
        /// <summary>
        /// Highest tier whose cell and every cell below it parse - 0 when the first
        /// cell is missing or broken.
        /// </summary>
        public int HighestReachable { get; private set; }

        private readonly List<TierLine> _lines = new List<TierLine>();
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// Instances come only from Parse, so _lines is always full.
        /// </summary>
        private TierTable()
        { }

        /// <summary>
        /// One cell per tier, tier 1 first. The slot counts rise, so none of the defaults trips the
        /// never-shrinks warning.
        /// </summary>
        public static readonly string[] Defaults =
        {
            "defeated_eikthyr; 80; DeerHide:10, HardAntler:1, DustMagic:5, EssenceMagic:2",
            "defeated_gdking; 120; Bronze:10, FineWood:10, DustMagic:10, ReagentMagic:5",
            "defeated_bonemass; 180; Iron:10, Chain:2, DustRare:5, EssenceRare:3",
            "defeated_dragon; 240; Silver:10, WolfPelt:5, DustRare:10, ReagentRare:5",
            "defeated_goblinking; 300; BlackMetal:10, LinenThread:10, DustEpic:5, EssenceEpic:3",
            "defeated_queen; 380; Eitr:10, YggdrasilWood:10, DustLegendary:5, ReagentLegendary:3",
            "defeated_fader; 480; FlametalNew:10, Grausten:10, DustMythic:5, EssenceMythic:3",
        };

        /// <summary>
        /// <paramref name="rows"/> takes up to seven lines in order; missing ones are
        /// treated as broken, so the reachable tiers stop below them.
        /// </summary>
        public static TierTable Parse(int baseSlots, IReadOnlyList<string> rows)
        {
            // A base below 1 is clamped to 1 and warned about, never rejected.
            var t = new TierTable { BaseSlots = Math.Max(1, baseSlots) };

            if (baseSlots < 1)
            {
                t._warnings.Add($"Base Slots {baseSlots} is below 1; using 1");
            }

            var reachable = 0;
            var broken = false;
            var prevSlots = t.BaseSlots;

            for (var tier = 1; tier <= MaxTier; tier++)
            {
                // A missing or null row becomes "". That splits into one part, so the tier fails
                // as broken.
                var text = tier - 1 < rows.Count ? rows[tier - 1] ?? "" : "";
                var parsed = ParseLine(tier, text);
                t._lines.Add(parsed);

                if (!parsed.Valid)
                {
                    t._warnings.Add(
                        $"Tier {parsed.Tier}: {parsed.Error}. Tier {parsed.Tier}{(parsed.Tier < MaxTier ? " and above are" : " is")} unreachable until it's fixed.");
                    // Later cells are still parsed and warned about, but reachability stops here.
                    broken = true;
                    continue;
                }

                // prevSlots is the running maximum, not the literal cell below. With base 40, tier
                // 1 = 80, tier 2 = 60 and tier 3 = 70, tiers 2 and 3 both warn against 80.
                if (parsed.Slots < prevSlots)
                {
                    t._warnings.Add(
                        $"Tier {parsed.Tier}: {parsed.Slots} slots is less than the tier below ({prevSlots}); capacity never shrinks, so it stays {prevSlots}");
                }

                prevSlots = Math.Max(prevSlots, parsed.Slots);
                if (!broken)
                {
                    // With tier 3 broken and tiers 1, 2 and 4-7 valid, HighestReachable is 2.
                    reachable = parsed.Tier;
                }
            }

            t.HighestReachable = reachable;
            return t;
        }

        /// <summary>
        /// One cell: "key; slots; Prefab:cost, Prefab:cost".
        /// </summary>
        public static TierLine ParseLine(int tier, string text)
        {
            var line = new TierLine { Tier = tier, Text = text ?? "" };
            // A cell needs exactly two semicolons, so a ';' inside the materials gives four or
            // more parts.
            var parts = line.Text.Split(';');
            if (parts.Length != 3)
            {
                line.Error = $"expected 3 parts 'gate; slots; materials', found {parts.Length} in '{line.Text}'";
                return line;
            }

            var gate = parts[0].Trim();
            if (gate.Length == 0)
            {
                line.Error = "empty gate (use - for none)";
                return line;
            }

            // "-" is stored as "", so Gate returns "" for a free tier and null only for a broken
            // or unknown one.
            line.Gate = gate == "-" ? "" : gate;
            // This runs after the "-" swap, so a free gate always passes.
            if (line.Gate.IndexOfAny(new[] { ' ', '\t', ',', ':' }) >= 0)
            {
                line.Error = $"gate '{gate}' contains a space, comma or colon";
                return line;
            }

            // Invariant culture with NumberStyles.Integer accepts a leading sign but no group
            // separator, so "1,000" fails. A value past int range also fails TryParse.
            if (!int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var slots) || slots < 1)
            {
                line.Error = $"slots '{parts[1].Trim()}' is not a whole number above 0";
                return line;
            }

            line.Slots = slots;
            if (!TryParseCosts(parts[2], out var costs, out var costError))
            {
                line.Error = costError;
                return line;
            }

            line.Costs = costs;
            line.Valid = true;
            return line;
        }

        /// <summary>
        /// "Prefab:amount, Prefab:amount", "-" or "" for free. A prefab listed twice is
        /// an error, never merged.
        /// </summary>
        public static bool TryParseCosts(string text, out List<Cost> costs, out string error)
        {
            // costs is never null, even on failure. On failure it may hold the entries read before
            // the bad one.
            costs = new List<Cost>();
            error = "";
            var t = (text ?? "").Trim();
            // Both spellings give an empty list and success.
            if (t.Length == 0 || t == "-")
            {
                return true;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in t.Split(','))
            {
                var s = item.Trim();
                // A doubled or trailing comma leaves an empty entry.
                if (s.Length == 0)
                {
                    error = $"empty entry in '{t}'";
                    return false;
                }

                var colon = s.IndexOf(':');
                // Rejects a missing colon, a colon at either end, and a second colon.
                if (colon <= 0 || colon == s.Length - 1 || s.IndexOf(':', colon + 1) >= 0)
                {
                    error = $"'{s}' is not Prefab:amount";
                    return false;
                }

                var prefab = s.Substring(0, colon).Trim();
                var amountText = s.Substring(colon + 1).Trim();
                if (prefab.Length == 0 || prefab.IndexOfAny(new[] { ' ', '\t' }) >= 0)
                {
                    error = $"'{s}' has an invalid prefab name";
                    return false;
                }

                if (!int.TryParse(amountText, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var amount)
                    || amount < 1)
                {
                    error = $"'{s}': amount '{amountText}' is not a whole number above 0";
                    return false;
                }

                // The comparison is ordinal, so "Iron" and "iron" count as two different prefabs.
                if (!seen.Add(prefab))
                {
                    error = $"'{prefab}' is listed twice";
                    return false;
                }

                costs.Add(new Cost(prefab, amount));
            }

            return true;
        }

        /// <summary>
        /// Capacity at a tier - the running maximum of the valid cells up to it, so a tier
        /// that undercuts the one below changes nothing.
        /// </summary>
        public int SlotsFor(int tier)
        {
            var slots = BaseSlots;
            // A tier of 0 or below gives BaseSlots. Anything above MaxTier is read as MaxTier.
            var last = Math.Min(tier, MaxTier);
            for (var i = 1; i <= last; i++)
            {
                var line = _lines[i - 1];
                // Broken cells are skipped rather than ending the run, so with tier 2 broken,
                // SlotsFor(3) still counts a valid tier 3.
                if (line.Valid && line.Slots > slots)
                {
                    slots = line.Slots;
                }
            }

            return slots;
        }

        /// <summary>False for a negative tier or one above <see cref="HighestReachable"/>.</summary>
        public bool CanReach(int tier)
            => tier >= 0 && tier <= HighestReachable;

        /// <summary>The gate key, null for tier 0, an unknown tier, or a broken cell.</summary>
        public string Gate(int tier)
        {
            if (tier < 1 || tier > MaxTier)
            {
                return null;
            }

            var line = _lines[tier - 1];
            return line.Valid ? line.Gate : null;
        }

        public IReadOnlyList<Cost> Cost(int tier)
        {
            if (tier < 1 || tier > MaxTier)
            {
                return null;
            }

            var line = _lines[tier - 1];
            // A free tier gives an empty list, which is distinct from null for a broken or unknown
            // tier.
            return line.Valid ? line.Costs : null;
        }
    }
}
