using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    // What the storage UI needs to know about one ward under the player.
    public struct WardInfo
    {
        public float X, Z;
        public float Radius;
        public bool Enabled;
        public long Creator;        // 0 when unidentified
        public long[] Permitted;

        public float Y;
        public int Prefab;
        public bool PlayerWard;
        public string CreatorName;
        public float PrefabRadius;
        public float ZdoRadius;

        public WardKey Key { get { return WardKey.From(Prefab, Creator, X, Y, Z); } }
        /// <summary>
        /// Only player wards with an identified creator can hold or pick a store.
        /// </summary>
        public bool CountsForStores { get { return PlayerWard && Creator != 0; } }
    }

    public sealed class WardSettings
    {
        public bool WardStores = true;
        public OffWardAccess OffWardAccess;
        public float WardRange;     // 0 = each ward's own
        public int HistoryLength = DefaultHistoryLength;
        public UnwardedHoards UnwardedHoards;

        public const int DefaultHistoryLength = 100;
        public static WardSettings Defaults { get { return new WardSettings(); } }

        public override string ToString()
        {
            return string.Format("WardStores {0}, OffWardAccess {1}, WardRange {2:0.#}, HistoryLength {3}, UnwardedHoards {4}", WardStores ? "on" : "off", OffWardAccess, WardRange, HistoryLength, UnwardedHoards);
        }
    }

    // How far a ward covers: the configured range where set, otherwise the ward's overridden value, otherwise the prefab's own, clamped to Max.
    public static class WardRadius
    {
        public const float Max = 200f;
        public const float ZoneSize = 64f;
        public static float Of(float wardRange, float zdoOverride, float prefabRadius)
        {
            // NaN, infinity, zero and negatives fall through to the next source. If none is valid
            // the radius is 0, and the strict distance checks then never cover.
            float r = Valid(wardRange) ? wardRange : Valid(zdoOverride) ? zdoOverride : Valid(prefabRadius) ? prefabRadius : 0f;
            return r > Max ? Max : r;
        }
        public static float Of(in WardInfo w, WardSettings s) { return Of(s.WardRange, w.ZdoRadius, w.PrefabRadius); }
        // How many zone rings cover the largest radius, at least one.
        public static int Ring(float largestRadius)
        {
            float r = Valid(largestRadius) ? System.Math.Min(largestRadius, Max) : 0f;
            // For example, a radius of 130 gives ceil(130 / 64) = 3 rings. Zero or invalid still
            // gives 1.
            return Math.Max(1, (int)Math.Ceiling(r / ZoneSize));
        }
        static bool Valid(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f; }
    }

    // Which Store a personal-inventory request opens, and whether it may. Pure logic; the plugin layer supplies the wards, the stores and the inputs.
    public static class StoreChoice
    {
        // The store for the covering wards if any, otherwise the unwarded store.
        public static Choice Resolve(IReadOnlyList<WardInfo> wards, float x, float z, long requester, Func<StoreBinding, StoreLookup?> storeOf, WardSettings settings)
        {
            if (wards == null) throw new ArgumentNullException("wards");
            if (storeOf == null) throw new ArgumentNullException("storeOf");
            // Null settings behave as the defaults, with ward stores on.
            if (settings == null) settings = WardSettings.Defaults;
            if (settings.WardStores)
            {
                var covering = CoveringWards(wards, x, z, settings);
                if (covering.Count > 0) return ForWard(covering, requester, storeOf, settings);
            }
            Choice unwarded = Unwarded(requester, storeOf, settings);
            // With ward stores off, the unwarded store is still refused where WardRule disallows
            // the position. An earlier refusal such as Unavailable is kept.
            if (!settings.WardStores && unwarded.Refused == null && !WardRule.Allows(wards, x, z, requester)) unwarded.Refused = Refusal.Ward;
            return unwarded;
        }

        // Live if any matching ward is enabled, Off if only disabled ones match, Orphan if none does.
        public static WardState StateOf(WardKey key, IReadOnlyList<WardInfo> wardsNearKey)
        {
            WardState state = WardState.Orphan;
            if (wardsNearKey == null) return state;
            for (int i = 0; i < wardsNearKey.Count; i++)
            {
                var w = wardsNearKey[i];
                if (!w.Key.Equals(key)) continue;
                if (w.Enabled) return WardState.Live;
                // A disabled match does not end the search, so a later enabled match with the same
                // key still gives Live.
                state = WardState.Off;
            }
            return state;
        }

        // The nearest covering ward that has no store yet; ties go to the lower key.
        public static WardInfo? NearestStoreless(IReadOnlyList<WardInfo> wards, float x, float z, Func<StoreBinding, StoreLookup?> storeOf, WardSettings settings)
        {
            if (wards == null) throw new ArgumentNullException("wards");
            if (storeOf == null) throw new ArgumentNullException("storeOf");
            if (settings == null) settings = WardSettings.Defaults;
            WardInfo? nearest = null;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < wards.Count; i++)
            {
                var w = wards[i];
                if (!w.CountsForStores) continue;
                float dx = x - w.X, dz = z - w.Z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                // The negated test also rejects a NaN distance or radius. A player exactly on the
                // radius is outside.
                if (!(d < WardRadius.Of(in w, settings))) continue;
                if (storeOf(StoreBinding.ForWard(w.Key)).HasValue) continue;
                // Skip unless strictly nearer, or equally near with a lower key.
                if (nearest.HasValue && !(d < nearestDistance) && (d != nearestDistance || w.Key.CompareTo(nearest.Value.Key) >= 0)) continue;
                nearest = w;
                nearestDistance = d;
            }
            return nearest;
        }

        // The reasons a personal-inventory open is refused, as $-tokens. Words travel after the token separated by the unit separator; where there are none the message is the token itself.
        public static class Refusal
        {
            /// <summary>
            /// The ASCII unit separator, which the token constants never contain.
            /// </summary>
            public const char ArgSeparator = '\u001F';

            public const string WardStore = "$hoard_refuse_wardstore";
            public const string WardOffOwner = "$hoard_refuse_wardoff_owner";
            public const string StoreChanged = "$hoard_refuse_storechanged";
            public const string Ward = "$hoard_refuse_ward";
            public const string Unavailable = "$hoard_refuse_unavailable";
            public const string ClaimNotYours = "$hoard_refuse_claim_notyours";
            public const string ClaimHasStore = "$hoard_refuse_claim_hasstore";
            public const string ClaimNotKept = "$hoard_refuse_claim_notkept";
            public const string ClaimOff = "$hoard_refuse_claim_off";

            public static string With(string token, params string[] words)
            {
                if (words == null || words.Length == 0) return token;
                var sb = new System.Text.StringBuilder(token);
                // Null words become empty and separators inside words become spaces, so Split
                // returns the same number of words.
                for (int i = 0; i < words.Length; i++) { sb.Append(ArgSeparator); sb.Append((words[i] ?? "").Replace(ArgSeparator, ' ')); }
                return sb.ToString();
            }
            public static string Split(string reason, out string[] words)
            {
                string s = reason ?? "";
                int at = s.IndexOf(ArgSeparator);
                if (at < 0) { words = System.Array.Empty<string>(); return s; }
                // A token followed by two words splits back into that token and those two words.
                // Empty words survive as empty strings.
                words = s.Substring(at + 1).Split(ArgSeparator);
                return s.Substring(0, at);
            }
        }

        // What to open, and why not.
        public sealed class Choice
        {
            public ViewKind Kind;
            public ulong Token;
            public StoreBinding Binding;
            /// <summary>
            /// -1 means no store is bound yet; see HasStore.
            /// </summary>
            public long StoreId = -1;
            public long BoundSeq;
            public long PendingBatch;
            public WardKey Ward;
            public float WardX, WardY, WardZ;
            public bool WardOff;
            public long Owner;
            public string OwnerName = "";
            public string Refused;

            public bool HasStore { get { return StoreId >= 0; } }
            public override string ToString() { return string.Format("{0} token {1:x} store {2}{3}{4}{5}", Kind, Token, StoreId, PendingBatch != 0 ? string.Format(" (pending batch {0})", PendingBatch) : "", Kind == ViewKind.Ward ? string.Format(" {0}{1}", Ward, WardOff ? " OFF" : "") : "", Refused != null ? " refused " + Refused : ""); }
        }

        private sealed class Covering
        {
            public WardKey Key;
            public float X, Y, Z, Distance;
            public bool On;
            public long Creator;
            public string CreatorName = "";
            public readonly List<long> Permitted = new List<long>();
        }

        static List<Covering> CoveringWards(IReadOnlyList<WardInfo> wards, float x, float z, WardSettings s)
        {
            var covering = new List<Covering>();
            for (int i = 0; i < wards.Count; i++)
            {
                var w = wards[i];
                if (!w.CountsForStores) continue;
                float dx = x - w.X, dz = z - w.Z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                if (!(d < WardRadius.Of(in w, s))) continue;
                var key = w.Key;
                // Entries sharing a key merge into one: the nearest distance, on if any entry is
                // enabled, the first non-empty name, and the union of non-zero permitted ids. The
                // creator comes from the first entry.
                var c = covering.Find(k => k.Key.Equals(key));
                if (c == null) { c = new Covering { Key = key, X = w.X, Y = w.Y, Z = w.Z, Distance = d, Creator = w.Creator }; covering.Add(c); }
                if (d < c.Distance) c.Distance = d;
                c.On |= w.Enabled;
                if (c.CreatorName.Length == 0 && !string.IsNullOrEmpty(w.CreatorName)) c.CreatorName = w.CreatorName;
                if (w.Permitted != null) for (int k = 0; k < w.Permitted.Length; k++) if (w.Permitted[k] != 0 && !c.Permitted.Contains(w.Permitted[k])) c.Permitted.Add(w.Permitted[k]);
            }
            return covering;
        }

        static Choice ForWard(List<Covering> covering, long requester, Func<StoreBinding, StoreLookup?> storeOf, WardSettings s)
        {
            Covering best = null;
            StoreLookup bestLookup = default;
            bool haveStore = false;
            // Among wards with a store, the one ordered first by Better; otherwise the nearest ward.
            foreach (var c in covering)
            {
                StoreLookup? L = storeOf(StoreBinding.ForWard(c.Key));
                if (!L.HasValue) continue;
                // The first ward with a store is taken without comparison.
                if (!haveStore || Better(L.Value, c, bestLookup, best)) { best = c; bestLookup = L.Value; haveStore = true; }
            }
            // Runs only when no covering ward has a store. Resolve passes a non-empty list, so
            // best is set after this line.
            if (best == null) foreach (var c in covering) if (best == null || c.Distance < best.Distance || (c.Distance == best.Distance && c.Key.CompareTo(best.Key) < 0)) best = c;

            var chosen = best;
            var choice = new Choice
            {
                Kind = ViewKind.Ward, Token = ViewToken.ForWard(chosen.Key), Binding = StoreBinding.ForWard(chosen.Key),
                Ward = chosen.Key, WardX = chosen.X, WardY = chosen.Y, WardZ = chosen.Z, WardOff = !chosen.On,
                Owner = chosen.Creator, OwnerName = chosen.CreatorName
            };
            if (haveStore) { choice.StoreId = bestLookup.StoreId; choice.BoundSeq = bestLookup.BoundSeq; choice.PendingBatch = bestLookup.Batch; }
            // The creator may always open; a permitted player only while the ward is on or when the off-ward policy allows it.
            if (!(requester != 0 && (requester == chosen.Creator || ((chosen.On || s.OffWardAccess == OffWardAccess.Anyone) && chosen.Permitted.Contains(requester)))))
            {
                // An unnamed creator is shown as "player" and the id.
                string owner = chosen.CreatorName.Length > 0 ? chosen.CreatorName : "player " + chosen.Creator;
                // Owner-only access on a ward that is off gets its own reason. Every other refusal
                // names the owner the same way.
                choice.Refused = (!chosen.On && s.OffWardAccess == OffWardAccess.OwnerOnly) ? Refusal.With(Refusal.WardOffOwner, owner) : Refusal.With(Refusal.WardStore, owner);
            }
            return choice;
        }

        // Lower bound sequence first, then the nearer ward, then the lower key.
        static bool Better(StoreLookup a, Covering ca, StoreLookup b, Covering cb)
        {
            // The earliest bound store wins, so a new store near an older one does not take over.
            if (a.BoundSeq != b.BoundSeq) return a.BoundSeq < b.BoundSeq;
            if (ca.Distance != cb.Distance) return ca.Distance < cb.Distance;
            return ca.Key.CompareTo(cb.Key) < 0;
        }

        static Choice Unwarded(long requester, Func<StoreBinding, StoreLookup?> storeOf, WardSettings s)
        {
            // Vanilla mode always opens the shared store with id 0, without a lookup or a refusal.
            if (s.UnwardedHoards == UnwardedHoards.Vanilla) return new Choice { Kind = ViewKind.Shared, Token = ViewToken.Shared, Binding = StoreBinding.Shared, StoreId = 0 };
            var c = new Choice { Kind = ViewKind.Personal, Token = ViewToken.Personal, Binding = StoreBinding.ForPlayer(requester), Owner = requester };
            // An unidentified requester is refused before storeOf is called.
            if (requester == 0) { c.Refused = Refusal.Unavailable; return c; }
            StoreLookup? L = storeOf(c.Binding);
            // Without a lookup StoreId stays -1.
            if (L.HasValue) { c.StoreId = L.Value.StoreId; c.BoundSeq = L.Value.BoundSeq; c.PendingBatch = L.Value.Batch; }
            return c;
        }

        // The largest radius any ward may take: the configured range or the largest prefab radius, raised to the maximum once an override has been seen.
        public static float LargestRadius(WardSettings s, float largestPrefabRadius, bool anyZdoOverrideSeen)
        {
            float m = Math.Max(s != null ? s.WardRange : 0f, largestPrefabRadius);
            // Overrides may reach Max, so once one is seen only Max bounds the search.
            if (anyZdoOverrideSeen) m = Math.Max(m, WardRadius.Max);
            // For example, range 0, prefab 30 and no override give 30. With an override seen they
            // give 200.
            return Math.Min(WardRadius.Max, m);
        }
    }
}
