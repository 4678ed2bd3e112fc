/*
 * Keeps the tier of every store that peers must agree on (the shared store, each ward store keyed
 * by a hash, and an optional personal store) and resolves bindings and store ids against that
 * data. Encode and Decode give the table a fixed little-endian layout that starts with a version
 * byte. Decode rejects a wrong version, an impossible ward count, a buffer that ends early and any
 * leftover bytes, all as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// The tiers every peer has to agree on, by store.
    /// </summary>
    public sealed class StoresTable
    {
        /// <summary>
        /// Decode accepts only a buffer whose first byte equals this value, so peers holding
        /// different values cannot read each other's tables.
        /// </summary>
        public const byte Version = 1;

        /// <summary>Tier of the shared store (id 0).</summary>
        public int SharedTier;

        /// <summary>One per ward store.</summary>
        public readonly struct WardStoreRow
        {
            /// <summary>
            /// Each row encodes to 24 bytes in field order (8 KeyHash, 4 StoreId, 8 BoundSeq, 4
            /// Tier), and Decode's count check relies on that size.
            /// </summary>
            public readonly ulong KeyHash;
            public readonly uint StoreId;
            public readonly long BoundSeq;
            public readonly int Tier;

            public WardStoreRow(ulong keyHash, uint storeId, long boundSeq, int tier)
            {
                KeyHash = keyHash;
                StoreId = storeId;
                BoundSeq = boundSeq;
                Tier = tier;
            }
        }

        public List<WardStoreRow> Wards = new List<WardStoreRow>();

        /// <summary>False while the personal store isn't known.</summary>
        public bool PersonalKnown;
        public long PersonalStoreId = -1; // -1 = none
        public int PersonalTier;

        /// <summary>The store a binding resolves to, or null when the table doesn't know it.</summary>
        public StoreLookup? Lookup(StoreBinding b)
        {
            // The shared store always resolves to id 0. The player and ward cases return null when
            // the table lacks the entry, so callers must handle a missing result.
            switch (b.Kind)
            {
                case BindingKind.Shared:
                    return new StoreLookup(0, 0, 0);
                case BindingKind.Player:
                    // The personal store resolves only when it is both known and non-negative;
                    // otherwise the result is null, the same as for an unknown ward.
                    return PersonalKnown && PersonalStoreId >= 0
                        ? new StoreLookup((uint)PersonalStoreId, 0, 0)
                        : (StoreLookup?)null;
                case BindingKind.Ward:
                    var key = b.Ward.KeyHash;
                    // This is a linear scan. If two rows have the same key hash, the first one in
                    // the list wins, and its BoundSeq travels with the result.
                    foreach (var w in Wards)
                        if (w.KeyHash == key) return new StoreLookup(w.StoreId, w.BoundSeq, 0);
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Id 0 is always the shared tier and a negative id gives 0. The personal store is checked
        /// before the wards, so a ward row sharing the personal id is never reached. Unknown ids
        /// also give 0 rather than failing.
        /// </summary>
        public int TierOf(long storeId)
        {
            if (storeId == 0) return SharedTier;
            if (storeId < 0) return 0;
            if (PersonalKnown && storeId == PersonalStoreId) return PersonalTier;
            foreach (var w in Wards)
                if ((long)w.StoreId == storeId) return w.Tier;
            return 0;
        }

        public static byte[] Encode(StoresTable t)
        {
            if (t == null) throw new ArgumentNullException(nameof(t));
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, new UTF8Encoding(false, true), leaveOpen: true))
            {
                // This write order (version, shared tier, ward count, rows, then the personal
                // fields) is exactly the read order in DecodeBody, so the two must change
                // together.
                w.Write(Version);
                w.Write(t.SharedTier);
                w.Write(t.Wards.Count);
                foreach (var row in t.Wards)
                {
                    w.Write(row.KeyHash);
                    w.Write(row.StoreId);
                    w.Write(row.BoundSeq);
                    w.Write(row.Tier);
                }
                w.Write(t.PersonalKnown);
                w.Write(t.PersonalStoreId);
                w.Write(t.PersonalTier);
                return ms.ToArray();
            }
        }

        public static StoresTable Decode(byte[] data)
        {
            // A buffer that ends inside a field makes BinaryReader throw EndOfStreamException,
            // which is rewrapped here so callers only ever see InvalidDataException for a bad
            // table.
            try { return DecodeBody(data); }
            catch (EndOfStreamException e) { throw new InvalidDataException("stores table too short", e); }
        }

        private static StoresTable DecodeBody(byte[] data)
        {
            if (data == null || data.Length == 0) throw new InvalidDataException("empty stores table");
            using (var ms = new MemoryStream(data, writable: false))
            using (var r = new BinaryReader(ms, new UTF8Encoding(false, true)))
            {
                var version = r.ReadByte();
                if (version != Version)
                    throw new InvalidDataException($"stores table version {version} (this Hoard reads {Version})");

                var t = new StoresTable { SharedTier = r.ReadInt32() };
                var n = r.ReadInt32();
                // Each ward row needs 24 bytes. For example, n = 3 needs at least 72 bytes
                // remaining, so a corrupt count cannot size a huge list before any row is read.
                if (n < 0 || (long)n * 24 > ms.Length - ms.Position)
                    throw new InvalidDataException($"count {n} doesn't fit");
                t.Wards = new List<WardStoreRow>(n);
                for (var i = 0; i < n; i++)
                    t.Wards.Add(new WardStoreRow(r.ReadUInt64(), r.ReadUInt32(), r.ReadInt64(), r.ReadInt32()));
                t.PersonalKnown = r.ReadBoolean();
                t.PersonalStoreId = r.ReadInt64();
                t.PersonalTier = r.ReadInt32();
                // Leftover bytes mean the writer and reader disagree on the layout, so a buffer
                // with them is refused rather than partly trusted.
                if (ms.Position != ms.Length)
                    throw new InvalidDataException($"{ms.Length - ms.Position} trailing byte(s)");
                return t;
            }
        }
    }
}
