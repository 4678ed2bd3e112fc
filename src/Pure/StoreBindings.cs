using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// A bindable container's place: the piece's prefab, whoever built it, and its
    /// position quantized to centimetres.
    /// </summary>
    public readonly struct WardKey : IEquatable<WardKey>, IComparable<WardKey>
    {
        public const float Quantum = 0.01f;   // metres — centimetres

        public readonly int Prefab;
        public readonly long Creator;
        public readonly int Qx, Qy, Qz;       // the piece's position (centimetres)

        public WardKey(int prefab, long creator, int qx, int qy, int qz)
        { Prefab = prefab; Creator = creator; Qx = qx; Qy = qy; Qz = qz; }

        public static WardKey From(int prefab, long creator, float x, float y, float z)
        { return new WardKey(prefab, creator, Quantize(x), Quantize(y), Quantize(z)); }

        /// <summary>Round, then saturate — (int) on a float outside int's range is undefined.</summary>
        public static int Quantize(float v)
        {
            // NaN maps to 0.
            if (float.IsNaN(v)) return 0;
            // Scaled in double, with midpoints rounding away from zero. For example, 0.125f gives
            // 12.5, which becomes 13; -0.125f gives -13; 1.5f gives 150.
            var q = Math.Round(v * 100d, MidpointRounding.AwayFromZero);
            // Out-of-range values and infinities saturate instead of wrapping.
            if (q >= 2147483647.0) return int.MaxValue;
            if (q <= -2147483648.0) return int.MinValue;
            return (int)q;
        }

        /// <summary>
        /// FNV-1a over the five fields' bytes. Not GetHashCode: this value has to be the
        /// same in every process.
        /// </summary>
        public ulong KeyHash
        {
            get
            {
                // Field order and widths are part of the hash: int, long, int, int, int, 24 bytes
                // in all. Changing either one changes every key's hash.
                return Fnv.Add(Fnv.Add(Fnv.Add(Fnv.Add(Fnv.Add(Fnv.Offset, Prefab), Creator), Qx), Qy), Qz);
            }
        }

        /// <summary>
        /// All five fields are compared, so two keys with the same hash stay distinct.
        /// </summary>
        public bool Equals(WardKey o) { return Prefab == o.Prefab && Creator == o.Creator && Qx == o.Qx && Qy == o.Qy && Qz == o.Qz; }
        public override bool Equals(object obj) { return obj is WardKey && Equals((WardKey)obj); }
        /// <summary>
        /// Folds the 64-bit hash into 32 bits.
        /// </summary>
        public override int GetHashCode() { unchecked { return (int)KeyHash ^ (int)(KeyHash >> 32); } }
        /// <summary>
        /// Ordered by prefab, then creator, then x, y, z.
        /// </summary>
        public int CompareTo(WardKey o)
        {
            int c = Prefab.CompareTo(o.Prefab);
            if (c == 0) c = Creator.CompareTo(o.Creator);
            if (c == 0) c = Qx.CompareTo(o.Qx);
            if (c == 0) c = Qy.CompareTo(o.Qy);
            if (c == 0) c = Qz.CompareTo(o.Qz);
            return c;
        }
        public override string ToString()
        {
            // Converts centimetres back to metres with two decimals, so Qx 12345 prints as 123.45.
            return "ward " + Prefab + " of " + Creator + " at (" + (Qx / 100d).ToString("0.00") + ", " + (Qy / 100d).ToString("0.00") + ", " + (Qz / 100d).ToString("0.00") + ")";
        }
    }

    /// <summary>
    /// What a container resolves to: the shared store, a ward's store, a player's personal
    /// store, or nothing (a placeholder).
    /// </summary>
    public readonly struct StoreBinding : IEquatable<StoreBinding>
    {
        public readonly BindingKind Kind;
        public readonly WardKey Ward;      // meaningful for Ward
        public readonly long PlayerId;     // meaningful for Player
        /// <summary>
        /// Ward and PlayerId stay default unless the kind uses them, and Equals ignores them for
        /// other kinds.
        /// </summary>
        StoreBinding(BindingKind kind, WardKey ward, long playerId) { Kind = kind; Ward = ward; PlayerId = playerId; }

        public static StoreBinding Shared { get { return new StoreBinding(BindingKind.Shared, default(WardKey), 0); } }
        public static StoreBinding None { get { return new StoreBinding(BindingKind.None, default(WardKey), 0); } }
        public static StoreBinding ForWard(WardKey key) { return new StoreBinding(BindingKind.Ward, key, 0); }
        public static StoreBinding ForPlayer(long playerId) { return new StoreBinding(BindingKind.Player, default(WardKey), playerId); }

        /// <summary>A ward or player binding.</summary>
        public bool Bindable { get { return Kind == BindingKind.Ward || Kind == BindingKind.Player; } }

        /// <summary>
        /// The binding's identity hash: the ward key's hash, a hash of the player id, or a
        /// fixed value for shared and none.
        /// </summary>
        public ulong Tag
        {
            get
            {
                switch (Kind)
                {
                    case BindingKind.Ward:   return Ward.KeyHash;
                    // The kind is hashed before the player id, so a player's tag is not the plain
                    // hash of the id.
                    case BindingKind.Player: return Fnv.Add(Fnv.Add(Fnv.Offset, (int)BindingKind.Player), PlayerId);
                    case BindingKind.Shared: return ViewToken.Shared;
                    default:                 return ViewToken.None;
                }
            }
        }

        public bool Equals(StoreBinding o)
        {
            if (Kind != o.Kind) return false;
            switch (Kind)
            {
                case BindingKind.Ward:   return Ward.Equals(o.Ward);
                case BindingKind.Player: return PlayerId == o.PlayerId;
                default:                 return true;
            }
        }
        public override bool Equals(object obj) { return obj is StoreBinding && Equals((StoreBinding)obj); }
        /// <summary>
        /// The kind is shifted into bits 28 and up, which separates kinds whose tags coincide.
        /// </summary>
        public override int GetHashCode() { unchecked { return (int)Tag ^ (int)(Tag >> 32) ^ ((byte)Kind << 28); } }
        public override string ToString()
        {
            switch (Kind)
            {
                case BindingKind.Shared:  return "shared";
                case BindingKind.Ward:    return Ward.ToString();
                case BindingKind.Player:  return "personal of " + PlayerId;
                default:                  return "placeholder";
            }
        }
    }

    /// <summary>
    /// Token values: 0, 1 and 2 are reserved; a ward hash that falls on one of them maps to 3.
    /// </summary>
    public static class ViewToken
    {
        public const ulong None = 0;
        public const ulong Shared = 1;
        public const ulong Personal = 2;

        public static ulong ForWard(WardKey key)
        {
            var h = key.KeyHash;
            // For example, a hash of 0, 1 or 2 gives 3, and any larger hash is returned unchanged.
            // So 3 can also come from a ward whose hash really is 3.
            return h <= Personal ? Personal + 1 : h;
        }
    }

    /// <summary>
    /// One row of a store's history: who, what, when, and which item.
    /// </summary>
    public sealed class HistoryEntry
    {
        public const int Max = 100;              // rows a store keeps
        public const int MaxText = 128;          // characters per string

        public long Time;
        public HistoryKind Kind;
        public long PlayerId;
        public string PlayerName = "";
        public ulong ItemId;
        public int PrefabHash, Quality;
        public string DisplayName = "";
        /// <summary>-1 = no Epic Loot rarity.</summary>
        public int Rarity = -1;
        public int Tier;                         // nonzero only on Upgrade rows
        public override string ToString() { return StoreFormatNames.History(Kind) + " " + PlayerName + " (" + PlayerId + ") item " + ItemId + " prefab " + PrefabHash + " q" + Quality + " r" + Rarity + " tier " + Tier; }
    }


    /// <summary>English labels for history kinds.</summary>
    public static class StoreFormatNames
    {
        public static string History(HistoryKind k)
        {
            switch (k)
            {
                case HistoryKind.Deposit:   return "deposit";
                case HistoryKind.Take:      return "take";
                case HistoryKind.Restore:   return "restore";
                case HistoryKind.Upgrade:   return "upgrade";
                case HistoryKind.Created:   return "created";
                case HistoryKind.Claimed:   return "claimed";
                case HistoryKind.Reattached:return "reattached";
                default:                    return "?" + (int)k;
            }
        }
    }

    /// <summary>
    /// One store: what it is bound to, who owns it, and its recent history.
    /// </summary>
    public sealed class StoreInfo
    {
        public uint Id;
        /// <summary>Its place in the model: shared, a ward, a player, or none (placeholder).</summary>
        public StoreBinding Binding;

        public float WardX, WardY, WardZ;
        public long Owner;
        public string OwnerName = "";
        public long CreatedAt;
        public long BoundSeq;           // the journal seq of the event that gave this store its binding
        public int Tier;
        /// <summary>
        /// Oldest first. AddHistory trims from the front, and LastActivity reads the end.
        /// </summary>
        public readonly List<HistoryEntry> History = new List<HistoryEntry>();

        public long Rev;

        /// <summary>
        /// History entries over the store's life, counted past the kept rows.
        /// </summary>
        public long HistoryTotal;

        public int ItemCount;

        /// <summary>The shared store has id 0.</summary>
        public bool IsShared { get { return Id == 0; } }

        /// <summary>No binding.</summary>
        public bool IsPlaceholder { get { return Binding.Kind == BindingKind.None; } }

        /// <summary>Newest history entry's time, else CreatedAt.</summary>
        public long LastActivity { get { return History.Count > 0 ? History[History.Count - 1].Time : CreatedAt; } }

        /// <summary>
        /// Keeps the newest Max rows. For example, the 101st add drops the oldest row, so History
        /// stays at 100 while HistoryTotal reads 101.
        /// </summary>
        public void AddHistory(HistoryEntry e)
        {
            History.Add(e);
            if (History.Count > HistoryEntry.Max)
                History.RemoveRange(0, History.Count - HistoryEntry.Max);
            HistoryTotal++;
        }

        /// <summary>Copy up to the newest `n` entries, newest first.</summary>
        public List<HistoryEntry> Newest(int n)
        {
            var r = new List<HistoryEntry>();
            // An n of 0 or less gives an empty list.
            for (int i = History.Count - 1; i >= 0 && r.Count < n; i--) r.Add(History[i]);
            return r;
        }

        public StoreInfo Copy()
        {
            var c = new StoreInfo { Id = Id, Binding = Binding, WardX = WardX, WardY = WardY, WardZ = WardZ, Owner = Owner, OwnerName = OwnerName, CreatedAt = CreatedAt, BoundSeq = BoundSeq, Tier = Tier, Rev = Rev, HistoryTotal = HistoryTotal, ItemCount = ItemCount };
            // A new list holding the same HistoryEntry objects, so editing a row in the copy edits
            // the original's row.
            c.History.AddRange(History);
            return c;
        }

        public override string ToString()
        {
            return "store " + Id + " (" + Binding + ", owner " + Owner + ", tier " + Tier + ", " + ItemCount + " item(s))";
        }
    }

    /// <summary>
    /// Maps journal events onto the history rows a store records.
    /// </summary>
    public static class HistoryFacts
    {
        // Epic Loot's custom item data key.
        public const string EpicLootKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        /// <summary>
        /// A journal event's history row: who did what, when, to what. The item comes from the
        /// event's own bytes, else from itemBlob. Null for a null event or a kind without history;
        /// if building the row fails, a bare deposit row with the time and player.
        /// </summary>
        public static HistoryEntry From(JournalEvent e, byte[] itemBlob = null)
        {
            if (e == null) return null;
            try
            {
                switch (e.Kind)
                {
                    case EventKind.Put:     case EventKind.Take:
                    case EventKind.Restore: case EventKind.Tier:
                    case EventKind.Bind:
                    {
                        // BIND rows are split by BindKind, and any BindKind other than claim or
                        // reattach counts as a creation.
                        var h = new HistoryEntry { Time = e.Time, Kind = e.Kind == EventKind.Put ? HistoryKind.Deposit
                            : e.Kind == EventKind.Take ? HistoryKind.Take
                            : e.Kind == EventKind.Restore ? HistoryKind.Restore
                            : e.Kind == EventKind.Tier ? HistoryKind.Upgrade
                            : e.BindKind == BindKind.Claim ? HistoryKind.Claimed
                            : e.BindKind == BindKind.Reattach ? HistoryKind.Reattached
                            : HistoryKind.Created,
                            PlayerId = e.PlayerId, PlayerName = Clean(e.PlayerName, HistoryEntry.MaxText),
                            ItemId = e.Kind == EventKind.Put || e.Kind == EventKind.Take || e.Kind == EventKind.Restore ? e.ItemId : 0,
                            Tier = e.Kind == EventKind.Tier ? e.Tier : 0 };
                        // Only item rows read item bytes. BIND and TIER rows keep ItemId 0.
                        if (h.Kind == HistoryKind.Deposit || h.Kind == HistoryKind.Take
                            || h.Kind == HistoryKind.Restore)
                            FillItem(h, e.Blob != null && e.Blob.Length > 0 ? e.Blob : itemBlob);
                        return h;
                    }
                    default: return null;
                }
            }
            catch (Exception)
            {
                // Any failure still yields a row for the event, marked as a deposit whatever the
                // event's kind.
                return new HistoryEntry { Time = e.Time, Kind = HistoryKind.Deposit, PlayerId = e.PlayerId };
            }
        }

        static void FillItem(HistoryEntry h, byte[] blob)
        {
            if (blob == null || blob.Length == 0) return;
            ParsedItem p;
            // An unparsable or opaque item leaves prefab and quality at 0.
            try { string why; if (!ItemBlob.TryParse(blob, out p, out why) || p.Opaque) return; }
            catch (Exception) { return; }
            h.PrefabHash = p.PrefabHash;
            h.Quality = p.Quality;
            // Epic Loot rarity and name, when the item carries Epic Loot data.
            try
            {
                string el = null;
                foreach (var cd in p.CustomData)
                    if (cd.Key == EpicLootKey) { el = cd.Value; break; }
                // With no Epic Loot entry, rarity stays -1 and the name stays empty.
                if (string.IsNullOrEmpty(el)) return;
                var m = RowJson.ParseMagicItem(el);
                h.Rarity = m.Rarity;
                h.DisplayName = Clean(m.DisplayName, HistoryEntry.MaxText);
            }
            catch (Exception) { h.Rarity = -1; h.DisplayName = ""; }  // cosmetic — the row still shows
        }

        /// <summary>
        /// At most `max` UTF-16 units, never a torn surrogate pair: a lone half becomes U+FFFD.
        /// </summary>
        public static string Clean(string s, int max)
        {
            // Null and empty both give "".
            if (string.IsNullOrEmpty(s)) return "";
            var b = new System.Text.StringBuilder(Math.Min(s.Length, max));
            for (int i = 0; i < s.Length && b.Length < max; i++)
            {
                char c = s[i];
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    {
                        // A pair that doesn't fit whole is dropped and the loop stops there. With
                        // max 3, "ab" followed by a pair gives "ab".
                        if (b.Length + 2 > max) break;
                        b.Append(c).Append(s[i + 1]);
                        i++;
                    }
                    else b.Append('\uFFFD');
                }
                else b.Append(char.IsLowSurrogate(c) ? '\uFFFD' : c);
            }
            return b.ToString();
        }
    }

    /// <summary>64-bit FNV-1a over the little-endian bytes of each value.</summary>
    internal static class Fnv
    {
        /// <summary>
        /// These are the standard 64-bit FNV-1a offset basis and prime. The shifts take bytes low
        /// to high, so the hash is the same on any platform.
        /// </summary>
        public const ulong Offset = 14695981039346656037UL;
        const ulong Prime = 1099511628211UL;

        public static ulong Add(ulong h, int v)
        {
            for (int i = 0; i < 4; i++)
            {
                // XOR first, then multiply: that order is what makes it 1a.
                h ^= (byte)(v >> 8 * i);
                h *= Prime;
            }
            return h;
        }
        public static ulong Add(ulong h, long v)
        {
            for (int i = 0; i < 8; i++)
            {
                h ^= (byte)(v >> 8 * i);
                h *= Prime;
            }
            return h;
        }
    }
}
