using System;
using System.Collections.Generic;
using System.Globalization;

namespace Hoard.Pure
{
    /// <summary>What `hoard ...` was asked, and the operator's view of stores, restores and reattachment.</summary>
    public static class AdminCmd
    {
        public const string Usage = "hoard stats | hoard journal <player name|player ID|item ID|request ID> [store:<store ID>] | hoard restore <item ID|request ID> [player ID] | hoard export | hoard verify | hoard stores [orphans|<player name|player ID>] | hoard reattach <store ID> [transfer [<player name|player ID>]] [force]";

        public const string StoresUsage = "hoard stores [orphans|<player name|player ID>]";
        public const string ReattachUsage = "hoard reattach <store ID> [transfer [<player name|player ID>]] [force]";

        /// <summary>Turn a command line into what was asked. Everything about an input that cannot be a command is in Error rather than thrown: a command line is text.</summary>
        public static AdminRequest Parse(string line)
        {
            // A null line counts as empty. "hoard" is only dropped when a space or the end follows
            // it, so "hoardstats" stays one unknown verb.
            string t = (line ?? "").Trim();
            // the leading command word is ignored when written on the line
            if (t.StartsWith("hoard", StringComparison.OrdinalIgnoreCase) && (t.Length == 5 || char.IsWhiteSpace(t[5])))
                t = t.Substring(5).Trim();
            // A bare "hoard" or a blank line asks for help.
            if (t.Length == 0) return new AdminRequest { Verb = AdminVerb.Help };

            // The verb ends at the first whitespace of any kind and is lower-cased, so verbs are
            // case-insensitive.
            int sp = IndexOfSpace(t);
            string verb = (sp < 0 ? t : t.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : t.Substring(sp + 1).Trim();

            var r = new AdminRequest();
            switch (verb)
            {
                // Help ignores anything written after it.
                case "help": case "?":  return new AdminRequest { Verb = AdminVerb.Help };
                case "stats":  r.Verb = AdminVerb.Stats; return NoArgs(r, rest, verb);
                case "export": r.Verb = AdminVerb.Export; return NoArgs(r, rest, verb);
                case "verify": r.Verb = AdminVerb.Verify; return NoArgs(r, rest, verb);
                case "journal":
                    r.Verb = AdminVerb.Journal;
                    // The argument is kept whole, with its inner spaces, so a player name with
                    // spaces still works.
                    r.Arg = rest;
                    if (rest.Length == 0) r.Error = "hoard journal needs a player name, player ID, item ID or request ID";
                    return r;
                case "restore":
                    r.Verb = AdminVerb.Restore;
                    string[] ra = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ra.Length == 0 || ra.Length > 2) { r.Error = "hoard restore needs an item ID or request ID, and optionally the player ID to give it to"; return r; }
                    r.Arg = ra[0];
                    if (ra.Length == 2)
                    {
                        // Player IDs may be negative; only zero is refused.
                        if (!long.TryParse(ra[1], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long to) || to == 0)
                        { r.Error = "'" + ra[1] + "' is not a player ID (a number, as 'hoard journal' prints them)"; return r; }
                        r.Player = to;
                    }
                    return r;
                case "stores":
                    r.Verb = AdminVerb.Stores;
                    r.StoresFilter = rest;     // empty, "orphans", an owner ID or an owner name
                    return r;
                case "reattach":
                    r.Verb = AdminVerb.Reattach;
                    ParseReattach(r, rest);
                    return r;
                default:
                    r.Error = "unknown command '" + verb + "'";
                    return r;
            }
        }

