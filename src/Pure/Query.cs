using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Hoard.Pure
{
    /// <summary>
    /// The store query engine: filter spec in, rows out. No Unity: the caller passes
    /// a corpus that has already been classified.
    /// <para>
    /// One call returns the rows filtered and sorted. ORDER BY is ONE primary key plus
    /// the fixed tie-break chain, never a multi-key sort.
    /// </para>
    /// </summary>
    public static class Query
    {
        // ---------- token grammar ---------------------------------------------

        /// <summary>
        /// The type vocabulary: every classifier type label, with its menu GROUP.
        /// </summary>
        static readonly Dictionary<string, TypeGroup> Groups = new Dictionary<string, TypeGroup>(StringComparer.Ordinal)
        {
            ["Swords"] = TypeGroup.Weapons, ["Axes"] = TypeGroup.Weapons, ["TwoHandAxes"] = TypeGroup.Weapons,
            ["Knives"] = TypeGroup.Weapons, ["Fists"] = TypeGroup.Weapons, ["Staffs"] = TypeGroup.Weapons,
            ["Clubs"] = TypeGroup.Weapons, ["Sledges"] = TypeGroup.Weapons, ["Polearms"] = TypeGroup.Weapons,
            ["Spears"] = TypeGroup.Weapons, ["Bows"] = TypeGroup.Weapons,
            ["Bucklers"] = TypeGroup.Shields, ["RoundShields"] = TypeGroup.Shields, ["TowerShields"] = TypeGroup.Shields,
            ["HeadArmor"] = TypeGroup.Armor, ["ChestArmor"] = TypeGroup.Armor, ["LegsArmor"] = TypeGroup.Armor,
            ["ShouldersArmor"] = TypeGroup.Armor,
            ["Pickaxes"] = TypeGroup.Tools, ["Torches"] = TypeGroup.Tools, ["Tools"] = TypeGroup.Tools,
            ["Utility"] = TypeGroup.Tools, ["Trinket"] = TypeGroup.Tools,
        };

        /// <summary>Every valid type label.</summary>
        public static IReadOnlyCollection<string> KnownTypes => Groups.Keys;

        /// <summary>A type label's menu group. Unknown or absent: OTHER, never a throw.</summary>
        public static TypeGroup GroupOf(string type) =>
            type != null && Groups.TryGetValue(type, out TypeGroup g) ? g : TypeGroup.Other;

        /// <summary>Every type label in one group.</summary>
        public static List<string> TypesIn(TypeGroup group)
        {
            List<string> list = new List<string>();
            foreach (KeyValuePair<string, TypeGroup> e in Groups)
            {
                if (e.Value == group) list.Add(e.Key);
            }
            return list;
        }

        /// <summary>
        /// Splits between a lowercase letter or digit and a capital, and inside a run of capitals
        /// before a capital followed by a lowercase letter: "FireResist" gives "Fire Resist" and
        /// "HPRegen" gives "HP Regen".
        /// </summary>
        static readonly Regex PascalBoundary = new Regex(@"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])");

        /// <summary>
        /// The row's default MAIN stat for the details view: the group's headline stat
        /// with a group-less fallback; null for rows with no useful one.
        /// </summary>
        public static Stat? DefaultMainStat(Row r)
        {
            // The group decides first, so a weapon's main stat is DamageTotal even when its damage
            // is zero or absent.
            switch (GroupOf(r.Type))
            {
                case TypeGroup.Weapons: return Stat.DamageTotal;
                case TypeGroup.Shields: return Stat.BlockPower;
                case TypeGroup.Armor: return Stat.Armor;
            }
            // Only rows outside the three groups get here. The first positive stat wins, in the
            // order damage, armor, block.
            if (r[Stat.DamageTotal] > 0f) return Stat.DamageTotal;
            if (r[Stat.Armor] > 0f) return Stat.Armor;
            if (r[Stat.BlockPower] > 0f) return Stat.BlockPower;
            return null;
        }

        /// <summary>Effect identifier to display name: PascalCase split on the case
        /// boundary, no I18N. Null or empty input gives "".</summary>
        public static string DefaultEffectName(string type) =>
            string.IsNullOrEmpty(type) ? "" : PascalBoundary.Replace(type, " ");

        /// <summary>The sort order "Biome" uses when the caller supplies none: drops
        /// before any boss, then the boss order.</summary>
        public static readonly IReadOnlyList<string> DefaultBiomeOrder = new[]
        {
            "none",
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3",
        };

        /// <summary>A value's rank along a biome order; values the order does not hold sink
        /// to the end, equally, and an absent value goes after those.</summary>
        public static int BiomeRank(string biome, IReadOnlyList<string> order)
        {
            // An absent biome ranks int.MaxValue, after every unknown biome, which all share
            // order.Count. With the default order, an unknown biome ranks 9.
            if (string.IsNullOrEmpty(biome)) return int.MaxValue;
            for (int i = 0; i < order.Count; i++)
            {
                if (string.Equals(order[i], biome, StringComparison.Ordinal)) return i;
            }
            return order.Count;
        }

        /// <summary>
        /// A stat value as the DISPLAY pipeline prints it: damage stats as integers,
        /// MaxDurability to the integer, Movement to the integer percent, the rest to
        /// one decimal. Stat filters compare in this space. Non-finite and absurd
        /// values pass through.
        /// </summary>
        public static float Displayed(Stat s, float v)
        {
            // Casting to decimal throws on NaN, infinity and values beyond decimal's range. The
            // 1e9 bound keeps every rounded value well inside that range.
            if (float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 1e9f) return v;
            switch (s)
            {
                case Stat.DamageTotal:
                case Stat.Blunt:
                case Stat.Slash:
                case Stat.Pierce:
                case Stat.Fire:
                case Stat.Frost:
                case Stat.Lightning:
                case Stat.Poison:
                case Stat.Spirit:
                    // Math.Round on a double sends ties to even, so 2.5 gives 2 and 3.5 gives 4.
                    // Format sends ties away from zero.
                    return (float)Math.Round(v);
                case Stat.MaxDurability:
                    return Format(v, 0);
                // The result stays a fraction, so it compares directly with a Movement filter
                // value typed as a fraction.
                case Stat.Movement:
                    // The displayed unit is INTEGER PERCENT: -0.0624 reads -6%.
                    return Format(v * 100f, 0) / 100f;
                default:
                    return Format(v, 1);
            }
        }

        /// <summary>
        /// Rounds in decimal with midpoints away from zero: 12.25 at one decimal gives 12.3, and
        /// 0.5 at zero decimals gives 1.
        /// </summary>
        static float Format(float v, int decimals) =>
            (float)Math.Round((decimal)v, decimals, MidpointRounding.AwayFromZero);

        // ---------- helpers the filters and sorts share ------------------------

        /// <summary>
        /// Durability / MaxDurability; NaN when unknown (no MaxDurability),
        /// PositiveInfinity when indestructible.
        /// </summary>
        public static float DurabilityRatio(Row r)
        {
            // The flag is checked before MaxDurability, so an indestructible row gets +∞ whatever
            // its max says.
            if ((r.Flags & RowFlags.Indestructible) != 0) return float.PositiveInfinity;
            float max = r[Stat.MaxDurability];
            // A max of zero, a negative max or a NaN max all give NaN. Otherwise 150 / 200 gives
            // 0.75.
            return max > 0f ? r.Durability / max : float.NaN;
        }

        // ---------- filtering --------------------------------------------------

        /// <summary>Run the whole filter stack, AND-combined, then sort: every pick
        /// narrows, nothing overrides.</summary>
        public static List<Row> Run(IEnumerable<Row> rows, QuerySpec spec, QueryContext ctx = null)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            if (spec == null) throw new ArgumentNullException(nameof(spec));
            if (ctx == null) ctx = new QueryContext();

            // The text is split once for the whole batch, not once per row.
            string[] words = Words(spec.Text);
            List<Entry> kept = new List<Entry>();
            foreach (Row r in rows)
            {
                // Null rows are dropped without an error.
                if (r == null || !Matches(r, spec, ctx, words)) continue;
                // Each Entry computes its sort keys and names once, so the comparer never resolves
                // them again.
                kept.Add(new Entry(r, spec, ctx));
            }

            // List.Sort is not stable. Compare ends with the item id, so the order is
            // deterministic whenever ids are distinct.
            kept.Sort((x, y) => Compare(x, y, spec));

            List<Row> result = new List<Row>(kept.Count);
            foreach (Entry e in kept) result.Add(e.Row);
            return result;
        }

        /// <summary>Whether one row passes the spec's filters.</summary>
        public static bool Matches(Row r, QuerySpec spec, QueryContext ctx = null)
        {
            // Each call here builds a fresh context and splits the words again. Run does both once
            // for many rows.
            return Matches(r, spec, ctx ?? new QueryContext(), Words(spec.Text));
        }

        /// <summary>
        /// A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps: "
        /// iron   sword " gives ["iron", "sword"].
        /// </summary>
        static string[] Words(string text) =>
            string.IsNullOrWhiteSpace(text) ? Array.Empty<string>() : text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        static bool Matches(Row r, QuerySpec spec, QueryContext ctx, string[] words)
        {
            // An empty rarity set means any rarity.
            if (spec.Rarities.Count > 0 && !spec.Rarities.Contains(r.Rarity)) return false;

            // Unknown types fall in Other, so a Group filter of Other matches them.
            if (spec.Group != null && GroupOf(r.Type) != spec.Group.Value) return false;
            // Group and Type both apply. A type from another group leaves no rows.
            if (spec.Type != null && !string.Equals(r.Type, spec.Type, StringComparison.Ordinal)) return false;

            if (spec.Biome != null && !string.Equals(r.Biome, spec.Biome, StringComparison.Ordinal)) return false;

            // Unset (0 or 1) means "no floor": a row whose quality is unknown (0)
            // passes the default.
            if (spec.MinQuality > 1 && r.Quality < spec.MinQuality) return false;
            // Only rows flagged SetPiece pass; quality and biome are not consulted.
            if (spec.SetOnly && (r.Flags & RowFlags.SetPiece) == 0) return false;

            if (!EnchantsMatch(r, spec)) return false;

            // Stat rows past MaxStatRows are ignored without an error.
            int rows = Math.Min(spec.StatRows.Count, MaxStatRows);
            for (int i = 0; i < rows; i++)
            {
                StatRow sr = spec.StatRows[i];
                float v = r[sr.Stat];
                if (float.IsNaN(v)) return false; // "no value on this item never passes a stat filter"
                // The comparison happens in display space. A Slash of 4.6 shows as 5, so it passes
                // "at least 5".
                v = Displayed(sr.Stat, v);
                // Both bounds are inclusive. Every comparison other than AtLeast acts as an upper
                // bound.
                if (sr.Cmp == StatCmp.AtLeast ? v < sr.Value : v > sr.Value) return false;
            }

            // Empty text passes at once, and no names are resolved for the row.
            return words.Length == 0 || TextMatches(r, ctx, words);
        }

        // ---------- enchantments -----------------------------------------------

        /// <summary>
        /// Each pick holds when the row carries the effect and, if the pick has a
        /// minimum, the effect's total meets it. "All" needs every pick; otherwise
        /// any one pick suffices.
        /// </summary>
        static bool EnchantsMatch(Row r, QuerySpec spec)
        {
            // No picks means a pass, whatever the mode.
            if (spec.Enchants.Count == 0) return true;

            bool any = false;
            foreach (EnchantPick p in spec.Enchants)
            {
                // The minimum is checked only when the effect is present.
                bool hit = r.HasEffect(p.Type)
                    && (!p.Min.HasValue || EffectMeets(r.EffectTotal(p.Type), p.Min.Value));
                // In All mode the first miss decides the result.
                if (spec.EnchantMode == EnchantMode.All && !hit) return false;
                any |= hit;
            }
            // In Any mode at least one pick must hit.
            return spec.EnchantMode == EnchantMode.All || any;
        }

        /// <summary>
        /// "Effect Min X" holds when the effect's total meets X: equal values meet, and
        /// a margin of 1e-4 absolute or 1e-5 relative absorbs the stored float's own
        /// representation error (26.25 is not exactly representable).
        /// </summary>
        public static bool EffectMeets(float total, float min) =>
            total >= min - Math.Max(0.0001f, Math.Abs(min) * 1e-5f);

        /// <summary>AND over words: each must be a case-insensitive substring of the
        /// display name, the base name, or some effect's display name.</summary>
        static bool TextMatches(Row r, QueryContext ctx, string[] words)
        {
            // Null names become "" so the IndexOf below always has a string to search.
            List<string> indexed = new List<string>(2 + r.Effects.Length)
            {
                ctx.Name(r) ?? "",
                ctx.BaseName(r) ?? "",
            };
            foreach (Effect e in r.Effects)
            {
                // With no display name, the raw identifier is searched instead.
                indexed.Add(ctx.EffectName(e.Type) ?? e.Type);
            }
            foreach (string word in words)
            {
                bool hit = false;
                foreach (string s in indexed)
                {
                    // Each word may hit a different string. "iron fire" matches a row named "Iron
                    // Sword" that carries a Fire effect.
                    if (s.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) { hit = true; break; }
                }
                if (!hit) return false;
            }
            return true;
        }

        // ---------- sorting ----------------------------------------------------

        /// <summary>The primary key, cached per entry. An absent value sorts last.</summary>
        sealed class Entry
        {
            /// <summary>
            /// Keys are stored negated where the natural order is descending, so an ascending
            /// comparison gives highest first. Missing is set only for keys that can be absent.
            /// </summary>
            public Entry(Row r, QuerySpec spec, QueryContext ctx)
            {
                Row = r;
                switch (spec.Sort)
                {
                    case SortKey.Name:
                        Text = ctx.Name(r) ?? "";
                        // Among equal names, higher rarity comes first.
                        A = -r.Rarity;
                        break;
                    case SortKey.Rarity:
                        // A negative rarity means the rarity is absent.
                        Missing = r.Rarity < 0;
                        A = -r.Rarity;
                        Text = ctx.Name(r) ?? "";
                        break;
                    case SortKey.Type:
                        Missing = string.IsNullOrEmpty(r.Type);
                        A = (int)GroupOf(r.Type); // the group's picker order
                        Text = r.Type;
                        B = BiomeRank(r.Biome, ctx.BiomeOrder);
                        break;
                    case SortKey.Biome:
                        Missing = string.IsNullOrEmpty(r.Biome);
                        A = BiomeRank(r.Biome, ctx.BiomeOrder);
                        B = (int)GroupOf(r.Type);
                        Text = r.Type;
                        break;
                    case SortKey.MainStat:
                        Stat? s = ctx.MainStat(r);
                        // The key is NaN when the row has no main stat or no value for it.
                        // Negating NaN keeps it NaN, so Missing catches both cases.
                        A = s.HasValue ? -r[s.Value] : double.NaN;
                        Missing = double.IsNaN(A);
                        break;
                    case SortKey.Enchantments:
                        if (!string.IsNullOrEmpty(spec.SortEffect))
                        {
                            Missing = !r.HasEffect(spec.SortEffect);
                            A = -r.EffectTotal(spec.SortEffect);
                        }
                        else
                        {
                            // With no effect chosen, rows order by effect count descending, then
                            // by rarity descending.
                            A = -r.Effects.Length;
                            B = -r.Rarity;
                        }
                        break;
                    case SortKey.Quality:
                        A = -r.Quality;
                        float ratio = DurabilityRatio(r);
                        // Negation puts fuller items first: ratio 1.0 becomes -1 and 0.5 becomes
                        // -0.5. Indestructible rows become -∞ and lead. Unknown ratios become 1
                        // and trail every known ratio.
                        B = float.IsNaN(ratio) ? 1d : -(double)ratio;
                        break;
                    case SortKey.Stat:
                        A = -r[spec.SortStat];
                        Missing = double.IsNaN(A);
                        break;
                    case SortKey.Newest:
                        A = -(double)r.ItemId; // higher id = crafted later
                        break;
                }
            }

            public readonly Row Row;
            /// <summary>
            /// Keys that never set Text leave it "", so the text tie-break sees equal strings.
            /// </summary>
            public readonly string Text = "";
            /// <summary>The primary key.</summary>
            public readonly double A;
            /// <summary>
            /// The secondary key. It stays 0 unless a case sets it.
            /// </summary>
            public readonly double B;
            /// <summary>An absent main stat or effect sorts last in either direction.</summary>
            public readonly bool Missing;
        }

        /// <summary>
        /// Chain returns first when first is non-zero, and then otherwise.
        /// </summary>
        static int Chain(int first, int then) => first != 0 ? first : then;

        /// <summary>
        /// Presentational order: a row with no value for the sort key goes last in
        /// either direction, then the key with its own tie-breaks, then item id. The
        /// item-id fallback is never reversed, so equal keys keep a stable order
        /// between two Sort presses.
        /// </summary>
        static int Compare(Entry x, Entry y, QuerySpec spec)
        {
            // This check runs before Reverse, so rows without a value stay last in both
            // directions.
            if (x.Missing != y.Missing) return x.Missing ? 1 : -1;

            int c = 0;
            // When both rows are missing a value, only the item id orders them.
            if (!x.Missing)
            {
                switch (spec.Sort)
                {
                    case SortKey.Name:
                        // Names compare case-insensitively. Type labels compare ordinally and
                        // case-sensitively.
                        c = Chain(string.Compare(x.Text, y.Text, StringComparison.OrdinalIgnoreCase), x.A.CompareTo(y.A));
                        break;
                    case SortKey.Rarity: // x.A = -rarity, so the comparison reads: rarity desc, then name
                        c = Chain(x.A.CompareTo(y.A), string.Compare(x.Text, y.Text, StringComparison.OrdinalIgnoreCase));
                        break;
                    case SortKey.Type:
                        c = Chain(x.A.CompareTo(y.A), Chain(string.CompareOrdinal(x.Text, y.Text), x.B.CompareTo(y.B)));
                        break;
                    case SortKey.Biome:
                        c = Chain(x.A.CompareTo(y.A), Chain(x.B.CompareTo(y.B), string.CompareOrdinal(x.Text, y.Text)));
                        break;
                    default:
                        c = Chain(x.A.CompareTo(y.A), x.B.CompareTo(y.B));
                        break;
                }
                // Reverse flips the key and all its tie-breaks together.
                if (spec.Reverse) c = -c;
            }

            // Item ids always sort ascending, so two Sort presses leave equal keys in the same
            // order.
            return c != 0 ? c : x.Row.ItemId.CompareTo(y.Row.ItemId);
        }

        // ---------- the filter lists --------------------------------------------

        /// <summary>
        /// What the corpus actually carries, for the menu's filter lists: which stats
        /// have values, whether rarities, set pieces and effects occur, the types in
        /// group order and the biomes in biome order, with "" last for biomeless rows
        /// when any row has a biome.
        /// </summary>
        public static Availability Available(IEnumerable<Row> rows, IReadOnlyList<string> biomeOrder = null)
        {
            if (biomeOrder == null) biomeOrder = DefaultBiomeOrder;
            Availability result = new Availability();
            HashSet<string> types = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> biomes = new HashSet<string>(StringComparer.Ordinal);
            bool biomeless = false;
            foreach (Row r in rows)
            {
                // A stat is offered when any row has a non-NaN value for it.
                for (int i = 0; i < Row.StatCount; i++)
                {
                    if (!float.IsNaN(r.Stats[i])) result.Stats[i] = true;
                }
                // A negative rarity counts as absent.
                if (r.Rarity >= 0) result.Rarity = true;
                if ((r.Flags & RowFlags.SetPiece) != 0) result.Sets = true;
                if (r.Effects.Length != 0) result.Effects = true;
                // The sets remove duplicates. Null and empty types and biomes never enter the
                // lists.
                if (!string.IsNullOrEmpty(r.Type)) types.Add(r.Type);
                if (!string.IsNullOrEmpty(r.Biome)) biomes.Add(r.Biome);
                else biomeless = true;
            }
            result.Types.AddRange(types);
            // Types follow their group's enum order, then ordinal label order.
            result.Types.Sort((x, y) => Chain(GroupOf(x).CompareTo(GroupOf(y)), string.CompareOrdinal(x, y)));
            result.Biomes.AddRange(biomes);
            // Unknown biomes share rank order.Count, so they fall back to ordinal order among
            // themselves.
            result.Biomes.Sort((x, y) => Chain(BiomeRank(x, biomeOrder).CompareTo(BiomeRank(y, biomeOrder)), string.CompareOrdinal(x, y)));
            // "" is added only when the corpus has both biomeless rows and rows with a biome. With
            // no biomes at all, the list stays empty.
            if (biomeless && biomes.Count > 0) result.Biomes.Add("");
            return result;
        }

        /// <summary>Every effect identifier with the number of rows carrying it (a row
        /// counts once per identifier), most frequent first, then by identifier.</summary>
        public static List<KeyValuePair<string, int>> EffectCounts(IEnumerable<Row> rows)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Row r in rows)
            {
                // The set is cleared for each row, so an effect repeated on one row counts once.
                seen.Clear();
                foreach (Effect e in r.Effects)
                {
                    // Null and empty identifiers are never counted.
                    if (!string.IsNullOrEmpty(e.Type) && seen.Add(e.Type))
                    {
                        counts[e.Type] = counts.TryGetValue(e.Type, out int n) ? n + 1 : 1;
                    }
                }
            }
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(counts);
            // The highest count comes first; equal counts fall back to ordinal identifier order.
            list.Sort((x, y) => Chain(y.Value.CompareTo(x.Value), string.CompareOrdinal(x.Key, y.Key)));
            return list;
        }

        /// <summary>Resource token for a stat name: "$hoard_stat_damagetotal". Pure.</summary>
        public static string StatToken(Stat s) => "$hoard_stat_" + s.ToString().ToLowerInvariant();

        /// <summary>Resource token for a type group: "$hoard_group_weapons" etc.</summary>
        public static string GroupToken(TypeGroup g) => "$hoard_group_" + g.ToString().ToLowerInvariant();

        /// <summary>The text token for the "nothing carries any effect" cell.</summary>
        public const string UnclassifiedToken = "$hoard_unclassified";

        /// <summary>The details row's fallback name token when a catalog item resolves
        /// to nothing.</summary>
        public const string UnknownItemToken = "$hoard_unknown_item";

        /// <summary>The fixed stat-filter row count.</summary>
        public const int MaxStatRows = 3;
    }
}
