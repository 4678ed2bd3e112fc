using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// The decisions behind the remote panel, with nothing Unity in them, so they can
    /// be tested without a GUI.
    /// </summary>
    public static class UiLogic
    {
        /// <summary>
        /// A scale at or above this is good enough for the first candidate position.
        /// </summary>
        public const float CrampedScale = 0.55f;

        /// <summary>
        /// The floor under every scale the layout produces.
        /// </summary>
        public const float MinScale = 0.3f;

        /// <summary>
        /// Leading token of the prefs file.
        /// </summary>
        private const string PrefsMagic = "hui1";

        /// <summary>
        /// RefuseNoBytes is returned when the prefab or the codec is not ready.
        /// </summary>
        public const string RefuseNoBytes = "$hoard_ui_nobytes";
        public const string DepositHeld = "$hoard_ui_depositheld";
        public const string NotSent = "$hoard_ui_notsent";

        /// <summary>
        /// Past this many characters a name gets "...".
        /// </summary>
        public const int MaxShownName = 24;

        /// <summary>
        /// Which sort a click on <paramref name="col"/> asks for.
        /// </summary>
        public static SortKey SortOf(UiColumn col) => ColumnSorts[(int)(byte)col];

        /// <summary>The column <paramref name="k"/> marks, null when no header does.</summary>
        public static UiColumn? ColumnOf(SortKey k)
        {
            // Sorts such as Newest or Gain appear in no column and give null.
            for (var i = 0; i < ColumnSorts.Length; i++)
            {
                if (ColumnSorts[i] == k)
                {
                    return (UiColumn)i;
                }
            }

            return null;
        }

        /// <summary>Header rule: a headed sort reverses in place, anything else takes that column.</summary>
        public static void HeaderClick(QuerySpec spec, UiColumn col)
        {
            // SortOf indexes ColumnSorts directly, so col must be one of the five columns.
            var want = SortOf(col);
            if (spec.Sort == want)
            {
                // A second click on the same header toggles direction. Switching columns always
                // starts unreversed.
                spec.Reverse = !spec.Reverse;
            }
            else
            {
                spec.Sort = want;
                spec.Reverse = false;
            }
        }

        /// <summary>
        /// Card-mode cycle: each column sort, then the same sort reversed, then the next
        /// column. Sorts that belong to no column enter at the first column.
        /// </summary>
        public static void CycleSort(QuerySpec spec)
        {
            // Order: Name, Name reversed, Type, Type reversed, and so on up to Quality reversed,
            // then back to Name.
            var col = ColumnOf(spec.Sort);
            if (col == null)
            {
                // A sort with no column restarts at Name, unreversed.
                spec.Sort = ColumnSorts[0];
                spec.Reverse = false;
                return;
            }

            if (!spec.Reverse)
            {
                spec.Reverse = true;
                return;
            }

            // The modulo wraps Quality back to Name.
            spec.Sort = ColumnSorts[(((int)col.Value + 1) % ColumnSorts.Length)];
            spec.Reverse = false;
        }

        /// <summary>
        /// Whether the list reads ascending for <paramref name="k"/> with
        /// <paramref name="reverse"/> applied.
        /// </summary>
        public static bool Ascending(SortKey k, bool reverse)
            => (k == SortKey.Name || k == SortKey.Enchantments || k == SortKey.Gain) != reverse;

        /// <summary>
        /// The window's position, Y up. The first candidate sits at the chest's left
        /// edge (or the player's, without a chest) below the player; it wins when it fits
        /// at <see cref="CrampedScale"/> or at the wanted scale. Otherwise the candidate
        /// beside the player wins only when it fits larger.
        /// </summary>
        public static UiPlacement PlaceWindow(float w, float h, float want, UiBox screen,
            UiBox player, UiBox chest, IReadOnlyList<UiBox> obstacles,
            float margin = 10f, float gap = 8f)
        {
            // The chest's left edge, pulled in to stay at least margin inside the screen.
            var left = Math.Max(screen.XMin + margin, chest.Valid ? chest.XMin : player.XMin);
            // With a chest, top is the lower of the chest's top and gap below the player's bottom
            // edge. The window therefore never rises above that line.
            var top = Math.Min(screen.YMax - margin,
                Math.Min(chest.Valid ? chest.YMax : player.YMin - gap, player.YMin - gap));
            var sLeft = Fit(w, h, want, left, top, screen, obstacles, margin);
            // When want itself is below CrampedScale, reaching want is enough.
            if (sLeft >= CrampedScale || sLeft >= want)
            {
                // MinScale is applied after Fit, so the returned scale can exceed what Fit found
                // room for.
                return new UiPlacement(left, top, Math.Max(MinScale, sLeft), false);
            }

            // Too cramped: try beside the player and keep whichever fits larger.
            var bLeft = Math.Max(screen.XMin + margin, player.XMax + 2f * gap);
            var bTop = Math.Min(screen.YMax - margin, player.YMax);
            var sBeside = Fit(w, h, want, bLeft, bTop, screen, obstacles, margin);
            // A tie keeps the first candidate.
            if (sBeside <= sLeft)
            {
                return new UiPlacement(left, top, Math.Max(MinScale, sLeft), false);
            }

            return new UiPlacement(bLeft, bTop, Math.Max(MinScale, sBeside), true);
        }

        /// <summary>
        /// The largest scale, at most <paramref name="want"/>, at which a
        /// <paramref name="w"/> x <paramref name="h"/> window with its top-left at
        /// (<paramref name="left"/>, <paramref name="top"/>) stays on
        /// <paramref name="screen"/> (inset by <paramref name="margin"/>) and left of
        /// every obstacle that reaches into its band. Never below 0.
        /// </summary>
        public static float Fit(float w, float h, float want, float left, float top, UiBox screen,
            IReadOnlyList<UiBox> obstacles, float margin)
        {
            var xMax = screen.XMax - margin;
            // Y is up, so the window's band runs from top down to the screen's bottom margin.
            var yMin = screen.YMin + margin;
            foreach (var o in obstacles)
            {
                // Ignored: invalid boxes, boxes whose left edge is at or left of the window's left
                // edge (1 unit of slack), boxes wholly above top, and boxes wholly inside the
                // bottom margin.
                if (!o.Valid || o.XMin <= left + 1f || o.YMin >= top || o.YMax <= yMin)
                {
                    continue;
                }

                // Obstacles only narrow the width; they never push the window down.
                xMax = Math.Min(xMax, o.XMin - margin);
            }

            // Example: screen (0,0)-(1920,1080), margin 10, left 100, top 800, a 600 x 400 window,
            // want 1. Width allows 1810/600 = 3.02 and height 790/400 = 1.98, so the result is 1.
            // An obstacle from x 500 in the band gives (490-100)/600 = 0.65.
            var s = Math.Min(want, Math.Min((xMax - left) / w, (top - yMin) / h));
            // The scale goes negative when left or top lies outside the usable area, so it is
            // clamped to 0.
            return Math.Max(0f, s);
        }

        /// <summary>The prefs as a magic line followed by key=value lines.</summary>
        public static string EncodePrefs(UiPrefs p)
        {
            var sb = new StringBuilder();
            sb.Append(PrefsMagic).Append('\n');
            // The enum member's name is written, so renaming a SortKey member makes old files fall
            // back to the default sort.
            sb.Append("sort=").Append(p.Sort.ToString()).Append('\n');
            sb.Append("reverse=").Append(p.Reverse ? '1' : '0').Append('\n');
            sb.Append("drawer=").Append(p.DrawerOpen ? '1' : '0').Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Keys this build does not know are dropped; a missing or foreign magic line
        /// gives the defaults.
        /// </summary>
        public static UiPrefs DecodePrefs(string text)
        {
            var p = new UiPrefs();
            if (string.IsNullOrEmpty(text))
            {
                return p;
            }

            // "\r" is removed so files with CRLF endings read the same.
            var lines = text.Replace("\r", "").Split('\n');
            // Split always gives at least one element, so the magic check is what rejects foreign
            // text.
            if (lines.Length == 0 || lines[0].Trim() != PrefsMagic)
            {
                return p;
            }

            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                var eq = line.IndexOf('=');
                // Lines with no '=' or an empty key are skipped. A repeated key overrides the
                // earlier one.
                if (eq <= 0)
                {
                    continue;
                }

                var key = line.Substring(0, eq).Trim();
                var val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "sort":
                        // The match is case-sensitive. Enum.TryParse also accepts digits such as
                        // "42", which IsDefined rejects when no member has that value.
                        if (Enum.TryParse(val, false, out SortKey s)
                            && Enum.IsDefined(typeof(SortKey), s))
                        {
                            p.Sort = s;
                        }

                        break;
                    case "reverse":
                        // Any value but "1", including "true", reads as false.
                        p.Reverse = val == "1";
                        break;
                    case "drawer":
                        p.DrawerOpen = val == "1";
                        break;
                }
            }

            return p;
        }

        /// <summary>
        /// The stats whose displayed values differ between the server row and the
        /// client row. NaN matches only NaN; an infinity matches only itself.
        /// </summary>
        public static List<StatDrift> Drift(Row server, Row client, float epsilon = 0.001f)
        {
            var diffs = new List<StatDrift>();
            // A null row or stats array gives no drift rather than an error.
            if (server?.Stats == null || client?.Stats == null)
            {
                return diffs;
            }

            // Only the common prefix of the two arrays is compared, and index i is taken as the
            // Stat value.
            var n = Math.Min(server.Stats.Length, client.Stats.Length);
            for (var i = 0; i < n; i++)
            {
                var s = (Stat)(byte)i;
                // Both sides go through Query.Displayed first, so a difference that vanishes in
                // display does not count.
                var a = Query.Displayed(s, server.Stats[i]);
                var b = Query.Displayed(s, client.Stats[i]);
                if (!SameDisplayed(a, b, epsilon))
                {
                    diffs.Add(new StatDrift(s, server.Stats[i], client.Stats[i]));
                }
            }

            return diffs;
        }

        private static bool SameDisplayed(float a, float b, float epsilon)
        {
            var an = float.IsNaN(a);
            var bn = float.IsNaN(b);
            if (an || bn)
            {
                return an && bn;
            }

            // Infinities use Equals because +inf - +inf is NaN. NaN fails the <= test, so equal
            // infinities would otherwise count as drift. A finite value never matches an infinity.
            return (float.IsInfinity(a) || float.IsInfinity(b))
                ? a.Equals(b)
                : Math.Abs(a - b) <= epsilon;
        }

        /// <summary>
        /// A copy of the server row with every stat the client row has (not NaN)
        /// taken from the client.
        /// </summary>
        public static Row WithClientStats(Row server, Row client)
        {
            var r = server.Clone();
            // Stats past the shorter array keep the server value.
            var n = Math.Min(r.Stats.Length, client.Stats.Length);
            for (var i = 0; i < n; i++)
            {
                // NaN in the client row means no value, so it never overwrites.
                if (!float.IsNaN(client.Stats[i]))
                {
                    r.Stats[i] = client.Stats[i];
                }
            }

            return r;
        }

        /// <summary>
        /// Which equipped item the tooltip should compare against for
        /// <paramref name="itemType"/> in <paramref name="slot"/>: the item's own type
        /// wins when equipped, else the first equipped item in the slot (-1 = nothing
        /// comparable).
        /// </summary>
        public static int PickCompare(EquipSlot slot, int itemType,
            IReadOnlyList<EquipSlot> equippedSlots, IReadOnlyList<int> equippedTypes)
        {
            if (slot == EquipSlot.None)
            {
                return -1;
            }

            var first = -1;
            // The two lists are parallel; extra entries in the longer one are ignored.
            var n = Math.Min(equippedSlots.Count, equippedTypes.Count);
            for (var i = 0; i < n; i++)
            {
                if (equippedSlots[i] != slot)
                {
                    continue;
                }

                // An exact type match wins even after an earlier slot match. The result is an
                // index into the lists, not a type.
                if (equippedTypes[i] == itemType)
                {
                    return i;
                }

                if (first < 0)
                {
                    first = i;
                }
            }

            return first;
        }

        /// <summary>
        /// Which inventory items "Deposit all" leaves in place: the hotbar row
        /// (grid y == 0), equipped items, equipment-slot items and favourites.
        /// </summary>
        public static bool DepositAllSkips(int gridY, bool equipped, bool equipmentSlot, bool favourite)
            => gridY == 0 || equipped || equipmentSlot || favourite;

        /// <summary>
        /// Storable room after taking <paramref name="depositing"/> in-flight puts into
        /// account; never below 0.
        /// </summary>
        public static int FreeCapacity(int capacity, int used, int depositing)
            => Math.Max(0, capacity - used - Math.Max(0, depositing));

        /// <summary>
        /// One numeric input field's text as a number: "," and "." both read as the
        /// decimal point, a trailing "%" tolerated, surrounding whitespace ignored, and
        /// only finite values accepted.
        /// </summary>
        public static bool TryParseNumber(string text, out float value)
        {
            value = 0f;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // U+2212 minus becomes '-' and every comma becomes a decimal point. So "1,5" is 1.5,
            // "1,000" is 1.0, and "1.000,5" fails.
            var t = text.Trim().Replace('−', '-').Replace(',', '.');
            // The percent sign is only dropped: "25%" gives 25, not 0.25.
            if (t.EndsWith("%", StringComparison.Ordinal))
            {
                t = t.Substring(0, t.Length - 1).TrimEnd();
            }

            if (!float.TryParse(t, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var v))
            {
                return false;
            }

            // Under the invariant culture "NaN" and "Infinity" parse, so they are refused here.
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                return false;
            }

            value = v;
            return true;
        }

        /// <summary>
        /// The number a stat input cell shows/accepts for a stat value: Movement's
        /// input is in percent, so the row value is the input / 100; every other stat
        /// is its own number.
        /// </summary>
        public static float InputToRow(Stat s, float input)
            => s == Stat.Movement ? input / 100f : input;

        /// <summary>
        /// This is the inverse of InputToRow: a Movement row value of 0.25 shows as 25.
        /// </summary>
        public static float RowToInput(Stat s, float v)
            => s == Stat.Movement ? v * 100f : v;

        /// <summary>
        /// How the panel shows one stat value ("" for NaN or an infinity).
        /// </summary>
        public static string FormatStat(Stat s, float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                return "";
            }

            // The shown text is the value the filter tests (Query.Displayed), rounded
            // at each category's precision.
            var d = Query.Displayed(s, v);
            var inv = CultureInfo.InvariantCulture;
            switch (s)
            {
                case Stat.Movement:
                    // 0.25 gives "+25%", -0.1 gives "-10%", and zero gives "0%" with no sign.
                    return (d * 100f).ToString("+0;-0;0", inv) + "%";
                case Stat.Weight:
                    // Always one decimal: 3 gives "3.0".
                    return d.ToString("0.0", inv);
                case Stat.Armor:
                case Stat.BlockPower:
                case Stat.BlockForce:
                case Stat.Parry:
                    // A trailing zero is dropped: 12 gives "12", 12.34 gives "12.3".
                    return d.ToString("0.#", inv);
                default:
                    return d.ToString("0", inv);
            }
        }

        /// <summary>
        /// The Durability column's text: condition left as a whole percent, "" when the
        /// ratio is not a finite number.
        /// </summary>
        public static string DurabilityPercent(Row r)
        {
            var ratio = Query.DurabilityRatio(r);
            if (float.IsNaN(ratio) || float.IsInfinity(ratio))
            {
                return "";
            }

            // The clamp makes a ratio above 1 show "100%" and one below 0 show "0%".
            ratio = Math.Max(0f, Math.Min(1f, ratio));
            // Halves round away from zero: 0.125 gives 12.5, shown as "13%".
            return ((int)Math.Round((double)(ratio * 100f), MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// A short comma list of names: deduplicated (ordinal), empty names skipped, the
        /// first <paramref name="max"/> in first-seen order, the rest behind a "+N".
        /// </summary>
        public static string ShortList(IReadOnlyList<string> names, int max = 4)
        {
            if (names == null || names.Count == 0)
            {
                return "";
            }

            // seen keeps first-seen order; the HashSet only answers whether a name came already.
            var seen = new List<string>();
            var dedup = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in names)
            {
                if (!string.IsNullOrEmpty(n) && dedup.Add(n))
                {
                    seen.Add(n);
                }
            }

            if (seen.Count <= max)
            {
                return string.Join(", ", seen.ToArray());
            }

            // Example: a, b, a, "", c, d, e, f with max 4 gives "a, b, c, d +2".
            return string.Join(", ", seen.GetRange(0, max).ToArray())
                + " +" + (seen.Count - max).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The drawer's badge: how many drawer filters are live right now. Quality
        /// counts only above 1, set-only counts once, each enchantment counts, and stat
        /// rows are capped at 3.
        /// </summary>
        public static int DrawerFilterCount(QuerySpec spec)
        {
            var n = 0;
            // A quality floor of 0 or 1 is not counted.
            if (spec.MinQuality > 1)
            {
                n++;
            }

            if (spec.SetOnly)
            {
                n++;
            }

            n += spec.Enchants.Count;
            // The cap affects only the badge; five stat rows still all filter. Example: quality 2,
            // set-only, two enchantments and five stat rows give 1 + 1 + 2 + 3 = 7.
            n += Math.Min(spec.StatRows.Count, 3);
            return n;
        }

        /// <summary>
        /// True when anything would narrow the listing.
        /// </summary>
        public static bool AnyFilter(QuerySpec spec)
            => !string.IsNullOrWhiteSpace(spec.Text)
                || spec.Rarities.Count > 0
                || spec.Group != null
                || spec.Type != null
                || spec.Biome != null
                || DrawerFilterCount(spec) > 0;

        /// <summary>
        /// The panel's "Clear filters": text, rarity/group/type/biome chips, the drawer's
        /// quality floor, set-only, enchantment filters and stat rows back to defaults.
        /// Sort stays put.
        /// </summary>
        public static void ClearFilters(QuerySpec spec)
        {
            spec.Text = "";
            spec.Rarities.Clear();
            spec.Group = null;
            spec.Type = null;
            spec.Biome = null;
            // This resets to 0; both 0 and 1 count as no floor in DrawerFilterCount.
            spec.MinQuality = 0;
            spec.SetOnly = false;
            spec.Enchants.Clear();
            // EnchantMode is reset too, although no count reads it.
            spec.EnchantMode = EnchantMode.All;
            spec.StatRows.Clear();
        }

        /// <summary>
        /// The deposit button's guard: the refusal token, or null when a deposit may go.
        /// Capacity is checked only when it is known (above 0).
        /// <paramref name="putsAllowed"/> false returns <paramref name="putNoSaveToken"/>.
        /// </summary>
        public static string DepositRefusal(bool ready, bool putsAllowed, string putNoSaveToken,
            bool hasPrefab, bool codecReady, Verdict admission, int capacity, int used,
            int depositing)
        {
            // Checks run in order and the first failure's token wins, so a store that is both not
            // ready and full reports not ready.
            if (!ready)
            {
                return "$hoard_notready";
            }

            if (!putsAllowed)
            {
                return putNoSaveToken;
            }

            // Admission runs before the capacity check.
            if (!admission.Accept)
            {
                return admission.Reason;
            }

            if (!hasPrefab || !codecReady)
            {
                return RefuseNoBytes;
            }

            // A capacity of 0 or below means unknown and skips the check. Example: capacity 80,
            // used 78 and depositing 2 leave 0 free, so the deposit is refused as full.
            if (capacity > 0 && FreeCapacity(capacity, used, depositing) <= 0)
            {
                return "$hoard_refuse_full";
            }

            return null;
        }

        /// <summary>
        /// What one deposit button press does after its start result: the equip flag
        /// the press keeps, and the bar line the caller writes (null for none).
        /// <paramref name="wasEquipped"/> is the selection's flag at press time; only a
        /// press that was not sent keeps it.
        /// </summary>
        public static (bool Equipped, string BarText) AfterDeposit(PutStart result, bool wasEquipped)
        {
            switch (result)
            {
                case PutStart.Sent:
                    // Sent and Held both clear the equip flag; only the bar text differs.
                    return (false, null);
                case PutStart.Held:
                    return (false, DepositHeld);
                default:
                    // Every other start result keeps the flag and reports NotSent.
                    return (wasEquipped, NotSent);
            }
        }

        /// <summary>
        /// The selection the list re-finds after its items are replaced: the index of
        /// the same item when it still exists, else the old index clamped into the new
        /// range, and -1 when nothing was selected or nothing is left.
        /// </summary>
        public static int Reselect(int oldIndex, int indexOfSelectedItem, int count)
        {
            if (oldIndex < 0 || count <= 0)
            {
                return -1;
            }

            // Example: old index 7, item gone, 5 items left gives 4.
            return indexOfSelectedItem >= 0 ? indexOfSelectedItem : ClampIndex(oldIndex, count);
        }

        /// <summary>Clamped into [0, count-1], -1 when count <= 0.</summary>
        public static int ClampIndex(int index, int count)
            => count <= 0 ? -1 : Math.Max(0, Math.Min(count - 1, index));

        /// <summary>
        /// Where a scrolling view's first visible row must sit to keep
        /// <paramref name="index"/> visible, moving only as far as visibility requires;
        /// the result is clamped into [0, count-visible].
        /// </summary>
        public static int ScrollToShow(int index, int first, int visible, int count)
        {
            if (count <= 0 || visible <= 0)
            {
                return 0;
            }

            // The furthest first row that still fills the view, or 0 when all rows fit.
            var last = Math.Max(0, count - visible);
            if (index < first)
            {
                first = index;
            }
            else if (index >= first + visible)
            {
                // Scrolls just far enough that index becomes the last visible row. Example: index
                // 12, first 0, visible 10, count 20 gives 3. Index 25 gives 16, which is clamped
                // to 10.
                first = index - visible + 1;
            }

            return Math.Max(0, Math.Min(last, first));
        }

        /// <summary>
        /// The biome localization token for a boss key, null for an unknown key.
        /// </summary>
        public static string BiomeToken(string key)
        {
            // The keys are those of TierTable.Defaults plus defeated_frozenking_p3.
            switch (key)
            {
                case "defeated_eikthyr": return "$biome_meadows";
                case "defeated_gdking": return "$biome_blackforest";
                case "defeated_bonemass": return "$biome_swamp";
                case "defeated_dragon": return "$biome_mountain";
                case "defeated_goblinking": return "$biome_plains";
                case "defeated_queen": return "$biome_mistlands";
                case "defeated_fader": return "$biome_ashlands";
                case "defeated_frozenking_p3": return "$biome_deepnorth";
            }

            return null;
        }

        /// <summary>
        /// The last-resort shape of a key: "defeated_" stripped and underscores turned
        /// into spaces ("" for no key).
        /// </summary>
        public static string KeyFallback(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            var t = key;
            // The prefix test is ordinal: "defeated_frozenking_p3" gives "frozenking p3".
            if (t.StartsWith("defeated_", StringComparison.Ordinal))
            {
                t = t.Substring("defeated_".Length);
            }

            return t.Replace('_', ' ');
        }

        /// <summary>
        /// The item type's localization token, lower-cased; a null type gives the bare
        /// prefix.
        /// </summary>
        public static string TypeToken(string type)
            => "$hoard_type_" + (type ?? "").ToLowerInvariant();

        /// <summary>
        /// Positional fill for the panel's strings: "$1", "$2", ... placeholders
        /// in the order given.
        /// </summary>
        public static string Fill(string localized, params string[] words)
        {
            var s = localized ?? "";
            for (var i = 0; i < words.Length; i++)
            {
                // A null word removes its placeholder. Placeholders beyond the words given stay in
                // the text.
                s = s.Replace("$" + (i + 1).ToString(CultureInfo.InvariantCulture), words[i]);
            }

            return s;
        }

        /// <summary>
        /// <paramref name="name"/> as the panel shows it: at most <see cref="MaxShownName"/>
        /// characters, cut and marked with "..." when longer; "?" for no name.
        /// </summary>
        public static string ShownName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "?";
            }

            var s = name;
            // A name of exactly 24 chars is shown whole.
            if (s.Length <= MaxShownName)
            {
                return s;
            }

            // Never splits a surrogate pair (one emoji is two chars).
            var cut = MaxShownName - 3;
            // Example: a 30-char name keeps its first 21 chars plus "...". When char 21 is a high
            // surrogate, the pair is dropped whole and the result is 23 chars.
            if (char.IsHighSurrogate(s[cut - 1]))
            {
                cut--;
            }

            return s.Substring(0, cut) + "...";
        }

        /// <summary>
        /// The panel title for the view it is showing; no view yet means the vault title.
        /// </summary>
        public static string Title(bool hasView, ViewKind kind, string owner, int tier,
            Func<string, string> L)
        {
            if (!hasView)
            {
                return L("$hoard_vault");
            }

            string who;
            switch (kind)
            {
                case ViewKind.Ward:
                    // The owner's name is shortened before it fills $1.
                    who = Fill(L("$hoard_ui_title_ward"), ShownName(owner));
                    break;
                case ViewKind.Personal:
                    who = L("$hoard_ui_title_personal");
                    break;
                default:
                    who = L("$hoard_ui_title_shared");
                    break;
            }

            return who + "  ·  " + Fill(L("$hoard_ui_tier"), tier.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The warning line above a ward panel's grid when the ward is off; empty
        /// otherwise.
        /// </summary>
        public static string WardOffWarning(ViewKind kind, bool wardOff, OffWardAccess access,
            string owner, Func<string, string> L)
        {
            if (kind != ViewKind.Ward || !wardOff)
            {
                return "";
            }

            // Any access other than OwnerOnly shows the members text.
            return access == OffWardAccess.OwnerOnly
                ? Fill(L("$hoard_ui_wardoff_owner"), ShownName(owner))
                : L("$hoard_ui_wardoff_members");
        }

        /// <summary>
        /// The panel footer line under a ward's grid, shown only when unwarded hoards open
        /// the shared store; empty otherwise.
        /// </summary>
        public static string WardFooter(ViewKind kind, UnwardedHoards unwarded,
            Func<string, string> L)
        {
            return kind == ViewKind.Ward && unwarded == UnwardedHoards.Vanilla
                ? L("$hoard_ui_footer_shared")
                : "";
        }

        /// <summary>
        /// Whether the History tab is shown at all: only once there is history.
        /// </summary>
        public static bool HistoryTabShown(int historyLength) => historyLength > 0;

        /// <summary>
        /// The tab a window actually shows: the player's choice, except History falls
        /// back to Items while there is no history.
        /// </summary>
        public static WindowTab TabFor(WindowTab want, int historyLength)
            => want == WindowTab.History && !HistoryTabShown(historyLength)
                ? WindowTab.Items
                : want;

        /// <summary>
        /// What the tab changer shortcut does: toggle between the two tabs, through
        /// <see cref="TabFor"/>.
        /// </summary>
        public static WindowTab NextTab(WindowTab tab, int historyLength)
            => TabFor(tab == WindowTab.Items ? WindowTab.History : WindowTab.Items,
                historyLength);

        /// <summary>The sorts of the five header columns (Name, Type, Stat, Enchantments, Quality), in column order.</summary>
        public static readonly SortKey[] ColumnSorts =
        {
            SortKey.Name, SortKey.Type, SortKey.MainStat, SortKey.Enchantments, SortKey.Quality,
        };

        /// <summary>
        /// The relative time a history line shows: now, minutes, hours or days.
        /// </summary>
        public static string Ago(long thenMs, long nowMs, Func<string, string> L)
        {
            if (thenMs <= 0)
            {
                // A time of 0 or below means none was recorded.
                return "-";
            }

            // A time in the future gives a negative d and reads as now.
            var d = nowMs - thenMs;
            var inv = CultureInfo.InvariantCulture;
            if (d < 60000)
            {
                return L("$hoard_time_now");
            }

            if (d < 3600000)
            {
                // Integer division floors: 119,999 ms is 1 minute, and 90 minutes is 1 hour.
                return Fill(L("$hoard_time_min"), (d / 60000).ToString(inv));
            }

            if (d < 86400000)
            {
                return Fill(L("$hoard_time_hours"), (d / 3600000).ToString(inv));
            }

            return Fill(L("$hoard_time_days"), (d / 86400000).ToString(inv));
        }

        /// <summary>
        /// One History row, folded into text. An unknown kind shows as "?" and its
        /// number. <paramref name="baseName"/> resolves the recorded prefab; a row whose
        /// prefab cannot resolve shows the unknown-item text and no rarity (-1).
        /// </summary>
        public static HistoryLine History(HistoryEntry e, long nowMs, Func<string, string> L,
            Func<int, string> baseName)
        {
            // The player's name comes first, then the numeric id, then "?" when both are missing.
            var who = !string.IsNullOrEmpty(e.PlayerName)
                ? ShownName(e.PlayerName)
                : e.PlayerId != 0
                    ? "player " + e.PlayerId.ToString(CultureInfo.InvariantCulture)
                    : "?";
            string verb;
            switch (e.Kind)
            {
                case HistoryKind.Deposit:
                    verb = L("$hoard_history_deposit");
                    break;
                case HistoryKind.Take:
                    verb = L("$hoard_history_take");
                    break;
                case HistoryKind.Restore:
                    verb = L("$hoard_history_restore");
                    break;
                case HistoryKind.Upgrade:
                    verb = Fill(L("$hoard_history_upgrade"),
                        e.Tier.ToString(CultureInfo.InvariantCulture));
                    break;
                case HistoryKind.Created:
                    verb = L("$hoard_history_created");
                    break;
                case HistoryKind.Claimed:
                    verb = L("$hoard_history_claimed");
                    break;
                case HistoryKind.Reattached:
                    verb = L("$hoard_history_reattached");
                    break;
                default:
                    verb = "?" + ((int)e.Kind).ToString(CultureInfo.InvariantCulture);
                    break;
            }

            var ago = Ago(e.Time, nowMs, L);
            if (!NamesItem(e.Kind))
            {
                // Non-item kinds carry no item text and no pip.
                return new HistoryLine(ago, who, verb, "", -1, false, false);
            }

            // A hash of 0 counts as unknown without calling baseName. baseName returning null also
            // marks the item unknown.
            var name = e.PrefabHash != 0 ? baseName(e.PrefabHash) : null;
            var unknown = name == null;
            // A recorded DisplayName is passed through L. Without one, the resolved base name is
            // shown as is.
            return new HistoryLine(ago, who, verb,
                unknown ? L("$hoard_history_unknown")
                    : !string.IsNullOrEmpty(e.DisplayName) ? L(e.DisplayName) : name,
                unknown ? -1 : e.Rarity, true, unknown);
        }

        /// <summary>Whether the line names an item (the three item kinds).</summary>
        public static bool NamesItem(HistoryKind k)
            => k == HistoryKind.Deposit || k == HistoryKind.Take || k == HistoryKind.Restore;

        /// <summary>
        /// The panel's claim-bar state: shown for a ward view with a negative store id
        /// and something to claim - Busy while a claim is in flight, Ready otherwise;
        /// Hidden in every other case.
        /// </summary>
        public static ClaimBarState ClaimBar(bool hasView, ViewKind kind, long storeId,
            int claimable, bool claiming)
            => hasView && kind == ViewKind.Ward && storeId < 0 && claimable > 0
                ? (claiming ? ClaimBarState.Busy : ClaimBarState.Ready)
                : ClaimBarState.Hidden;

        /// <summary>
        /// One claimable line for the picker popup: the store's items, tier, last
        /// activity and state (off or orphaned).
        /// </summary>
        public static string ClaimLine(ClaimableStore c, long nowMs, Func<string, string> L)
        {
            var inv = CultureInfo.InvariantCulture;
            // Any state other than Off shows as orphaned.
            var state = L(c.State == WardState.Off ? "$hoard_claim_off" : "$hoard_claim_orphan");
            // Placeholders: $1 items, $2 tier, $3 time since last activity, $4 state.
            return Fill(L("$hoard_claim_line"), c.Items.ToString(inv), c.Tier.ToString(inv),
                Ago(c.LastActivity, nowMs, L), state);
        }

        /// <summary>
        /// The popup's order: newest activity first, then store id; null entries are
        /// dropped.
        /// </summary>
        public static List<ClaimableStore> ClaimOrder(IReadOnlyList<ClaimableStore> stores)
        {
            var list = new List<ClaimableStore>();
            if (stores != null)
            {
                foreach (var c in stores)
                {
                    if (c != null)
                    {
                        list.Add(c);
                    }
                }
            }

            // List.Sort is unstable, so the store-id tie-break gives equal-time stores with
            // distinct ids one fixed order across refreshes.
            list.Sort((a, b) => a.LastActivity != b.LastActivity
                ? b.LastActivity.CompareTo(a.LastActivity)
                : a.StoreId.CompareTo(b.StoreId));
            return list;
        }

        /// <summary>
        /// Gamepad Up/Down across the claim lines and the item list as one list, claim
        /// lines first. With no selection a single step lands on the first entry.
        /// Returns (claim line, item) with exactly one non-negative, or (-1,-1) when
        /// both lists are empty.
        /// </summary>
        public static (int Claim, int Item) PadMove(int claimSel, int itemSel,
            int claimCount, int itemCount, int delta)
        {
            // Negative counts are treated as empty lists.
            claimCount = Math.Max(0, claimCount);
            var total = claimCount + Math.Max(0, itemCount);
            if (total == 0)
            {
                return (-1, -1);
            }

            // An item selection is offset by the claim count in the combined list.
            var cur = claimSel >= 0 && claimSel < claimCount
                ? claimSel
                : itemSel >= 0 ? claimCount + itemSel : -1;
            // A claim selection outside the claim range counts as none, and the item selection is
            // used instead. From no selection, a step of -1, 0 or 1 lands on entry 0: the first
            // claim line, or the first item when there are no claims. Larger steps are clamped
            // from -1. Moves stop at the ends and never wrap. Example: 2 claim lines, 5 items,
            // item 0 selected and delta -1 move combined index 2 to 1, the last claim line.
            var next = cur < 0 && Math.Abs(delta) <= 1 ? 0 : ClampIndex(cur + delta, total);
            return next >= claimCount
                ? (-1, next - claimCount)
                : (next, -1);
        }
    }

    /// <summary>
    /// One History row, folded into display text; <see cref="Rarity"/> is -1 when the
    /// line carries no pip.
    /// </summary>
    public readonly struct HistoryLine
    {
        public readonly string When;
        public readonly string Who;
        public readonly string What;
        public readonly string Item;
        /// <summary>
        /// -1 for non-item kinds and for unresolved prefabs.
        /// </summary>
        public readonly int Rarity;
        /// <summary>Whether this line names an item (the three item kinds).</summary>
        public readonly bool HasItem;
        /// <summary>Whether that item's prefab no longer resolves on this client.</summary>
        public readonly bool Unknown;

        public HistoryLine(string when, string who, string what, string item, int rarity,
            bool hasItem, bool unknown)
        {
            When = when;
            Who = who;
            What = what;
            Item = item;
            Rarity = rarity;
            HasItem = hasItem;
            Unknown = unknown;
        }
    }
}