        /// <summary>`hoard reattach &lt;store id&gt; [transfer [&lt;player name|player id&gt;]] [force]`</summary>
        static void ParseReattach(AdminRequest r, string rest)
        {
            string[] words = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { r.Error = "hoard reattach needs a store ID (as 'hoard stores' lists them)"; return; }
            // NumberStyles.None accepts ASCII digits only: no sign, no spaces. A value past uint's
            // range fails to parse and is reported as not a store ID.
            if (!uint.TryParse(words[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint id)) { r.Error = "'" + words[0] + "' is not a store ID (a number, as 'hoard stores' lists them)"; return; }
            r.StoreId = id;
            int i = 1;
            // A leading 'force' is accepted before 'transfer', so "7 force transfer Ann" and "7
            // transfer Ann force" mean the same.
            if (i < words.Length && Is(words[i], "force")) { r.Force = true; i++; }
            if (i < words.Length && Is(words[i], "transfer"))
            {
                r.Transfer = true;
                i++;
                // a trailing "force" after the target is the flag, not part of the name:
                // a player named 'force' is written 'force force'
                int end = words.Length;
                if (end > i && Is(words[end - 1], "force")) { if (r.Force) { r.Error = "'force' is given twice"; return; } r.Force = true; end--; }
                // The words of the name are rejoined with single spaces. With no words left,
                // TransferTo stays null: a transfer with no named player.
                if (end > i) r.TransferTo = string.Join(" ", words, i, end - i);
                // Everything after 'transfer' is consumed, so the error below only fires without a
                // transfer, as in "7 force extra".
                i = words.Length;
            }
            if (i < words.Length) r.Error = "unexpected '" + words[i] + "' (after the store ID: 'transfer', a player after it, and 'force')";
        }

        static bool Is(string word, string keyword) { return string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase); }

        /// <summary>What the store is bound to, which decides how it may be reattached.</summary>
        public static ReattachSource SourceOf(StoreInfo s)
        {
            // Store 0 is always the shared store, whatever its binding says.
            if (s.Id == 0 || s.Binding.Kind == BindingKind.Shared) return ReattachSource.Shared;
            // Any binding other than Ward or Player counts as a placeholder.
            return s.Binding.Kind == BindingKind.Ward ? ReattachSource.Ward
                : s.Binding.Kind == BindingKind.Player ? ReattachSource.Personal : ReattachSource.Placeholder;
        }

        /// <summary>Null when the order may go to the server; otherwise the reason it may not.</summary>
        public static string ReattachPrecheck(AdminRequest r, StoreInfo s)
        {
            if (s == null) return "there is no store " + r.StoreId + " (see 'hoard stores')";
            switch (SourceOf(s))
            {
                case ReattachSource.Shared:
                    return "store " + s.Id + " is the shared store: it belongs to no ward or player and can't be reattached";
                case ReattachSource.Ward:
                    // A ward store may not be given to a named player; 'transfer' with no player
                    // and 'force' both pass.
                    return r.TransferTo == null ? null
                        : "store " + s.Id + " is a ward store: it can only go to a ward (use 'transfer' without a player, standing in the ward)";
                default:
                    string kind = SourceOf(s) == ReattachSource.Placeholder ? "a placeholder (it has no owner)" : "a personal store";
                    // 'force' on a non-ward store is refused first; only then is a missing
                    // 'transfer' reported.
                    return r.Force ? "'force' only applies to ward stores, and store " + s.Id + " is " + kind
                        + "\nusage: " + ReattachUsage
                        : !r.Transfer ? "store " + s.Id + " is " + kind + ", so its owner changes: add 'transfer' (and a player, or stand in the ward it should go to)"
                        : null;
            }
        }

        /// <summary>Checked when a ward store is moved to a ward. Null to
        /// proceed; the reason it may not otherwise.</summary>
        public static string ReattachToWard(AdminRequest r, StoreInfo s, WardState sourceState, long wardCreator)
        {
            // Non-ward stores pass here; their rules are checked in ReattachPrecheck and
            // ReattachToPlayer.
            if (SourceOf(s) != ReattachSource.Ward) return null;
            // a store whose ward is still live is only moved with 'force'
            if (sourceState == WardState.Live && !r.Force) return "store " + s.Id + "'s ward is still there and on; only a store whose ward is gone or off is moved (add 'force' to move it anyway)";
            // Without 'transfer' the store's owner must be the ward's creator; with it the store
            // goes to that creator.
            return wardCreator != s.Owner && !r.Transfer ? "the ward here belongs to player " + wardCreator + ", not to the store's owner (" + s.Owner + "): add 'transfer' to give the store to the ward's owner" : null;
        }

        /// <summary>Checked when a store is given to a player. Null to
        /// proceed; the reason it may not otherwise.</summary>
        public static string ReattachToPlayer(StoreInfo s, long target, string targetName, bool targetHasPersonal)
        {
            string who = Named(targetName, target);
            // This is tested before targetHasPersonal, so a player's own store reports "already
            // the personal store of" rather than "already has one".
            return s.Binding.Kind == BindingKind.Player && s.Binding.PlayerId == target ? "store " + s.Id + " is already the personal store of " + who
                : targetHasPersonal ? who + " already has a personal store (one per player; see 'hoard stores " + target + "')" : null;
        }

        /// <summary>"-> name (id)" for the progress line; "player id" stands in when no name is known.</summary>
        public static string TargetEcho(string name, long id)
        {
            return "-> " + (string.IsNullOrEmpty(name) ? "player " + id.ToString(CultureInfo.InvariantCulture) : name) + " (" + id.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Which player a reattach means: a player ID is taken as given, a
        /// name must match exactly one connected player.
        /// </summary>
        public static PlayerPick ResolvePlayer(string arg, IEnumerable<KeyValuePair<long, string>> online)
        {
            string text = (arg ?? "").Trim();
            // The players are copied into a list because it is read twice: once for an ID, once
            // for a name.
            var players = online != null ? new List<KeyValuePair<long, string>>(online) : new List<KeyValuePair<long, string>>();
            if (text.Length == 0) return new PlayerPick { Error = "no player given" };
            // Text that parses as a number is always taken as an ID, so a player whose name is all
            // digits can only be given by ID.
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long id))
            {
                if (id == 0) return new PlayerPick { Error = "0 is not a player ID" };
                // an ID never names two people, so a connected player with it
                // supplies the name
                foreach (var p in players) if (p.Key == id) return new PlayerPick { Id = id, Name = string.IsNullOrEmpty(p.Value) ? "player " + id : p.Value, Online = true };
                // An ID with no connected player is still accepted, with Online false and a
                // "player N" name.
                return new PlayerPick { Id = id, Name = "player " + id };
            }
            // a name two players share cannot be told apart on one lookup, so
            // it is refused here rather than handed to the server to guess
            var hits = players.FindAll(p => string.Equals(p.Value, text, StringComparison.OrdinalIgnoreCase));
            if (hits.Count == 1) return new PlayerPick { Id = hits[0].Key, Name = hits[0].Value, Online = true };
            if (hits.Count == 0) return new PlayerPick { Error = "no connected player is named '" + text + "' (a player who isn't connected can only be given by player ID; 'hoard stores' and 'hoard journal' show IDs)" };
            var shown = hits.ConvertAll(p => p.Value + " (" + p.Key.ToString(CultureInfo.InvariantCulture) + ")");
            return new PlayerPick { Error = hits.Count + " connected players are named '" + text + "': " + string.Join(", ", shown.ToArray()) + "; give the player ID instead" };
        }

        /// <summary>
        /// <paramref name="filter"/>: empty = every store; "orphans" = orphaned
        /// stores; a number = the stores of that owner ID; otherwise an owner
        /// name, matched against the stored name and connected players' names.
        /// </summary>
        public static string StoresText(IEnumerable<StoreLine> lines, string filter, IEnumerable<KeyValuePair<long, string>> online)
        {
            string f = (filter ?? "").Trim();
            var rows = new List<StoreLine>(lines ?? Array.Empty<StoreLine>());
            // Rows are sorted by store id so the listing keeps the same order between runs.
            rows.Sort((a, b) => a.Store.Id.CompareTo(b.Store.Id));

            var ownerIds = new HashSet<long>();
            var names = new Dictionary<long, string>();
            if (online != null) foreach (var p in online)
            {
                // Empty names are skipped; if an ID appears twice, the later name wins.
                if (!string.IsNullOrEmpty(p.Value)) names[p.Key] = p.Value;
            }
            // A numeric filter matches owner IDs only, never names. "0" matches no store, since
            // owner 0 is excluded below.
            bool byId = long.TryParse(f, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long pid);
            bool orphans = Is(f, "orphans");
            // Connected players' IDs are collected so a store still matches a player's current
            // name when its stored name is out of date.
            if (f.Length > 0 && !byId && !orphans && online != null)
                foreach (var p in online)
                    if (string.Equals(p.Value, f, StringComparison.OrdinalIgnoreCase)) ownerIds.Add(p.Key);

            var kept = new List<string>();
            foreach (StoreLine l in rows)
            {
                StoreInfo s = l.Store;
                bool show;
                if (f.Length == 0) show = true;
                else if (orphans) show = StateOf(l) == WardState.Orphan;
                else show = byId ? s.Owner == pid && s.Owner != 0
                          : s.Owner != 0 && (string.Equals(s.OwnerName, f, StringComparison.OrdinalIgnoreCase) || ownerIds.Contains(s.Owner));
                if (show) kept.Add(StoreLineText(l, names));
            }

            var sb = new System.Text.StringBuilder();
            // The header counts shown rows against all rows, e.g. "hoard stores: 2 of 9 store(s)
            // (owner 'Ann')".
            sb.Append("hoard stores: ").Append(kept.Count).Append(" of ").Append(rows.Count).Append(" store(s)");
            if (f.Length > 0) sb.Append(" (").Append(orphans ? "orphans" : "owner '" + f + "'").Append(')');
            foreach (string t in kept) sb.Append('\n').Append(t);
            return sb.ToString();
        }

        /// <summary>
        /// An unbound store is always an orphan. A ward store takes its reported state, and any
        /// other store has none, which prints as "-".
        /// </summary>
        static WardState? StateOf(StoreLine l)
        {
            return l.Store.Binding.Kind == BindingKind.None ? WardState.Orphan
                : l.Store.Binding.Kind == BindingKind.Ward ? l.State : (WardState?)null;
        }

        /// <summary>One store's line: what it is, who owns it, its ward and its
        /// contents.</summary>
        public static string StoreLineText(StoreLine l, IReadOnlyDictionary<long, string> onlineNames = null)
        {
            StoreInfo s = l.Store;
            string owner = s.OwnerName;
            // The stored owner name gives way to a connected name only when it is empty or the
            // bare "player N" form.
            if ((string.IsNullOrEmpty(owner) || owner == "player " + s.Owner.ToString(CultureInfo.InvariantCulture)) && onlineNames != null && onlineNames.TryGetValue(s.Owner, out string n)) owner = n;
            string place = s.Binding.Kind == BindingKind.Shared ? "shared"
                : s.Binding.Kind == BindingKind.Ward ? "ward at " + Xz(s)
                : s.Binding.Kind == BindingKind.Player ? "personal" : "placeholder";
            string who = s.Owner == 0 ? "no owner" : "owner " + Named(owner, s.Owner);
            string state = StateOf(l) switch { WardState.Live => "live", WardState.Off => "off", WardState.Orphan => "orphan", _ => "-" };
            long t = s.LastActivity;
            // LastActivity is Unix milliseconds, printed in UTC; 0 or less prints "never".
            string when = t > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(t).UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC" : "never";
            return string.Format("store {0}: {1}, {2}, {3}, {4} item(s), tier {5}, last used {6}",
                s.Id, place, who, state, s.ItemCount, s.Tier, when);
        }

        static string Xz(StoreInfo s)
        {
            // the ward's stored position is in 1/100 metre; the store's own is in metres
            float x = s.WardX, z = s.WardZ;
            // A position of exactly 0, 0 is taken as unknown, and the ward's quantized one is used
            // instead: Qx 15050 prints as 150.5.
            if (x == 0 && z == 0) { x = s.Binding.Ward.Qx / 100f; z = s.Binding.Ward.Qz / 100f; }
            return x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + z.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Which journal line a restore command means: an item ID (decimal) or
        /// a request ID (hex, optionally with 0x). A number that fits both and
        /// matches different lines is reported, not resolved.
        /// </summary>
        public static RestorePick PickRestore(string arg, IEnumerable<JournalEvent> records)
        {
            string text = (arg ?? "").Trim();
            // A number that is all digits can be an item ID's decimal or a
            // request's hex; both are tried and the records decide.
            ulong? asItem = null;
            ulong? asReq = null;
            // A "0x" prefix forces the request reading; ParseHex does not accept the prefix
            // itself.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                asReq = ParseHex(text.Substring(2));
            else if (text.Length > 0 && AllDecimal(text))
            {
                // Zero is never an item ID.
                if (ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong d) && d != 0) asItem = d;
                // All-digit text is read both ways: "10" is item 10 or request 0x10.
                asReq = ParseHex(text);
            }
            else
                asReq = ParseHex(text);
            // A request ID of zero counts as no request.
            if (asItem == null && (asReq == null || asReq == 0))
                return new RestorePick { Error = "'" + text + "' is not an item ID (decimal) or a request ID (hex)" };

            JournalEvent fromItem = null, fromReq = null;
            bool sawItem = false, sawReq = false;
            foreach (JournalEvent e in records ?? Array.Empty<JournalEvent>())
            {
                // Only lines carrying item bytes can be restored; among them the highest Seq wins.
                bool carries = e.Blob != null && e.Blob.Length > 0;
                if (asReq != null && asReq != 0 && e.ReqId == asReq)
                {
                    sawReq = true;
                    if (carries && (fromReq == null || e.Seq > fromReq.Seq)) fromReq = e;
                }
                if (asItem != null && e.ItemId == asItem)
                {
                    sawItem = true;
                    if (carries && (fromItem == null || e.Seq > fromItem.Seq)) fromItem = e;
                }
            }
            // One line matching both readings is not ambiguous; only two different lines are.
            if (fromItem != null && fromReq != null && !ReferenceEquals(fromItem, fromReq))
                return new RestorePick { Error = "'" + text + "' is both item " + asItem + " and request " + asReq.Value.ToString("x", CultureInfo.InvariantCulture)
                    + "; write 0x" + asReq.Value.ToString("x", CultureInfo.InvariantCulture) + " to restore the request" };
            // With no conflict, the item reading wins over the request reading.
            if (fromItem != null) return new RestorePick { Record = fromItem };
            if (fromReq != null) return new RestorePick { Record = fromReq, ByRequest = true };
            // Matching lines were found, but none carries item bytes.
            if (sawItem || sawReq) return new RestorePick { Error = "the journal has lines for '" + text + "' but none carries item bytes (only PUT, TAKE and RESTORE lines do)" };
            return new RestorePick { Error = "no journal line for item or request '" + text + "' (the journal keeps its active segment and the newest rotated ones)" };
        }

        /// <summary>What a repair restore would do that the operator may not
        /// have intended: copy an item that is still in the Hoard, add to a
        /// grant not yet delivered, or restore the same item again.</summary>
        public static List<string> RestoreNotes(JournalEvent src, IEnumerable<JournalEvent> records, StoreModel committed)
        {
            var notes = new List<string>();
            // ItemId 0 means the line names no item, so the item checks are skipped.
            if (src.ItemId != 0 && committed.Items.ContainsKey(src.ItemId))
                notes.Add("item " + src.ItemId + " is still in the Hoard, so this makes a second copy");
            Outcome o = committed.GetOutcome(src.PlayerId, src.ReqId);
            if (o != null && o.State == OutcomeState.Granted)
                notes.Add("request " + src.ReqId.ToString("x", CultureInfo.InvariantCulture) + " hasn't been delivered to " + Named(src.PlayerName, src.PlayerId) + " yet, so they will also get that copy");
            if (src.ItemId != 0)
            {
                // earlier restores are read off both the journal and the
                // committed outcomes
                var ids = new SortedSet<ulong>();
                foreach (JournalEvent e in records ?? Array.Empty<JournalEvent>())
                    if (e.Kind == EventKind.Restore && e.ItemId == src.ItemId) ids.Add(e.ReqId);
                foreach (Outcome k in committed.Outcomes.Values)
                    if (k.Op == OpKind.Restore && k.ItemId == src.ItemId) ids.Add(k.ReqId);
                if (ids.Count > 0)
                {
                    var shown = new List<string>();
                    // At most five IDs are listed, but the count covers all of them: seven
                    // restores show five IDs, then "...".
                    foreach (ulong id in ids) { if (shown.Count == 5) break; shown.Add(id.ToString("x", CultureInfo.InvariantCulture)); }
                    notes.Add("item " + src.ItemId + " was already restored " + ids.Count + " time(s) (request " + string.Join(", ", shown.ToArray()) + (ids.Count > 5 ? ", ..." : "") + "), so this is one more copy");
                }
            }
            return notes;
        }

        static string Named(string name, long id)
        {
            return string.IsNullOrEmpty(name) ? string.Format("player {0}", id) : string.Format("{0} ({1})", name, id);
        }

        /// <summary>The last <paramref name="max"/> lines; <paramref name="dropped"/> is how many came before them.</summary>
        public static List<string> Newest(IList<string> lines, int max, out int dropped)
        {
            var kept = new List<string>();
            int first = Math.Max(0, lines.Count - Math.Max(0, max));
            dropped = first;
            for (int i = first; i < lines.Count; i++) kept.Add(lines[i]);
            return kept;
        }

        /// <summary>The text cut to at most <paramref name="maxLines"/> lines and about <paramref name="maxChars"/> characters, with a count of the lines left out.</summary>
        public static string Clip(string text, int maxLines, int maxChars)
        {
            // Only CRLF is normalized; a lone '\r' stays in the line. Null text gives one empty
            // line.
            string[] all = (text ?? "").Replace("\r\n", "\n").Split('\n');
            var sb = new System.Text.StringBuilder();
            int shown = 0;
            foreach (string l in all)
            {
                // The +1 is the newline before the line. A first line longer than maxChars leaves
                // nothing shown, and the trailing note may go past maxChars.
                if (shown >= maxLines || sb.Length + l.Length + 1 > maxChars) break;
                if (shown > 0) sb.Append('\n');
                sb.Append(l);
                shown++;
            }
            // With 12 lines and maxLines 10, the text ends "... 2 more line(s) not shown".
            if (shown < all.Length) sb.Append('\n').Append("... ").Append(all.Length - shown).Append(" more line(s) not shown");
            return sb.ToString();
        }

        static AdminRequest NoArgs(AdminRequest r, string rest, string verb)
        {
            if (rest.Length > 0) r.Error = "hoard " + verb + " takes no arguments";
            return r;
        }

        static ulong? ParseHex(string s)
        {
            // Sixteen hex digits is the most a ulong holds. AllowHexSpecifier allows no prefix, no
            // sign and no spaces.
            if (s.Length <= 0 || s.Length > 16 || !ulong.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong v)) return null;
            return v;
        }

        static bool AllDecimal(string s)
        {
            // ASCII digits only; char.IsDigit would also pass other scripts' digits, which
            // ulong.TryParse then rejects.
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        static int IndexOfSpace(string s)
        {
            // Any Unicode whitespace ends the verb, not just a space or tab.
            for (int i = 0; i < s.Length; i++) if (char.IsWhiteSpace(s[i])) return i;
            return -1;
        }

        /// <summary>A resolved player (ID, name, whether connected), or the reason none could be taken.</summary>
        public sealed class PlayerPick
        {
            public long Id;
            public bool Online;
            public string Error;
            public string Name = "";
        }

        /// <summary>One row in the store list. State is only read for ward stores.</summary>
        public sealed class StoreLine
        {
            public StoreInfo Store;
            /// <summary>
            /// State is null for stores that are not ward stores.
            /// </summary>
            public WardState? State;
        }

        /// <summary>What the store is bound to: the shared store, a ward, a placeholder or a player.</summary>
        public enum ReattachSource { Shared, Ward, Placeholder, Personal }
    }
}
