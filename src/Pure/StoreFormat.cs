using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>The on-disk formats, as bytes and as text.
    ///
    /// SNAPSHOT:
    ///
    ///     magic "HOARD1" (6 bytes ASCII), schema uint16 LE = 2
    ///     worldUid int64 LE, nextItemId uint64 LE
    ///     rev int64 LE, lastJournalSeq int64 LE, writtenAt int64 LE
    ///     nextStoreId uint32 LE
    ///     storeCount uint32 LE, then per store:
    ///         id uint32 LE, bindingKind u8, binding (Ward: prefab int32, creator int64,
    ///             qx,qy,qz int32, x,y,z float; Player: id int64; Shared and None: nothing)
    ///         ownerId int64, ownerName string,
    ///         createdAt int64, boundSeq int64, tier int32, rev int64,
    ///         historyTotal int64, historyCount u16, history entries
    ///     itemCount uint32 LE, then per item:
    ///         id uint64, storeId uint32, addedBy int64, addedByName string,
    ///         addedAt int64, blobLen int32 + bytes, hintLen int32 (-1 if absent) + bytes
    ///     outcomeCount uint32 LE, then per outcome:
    ///         playerId int64, reqId uint64, op u8, state u8, itemId uint64,
    ///         blobLen int32 + bytes (-1 absent), time int64, seq int64,
    ///         reason string, storeId uint32
    ///     CRC32 over everything before it
    ///
    ///     Strings are length-prefixed UTF-8, as BinaryWriter writes them.
    ///
    ///     Schema 1 (one shared store) is still read: worldUid, tier int32, nextItemId,
    ///     rev, lastJournalSeq, writtenAt; one store 0 Shared holding every item, with
    ///     the rev and the tier; items and outcomes as above without the storeId, which
    ///     is 0. Nothing is written in it.
    ///
    /// JOURNAL: the header
    ///
    ///     #HOARD-JOURNAL \t version \t worldUid \t prevSeq \t crc32hex
    ///
    /// followed by one event per line
    ///
    ///     seq \t timeIso \t OP \t playerId \t playerName \t reqIdHex \t itemId
    ///         \t blobBase64|- \t hintRowBase64|- \t extra \t crc32hex \n
    ///
    ///   extra = "" , or k=v pairs joined by ';': tier=, op=, reason= (escaped),
    ///           st= (absent for store 0), end= (the batch's last seq), and for a
    ///           BIND: bk=, bind=, wp= (ward position), own=, on= (escaped), pk=
    ///
    /// A line that doesn't parse or whose CRC doesn't match is the torn end of the log.
    /// Times are UTC with millisecond resolution, parsed with the invariant culture;
    /// ward positions are 'G9'-shaped floats.</summary>
    public static class StoreFormat
    {
        public const ushort Schema = 2;
        public const ushort SchemaV1 = 1;

        /// <summary>What the journal header says at the front, ASCII.</summary>
        public const string JournalMagic = "#HOARD-JOURNAL";
        /// <summary>The journal's own version, in the header right after the magic:
        /// what the RECORDS mean. Independent of the snapshot's schema, which is the
        /// whole-world format.</summary>
        public const string JournalVersion = "2";
        /// <summary>The older journal version this Hoard still reads.</summary>
        public const int JournalVersionV1 = 1;

        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("HOARD1");
        /// <summary>
        /// With no BOM and throwOnInvalidBytes set, a damaged string fails as
        /// DecoderFallbackException, which the catch below turns into an error. It does not load
        /// with replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        // =================================================================
        // Snapshot
        // =================================================================

        /// <summary>Capture the model for writing: stores and outcomes copied, every
        /// list sorted.</summary>
        public static SnapshotData Capture(StoreModel m, long worldUid, long lastJournalSeq, long nowMs)
        {
            var s = new SnapshotData
            {
                WorldUid = worldUid,
                NextItemId = m.NextItemId,
                NextStoreId = m.NextStoreId,
                Rev = m.Rev,
                LastJournalSeq = lastJournalSeq,
                WrittenAt = nowMs,
                Stores = new List<StoreInfo>(m.Stores.Count),
                Items = new List<StoredItem>(m.Items.Values),
                Outcomes = new List<Outcome>(m.Outcomes.Count),
            };
            foreach (StoreInfo st in m.Stores.Values) s.Stores.Add(st.Copy());
            // Sorting by id puts store 0 first, which CheckStores requires of every schema 2 file
            // it reads.
            s.Stores.Sort((a, b) => a.Id.CompareTo(b.Id));
            s.Items.Sort((a, b) => a.Id.CompareTo(b.Id)); // reproducible bytes, easier diffing
            foreach (Outcome o in m.Outcomes.Values)
                s.Outcomes.Add(new Outcome { PlayerId = o.PlayerId, ReqId = o.ReqId, Op = o.Op,
                    State = o.State, ItemId = o.ItemId, Blob = o.Blob, Time = o.Time, Seq = o.Seq,
                    Reason = o.Reason ?? "", StoreId = o.StoreId });
            // Ties on seq are broken by request id, so the order never depends on the dictionary.
            s.Outcomes.Sort((a, b) => a.Seq != b.Seq ? a.Seq.CompareTo(b.Seq)
                                                     : a.ReqId.CompareTo(b.ReqId));
            return s;
        }

        public static byte[] EncodeSnapshot(SnapshotData s)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Utf8))
            {
                // Magic goes out as raw bytes with no length prefix, so the schema always starts
                // at offset 6.
                w.Write(Magic);
                w.Write(Schema);
                w.Write(s.WorldUid);
                w.Write(s.NextItemId);
                w.Write(s.Rev);
                w.Write(s.LastJournalSeq);
                w.Write(s.WrittenAt);
                w.Write(s.NextStoreId);
                w.Write((uint)s.Stores.Count);
                foreach (StoreInfo st in s.Stores) WriteStore(w, st);
                w.Write((uint)s.Items.Count);
                foreach (StoredItem it in s.Items)
                {
                    w.Write(it.Id);
                    w.Write(it.StoreId);
                    w.Write(it.AddedBy);
                    w.Write(it.AddedByName ?? "");
                    w.Write(it.AddedAt);
                    WriteBytes(w, it.Blob ?? Array.Empty<byte>());
                    WriteBytes(w, it.HintRow);
                }
                w.Write((uint)s.Outcomes.Count);
                foreach (Outcome o in s.Outcomes)
                {
                    w.Write(o.PlayerId);
                    w.Write(o.ReqId);
                    w.Write((byte)o.Op);
                    w.Write((byte)o.State);
                    w.Write(o.ItemId);
                    WriteBytes(w, o.Blob);
                    w.Write(o.Time);
                    w.Write(o.Seq);
                    w.Write(o.Reason ?? "");
                    w.Write(o.StoreId);
                }
                w.Flush();
                // GetBuffer hands back the stream's whole backing array, which is usually longer
                // than what was written, so the CRC is limited to ms.Length. Flush first so every
                // byte written so far is in the stream.
                uint crc = Crc32.Compute(ms.GetBuffer(), 0, (int)ms.Length);
                w.Write(crc);
                // This array includes the CRC just written after the body.
                return ms.ToArray();
            }
        }

        public static bool TryDecodeSnapshot(byte[] data, out SnapshotData s, out string error) =>
            TryDecodeSnapshot(data, out s, out error, out _);

        /// <summary>Decodes the snapshot, a schema 1 or a schema 2.
        ///
        /// It says when what it has been handed is newer than this Hoard knows how to
        /// read: a Hoard built later wrote it, and an older one has to stop rather
        /// than load a file it would misread. The ordinary refusals - not a snapshot
        /// at all, cut off, a CRC that doesn't match - are not that case.</summary>
        public static bool TryDecodeSnapshot(byte[] data, out SnapshotData s, out string error,
            out bool newer)
        {
            s = new SnapshotData();
            error = "";
            newer = false;
            // The minimum is the 6-byte magic, the 2-byte schema and the 4-byte CRC. A 12-byte
            // file gets past this and fails later, when the reader runs out of bytes.
            if (data == null || data.Length < Magic.Length + 2 + 4)
            { error = "too short (" + (data?.Length ?? 0) + " B)"; return false; }
            for (int i = 0; i < Magic.Length; i++)
                if (data[i] != Magic[i]) { error = "not a Hoard snapshot (bad magic)"; return false; }
            ushort version = BitConverter.ToUInt16(data, Magic.Length);
            // The version is tested before the CRC, so a file from a later Hoard reports newer
            // even when its layout or checksum differs from this one's.
            if (version > Schema)
            {
                newer = true;
                error = "snapshot schema " + version + " is newer than this Hoard reads (" + Schema
                    + "): written by a later version of Hoard";
                return false;
            }
            uint storedCrc = BitConverter.ToUInt32(data, data.Length - 4);
            uint computedCrc = Crc32.Compute(data, 0, data.Length - 4);
            if (storedCrc != computedCrc)
            {
                error = $"CRC mismatch (stored {storedCrc:x8}, computed {computedCrc:x8}): damaged or partly written";
                return false;
            }
            try
            {
                // The bytes are handed over, not copied: a stream wrapping them reads the
                // same memory.
                using (var ms = new MemoryStream(data, 0, data.Length - 4, false))
                using (var r = new BinaryReader(ms, Utf8))
                {
                    // The magic was already compared against the raw bytes, so it is only skipped
                    // here.
                    r.ReadBytes(Magic.Length);
                    ushort schema = r.ReadUInt16();
                    // Anything above Schema has already returned, so only 0 reaches this refusal.
                    if (schema != Schema && schema != SchemaV1)
                    {
                        error = $"schema {schema} is not one this Hoard reads ({SchemaV1} or {Schema})";
                        return false;
                    }
                    bool v1 = schema == SchemaV1;
                    s.Schema = schema;
                    s.WorldUid = r.ReadInt64();
                    // In schema 1 the tier sits between worldUid and nextItemId, so it must be
                    // read at exactly this point.
                    int v1tier = v1 ? r.ReadInt32() : 0;
                    s.NextItemId = r.ReadUInt64();
                    s.Rev = r.ReadInt64();
                    s.LastJournalSeq = r.ReadInt64();
                    s.WrittenAt = r.ReadInt64();
                    if (v1)
                    {
                        // Schema 1 files only ever have store 0, so the next store made gets id 1.
                        s.NextStoreId = 1u;
                        s.Stores = new List<StoreInfo> { new StoreInfo
                            { Id = StoreModel.SharedId, Binding = StoreBinding.Shared, Tier = v1tier, Rev = s.Rev } };
                    }
                    else
                    {
                        s.NextStoreId = r.ReadUInt32();
                        uint storeCount = r.ReadUInt32();
                        // Capacity is capped so a damaged or huge count can't allocate up front,
                        // and so a count above int.MaxValue isn't cast to a negative capacity. The
                        // loop still reads every entry the count names.
                        s.Stores = new List<StoreInfo>((int)Math.Min(storeCount, 100000u));
                        for (uint i = 0; i < storeCount; i++) s.Stores.Add(ReadStore(r));
                        // Only schema 2 lists come from the file. The schema 1 list is built just
                        // above and needs no check.
                        string bad = CheckStores(s.Stores);
                        if (bad != null) { error = bad; return false; }
                    }
                    uint itemCount = r.ReadUInt32();
                    s.Items = new List<StoredItem>((int)Math.Min(itemCount, 100000u));
                    for (uint i = 0; i < itemCount; i++)
                    {
                        var it = new StoredItem { Id = r.ReadUInt64() };
                        it.StoreId = v1 ? StoreModel.SharedId : r.ReadUInt32();
                        it.AddedBy = r.ReadInt64();
                        it.AddedByName = r.ReadString();
                        it.AddedAt = r.ReadInt64();
                        // A -1 blob reads back as empty, so an item's Blob is never null after
                        // loading. HintRow keeps null.
                        it.Blob = ReadBytes(r) ?? Array.Empty<byte>();
                        it.HintRow = ReadBytes(r);
                        s.Items.Add(it);
                    }
                    uint outCount = r.ReadUInt32();
                    s.Outcomes = new List<Outcome>((int)Math.Min(outCount, 100000u));
                    for (uint i = 0; i < outCount; i++)
                    {
                        // Object initializers run left to right, so these reads follow the file
                        // order: playerId, reqId, op, state, itemId, blob, time, seq, reason,
                        // storeId.
                        var o = new Outcome { PlayerId = r.ReadInt64(), ReqId = r.ReadUInt64(),
                            Op = (OpKind)r.ReadByte(), State = (OutcomeState)r.ReadByte(),
                            ItemId = r.ReadUInt64(), Blob = ReadBytes(r), Time = r.ReadInt64(), Seq = r.ReadInt64(),
                            Reason = r.ReadString(), StoreId = v1 ? StoreModel.SharedId : r.ReadUInt32() };
                        s.Outcomes.Add(o);
                    }
                    // Every byte before the CRC has to be consumed. Leftover bytes mean the counts
                    // and the contents disagree.
                    if (ms.Position != ms.Length)
                    { error = $"{ms.Length - ms.Position} unexpected byte(s) before the CRC"; return false; }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // This catch covers running out of bytes, unknown binding or history kinds, too
                // many history entries, invalid UTF-8, and a count too large for an int.
                error = $"unreadable ({ex.GetType().Name}: {ex.Message})";
                return false;
            }
        }

        /// <summary>Decodes a snapshot for its world identity and the last journal seq it
        /// covers.</summary>
        public static bool TryReadHeader(byte[] data, out long worldUid, out long lastJournalSeq, out string error)
        {
            worldUid = 0;
            lastJournalSeq = 0;
            // The whole snapshot is decoded, so a file with a bad CRC or a bad body fails here
            // too.
            if (!TryDecodeSnapshot(data, out SnapshotData s, out error)) return false;
            worldUid = s.WorldUid;
            lastJournalSeq = s.LastJournalSeq;
            return true;
        }

        /// <summary>Rebuild a working model from a decoded snapshot, each store loaded
        /// from a copy.</summary>
        public static StoreModel ToModel(SnapshotData s)
        {
            var m = new StoreModel { Rev = s.Rev, LastSeq = s.LastJournalSeq };
            foreach (StoreInfo st in s.Stores) m.LoadStore(st.Copy());
            foreach (StoredItem it in s.Items) m.LoadItem(it);
            // These values are only ever raised, never lowered. A value already higher after the
            // stores and items load is kept.
            if (s.NextItemId > m.NextItemId) m.NextItemId = s.NextItemId;
            if (s.NextStoreId > m.NextStoreId) m.NextStoreId = s.NextStoreId;
            foreach (Outcome o in s.Outcomes) m.LoadOutcome(o);
            return m;
        }

        // ---- Store pieces ------------------------------------------------

        private static void WriteStore(BinaryWriter w, StoreInfo st)
        {
            w.Write(st.Id);
            // Shared and None bindings write nothing after the kind byte.
            w.Write((byte)st.Binding.Kind);
            switch (st.Binding.Kind)
            {
                case BindingKind.Ward:
                    WardKey k = st.Binding.Ward;
                    w.Write(k.Prefab);
                    w.Write(k.Creator);
                    w.Write(k.Qx);
                    w.Write(k.Qy);
                    w.Write(k.Qz);
                    w.Write(st.WardX);
                    w.Write(st.WardY);
                    w.Write(st.WardZ);
                    break;
                case BindingKind.Player:
                    w.Write(st.Binding.PlayerId);
                    break;
            }
            w.Write(st.Owner);
            w.Write(st.OwnerName ?? "");
            w.Write(st.CreatedAt);
            w.Write(st.BoundSeq);
            w.Write(st.Tier);
            w.Write(st.Rev);
            w.Write(st.HistoryTotal);
            // The count goes out as 16 bits, and ReadStore refuses more than 100 entries.
            w.Write((ushort)st.History.Count);
            foreach (HistoryEntry h in st.History) WriteHistory(w, h);
        }

        private static StoreInfo ReadStore(BinaryReader r)
        {
            var st = new StoreInfo { Id = r.ReadUInt32() };
            byte kind = r.ReadByte();
            switch ((BindingKind)kind)
            {
                case BindingKind.Shared:
                    st.Binding = StoreBinding.Shared;
                    break;
                case BindingKind.Ward:
                    // C# evaluates arguments left to right, so the five reads follow the file
                    // order of prefab, creator, qx, qy, qz.
                    st.Binding = StoreBinding.ForWard(new WardKey(r.ReadInt32(), r.ReadInt64(),
                        r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
                    st.WardX = r.ReadSingle();
                    st.WardY = r.ReadSingle();
                    st.WardZ = r.ReadSingle();
                    break;
                case BindingKind.Player:
                    st.Binding = StoreBinding.ForPlayer(r.ReadInt64());
                    break;
                case BindingKind.None:
                    st.Binding = StoreBinding.None;
                    break;
                default:
                    throw new InvalidDataException($"store {st.Id}: binding kind {kind} unknown");
            }
            st.Owner = r.ReadInt64();
            st.OwnerName = r.ReadString();
            st.CreatedAt = r.ReadInt64();
            st.BoundSeq = r.ReadInt64();
            st.Tier = r.ReadInt32();
            st.Rev = r.ReadInt64();
            // The file puts the total before the entries, but it can only be assigned once they
            // are added.
            long total = r.ReadInt64();
            int count = r.ReadUInt16();
            if (count > HistoryEntry.Max)
                throw new InvalidDataException($"store {st.Id}: {count} History entries, more than {HistoryEntry.Max}");
            for (int i = 0; i < count; i++) st.History.Add(ReadHistory(r));
            st.HistoryTotal = total; // after the entries, which set it as a side effect
            return st;
        }

        /// <summary>What's wrong with a store list as it came off the disk, null if nothing
        /// is. Two stores in one can't be told apart, and two stores bound to one thing is a
        /// file the server's indexes can't both be right about.</summary>
        private static string CheckStores(List<StoreInfo> stores)
        {
            // A file whose list doesn't start with the shared store as id 0 is refused. Capture's
            // sort by id is what makes this hold for files written here.
            if (stores.Count == 0 || stores[0].Id != StoreModel.SharedId
                || stores[0].Binding.Kind != BindingKind.Shared) return "the stores section doesn't start with the shared store 0";
            var ids = new HashSet<uint>();
            var bound = new HashSet<StoreBinding>();
            foreach (StoreInfo st in stores)
            {
                if (!ids.Add(st.Id)) return $"store {st.Id} appears twice";
                if (st.Id != StoreModel.SharedId && st.Binding.Kind == BindingKind.Shared)
                    return $"store {st.Id} is bound as the shared store";
                if (st.Binding.Bindable && !bound.Add(st.Binding))
                    return $"store {st.Id}: {st.Binding} is bound twice";
            }
            return null;
        }

        /// <summary>A History entry as it goes to the disk and comes off it.</summary>
        public static void WriteHistory(BinaryWriter w, HistoryEntry h)
        {
            w.Write(h.Time);
            w.Write((byte)h.Kind);
            w.Write(h.PlayerId);
            w.Write(h.PlayerName ?? "");
            w.Write(h.ItemId);
            w.Write(h.PrefabHash);
            w.Write(h.Quality);
            w.Write(h.Rarity);
            w.Write(h.DisplayName ?? "");
            w.Write(h.Tier);
        }

        /// <summary>Kinds known here, by number. A kind from a newer Hoard fails as an
        /// enum value nowhere once it arrives: it converts, and every switch falls
        /// through. So it is checked at the edge, as every other protocol enum is.</summary>
        public static HistoryEntry ReadHistory(BinaryReader r)
        {
            var h = new HistoryEntry { Time = r.ReadInt64() };
            byte kind = r.ReadByte();
            if (kind < 1 || kind > 7) throw new InvalidDataException($"History kind {kind} unknown");
            h.Kind = (HistoryKind)kind;
            h.PlayerId = r.ReadInt64();
            h.PlayerName = r.ReadString();
            h.ItemId = r.ReadUInt64();
            h.PrefabHash = r.ReadInt32();
            h.Quality = r.ReadInt32();
            h.Rarity = r.ReadInt32();
            h.DisplayName = r.ReadString();
            h.Tier = r.ReadInt32();
            return h;
        }

        private static void WriteBytes(BinaryWriter w, byte[] b)
        {
            // -1 keeps null apart from an empty array. Item blobs never write it, because they are
            // written as empty when null. Hint rows and outcome blobs can.
            if (b == null) { w.Write(-1); return; }
            w.Write(b.Length);
            w.Write(b);
        }

        private static byte[] ReadBytes(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0) return null;
            byte[] b = r.ReadBytes(n);
            // BinaryReader.ReadBytes returns a short array at the end of the stream instead of
            // throwing, so the length is checked here.
            if (b.Length != n) throw new EndOfStreamException();
            return b;
        }

        // =================================================================
        // Journal: text form
        // =================================================================

        public static string OpName(EventKind k)
        {
            switch (k)
            {
                case EventKind.Put: return "PUT";
                case EventKind.Take: return "TAKE";
                case EventKind.Ack: return "ACK";
                case EventKind.Tier: return "TIER";
                case EventKind.Restore: return "RESTORE";
                case EventKind.Forget: return "FORGET";
                case EventKind.Reject: return "REJECT";
                case EventKind.Bind: return "BIND";
                default: return "?" + (byte)k;
            }
        }

        public static bool TryParseOp(string s, out EventKind k)
        {
            switch (s)
            {
                case "PUT": k = EventKind.Put; return true;
                case "TAKE": k = EventKind.Take; return true;
                case "ACK": k = EventKind.Ack; return true;
                case "TIER": k = EventKind.Tier; return true;
                case "RESTORE": k = EventKind.Restore; return true;
                case "FORGET": k = EventKind.Forget; return true;
                case "REJECT": k = EventKind.Reject; return true;
                case "BIND": k = EventKind.Bind; return true;
                default: k = 0; return false;
            }
        }

        /// <summary>What a request was; NONE for an event with no request behind it, a
        /// number for a kind without a name.</summary>
        public static string OpKindName(OpKind k)
        {
            switch (k)
            {
                case OpKind.None: return "NONE";
                case OpKind.Put: return "PUT";
                case OpKind.Take: return "TAKE";
                case OpKind.Upgrade: return "UPGRADE";
                case OpKind.Restore: return "RESTORE";
                case OpKind.Claim: return "CLAIM";
                default: return ((byte)k).ToString(CultureInfo.InvariantCulture);
            }
        }

        public static bool TryParseOpKind(string s, out OpKind k)
        {
            switch (s)
            {
                case "NONE": k = OpKind.None; return true;
                case "PUT": k = OpKind.Put; return true;
                case "TAKE": k = OpKind.Take; return true;
                case "UPGRADE": k = OpKind.Upgrade; return true;
                case "RESTORE": k = OpKind.Restore; return true;
                case "CLAIM": k = OpKind.Claim; return true;
                default:
                    // Numeric, on 8 bits: what OpKindName writes for a kind without a name.
                    if (byte.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out byte n)) { k = (OpKind)n; return true; }
                    break;
            }
            k = OpKind.None;
            return false;
        }

        /// <summary>UTC, millisecond resolution, what a person reads.</summary>
        public static string Iso(long unixMs)
        {
            // Millisecond resolution, as in this example: 0 formats as "1970-01-01T00:00:00.000Z".
            DateTime t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(unixMs);
            return t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        public static bool TryParseIso(string s, out long unixMs)
        {
            unixMs = 0;
            // The 'Z' is a literal in the pattern. Without AssumeUniversal the result would have
            // an unspecified kind; with these flags it is UTC.
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime t))
                return false;
            unixMs = (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return true;
        }

        /// <summary>One event as one text line, '\n'-terminated and '\n'-free.
        ///
        /// A batch is a run of events logged together, one line each. Every line before
        /// the batch's last carries "end=", the batch's last seq; a line without it ends
        /// its batch, which is every batch that is one event.</summary>
        public static string EncodeLine(JournalEvent e, long batchEnd)
        {
            // Base64 takes 4 characters per 3 bytes, so a 300-byte blob adds room for 400
            // characters.
            var sb = new StringBuilder(256 + (e.Blob?.Length ?? 0) * 4 / 3 + (e.HintRow?.Length ?? 0) * 4 / 3);
            sb.Append(e.Seq.ToString(CultureInfo.InvariantCulture)).Append('\t');
            sb.Append(Iso(e.Time)).Append('\t');
            sb.Append(OpName(e.Kind)).Append('\t');
            sb.Append(e.PlayerId.ToString(CultureInfo.InvariantCulture)).Append('\t');
            sb.Append(Escape(e.PlayerName ?? "")).Append('\t');
            // Hex with no prefix, which AllowHexSpecifier reads back.
            sb.Append(e.ReqId.ToString("x", CultureInfo.InvariantCulture)).Append('\t');
            sb.Append(e.ItemId.ToString(CultureInfo.InvariantCulture)).Append('\t');
            sb.Append(e.Blob == null ? "-" : Convert.ToBase64String(e.Blob)).Append('\t');
            sb.Append(e.HintRow == null ? "-" : Convert.ToBase64String(e.HintRow)).Append('\t');
            var extras = new List<string>();
            if (e.Kind == EventKind.Tier) extras.Add("tier=" + e.Tier.ToString(CultureInfo.InvariantCulture));
            // A REJECT always carries op=, even NONE. Other events carry it only when they have a
            // request kind.
            if (e.Kind == EventKind.Reject || !e.Op.Equals(OpKind.None))
                extras.Add("op=" + OpKindName(e.Op));
            if (!string.IsNullOrEmpty(e.Reason)) extras.Add("reason=" + Escape(e.Reason, true));
            // No st= means the shared store. The decoder leaves StoreId as a new JournalEvent has
            // it.
            if (e.StoreId != StoreModel.SharedId) extras.Add("st=" + e.StoreId.ToString(CultureInfo.InvariantCulture));
            if (e.Kind == EventKind.Bind)
            {
                extras.Add("bk=" + BindKindName(e.BindKind));
                extras.Add("bind=" + BindingText(e.Binding));
                if (e.Binding.Kind == BindingKind.Ward)
                    extras.Add("wp=" + F(e.WardX) + "," + F(e.WardY) + "," + F(e.WardZ));
                extras.Add("own=" + e.Owner.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(e.OwnerName)) extras.Add("on=" + Escape(e.OwnerName, true));
                if (e.PrevTag != 0) extras.Add("pk=" + e.PrevTag.ToString("x", CultureInfo.InvariantCulture));
            }
            if (batchEnd > e.Seq) extras.Add("end=" + batchEnd.ToString(CultureInfo.InvariantCulture));
            sb.Append(string.Join(";", extras.ToArray()));
            string body = sb.ToString();
            // The CRC covers the UTF-8 bytes of the body only. It excludes the separating tab and
            // the newline.
            uint crc = Crc32.Compute(Utf8.GetBytes(body));
            return body + "\t" + crc.ToString("x8", CultureInfo.InvariantCulture) + "\n";
        }

        /// <summary>Parse one journal event line. Returns false with `error` set if the
        /// line is torn (bad CRC / malformed) - callers treat that as end-of-log, not an
        /// error. <paramref name="batchEnd"/> is what the event's "end" says: the seq of
        /// the last event in its batch, the event's own seq when it has no "end", which is
        /// every batch that is one event.</summary>
        public static bool TryDecodeLine(string line, out JournalEvent e, out long batchEnd, out string error)
        {
            e = new JournalEvent();
            batchEnd = 0;
            error = "";
            if (line == null) { error = "null line"; return false; }
            // The last tab separates the CRC. Free text never holds a raw tab once Escape has run,
            // so no tab after it can belong to the body.
            int crcSep = line.LastIndexOf('\t');
            if (crcSep < 0) { error = "no fields"; return false; }
            string body = line.Substring(0, crcSep);
            string crcHex = line.Substring(crcSep + 1);
            // "x8" always writes 8 digits, but AllowHexSpecifier also takes fewer. The length test
            // refuses a shortened CRC field.
            if (!uint.TryParse(crcHex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint storedCrc)
                || crcHex.Length != 8)
            { error = "no CRC"; return false; }
            uint computedCrc = Crc32.Compute(Utf8.GetBytes(body));
            if (storedCrc != computedCrc)
            { error = $"CRC mismatch (line says {storedCrc:x8}, computed {computedCrc:x8})"; return false; }

            string[] f = body.Split('\t');
            // The 10 body fields plus the CRC make the 11 fields a line has.
            if (f.Length != 10) { error = $"{f.Length + 1} fields, expected 11"; return false; }
            try
            {
                // NumberStyles.None allows digits only: no sign, no spaces. Seq, item id, end and
                // st are therefore never negative.
                e.Seq = long.Parse(f[0], NumberStyles.None, CultureInfo.InvariantCulture);
                if (!TryParseIso(f[1], out e.Time)) throw new FormatException("bad time " + f[1]);
                if (!TryParseOp(f[2], out e.Kind)) throw new FormatException("bad op " + f[2]);
                e.PlayerId = long.Parse(f[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                e.PlayerName = Unescape(f[4]);
                e.ReqId = ulong.Parse(f[5], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                e.ItemId = ulong.Parse(f[6], NumberStyles.None, CultureInfo.InvariantCulture);
                e.Blob = f[7] == "-" ? null : Convert.FromBase64String(f[7]);
                e.HintRow = f[8] == "-" ? null : Convert.FromBase64String(f[8]);
                // The default is the event's own seq. A line without end= is the last of its
                // batch.
                batchEnd = e.Seq;
                bool bk = false, bind = false, own = false;
                // Keys not named below are skipped. A repeated key keeps its last value.
                foreach (string extra in SplitExtra(f[9]))
                {
                    int eq = extra.IndexOf('=');
                    // This refuses a part with no '=' and a part with an empty key.
                    if (eq <= 0) throw new FormatException("bad extra " + extra);
                    string key = extra.Substring(0, eq), val = extra.Substring(eq + 1);
                    switch (key)
                    {
                        case "tier": e.Tier = int.Parse(val, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); break;
                        case "op": if (!TryParseOpKind(val, out e.Op)) throw new FormatException("bad op kind " + val); break;
                        // Values are unescaped only after the split on ';' is done, so an escaped
                        // ';' inside a reason or name comes back whole.
                        case "reason": e.Reason = Unescape(val); break;
                        case "end": batchEnd = long.Parse(val, NumberStyles.None, CultureInfo.InvariantCulture); break;
                        case "st": e.StoreId = uint.Parse(val, NumberStyles.None, CultureInfo.InvariantCulture); break;
                        case "bk":
                            if (!TryParseBindKind(val, out e.BindKind)) throw new FormatException("bad bind kind " + val);
                            bk = true; break;
                        case "bind":
                            if (!TryParseBinding(val, out e.Binding)) throw new FormatException("bad binding " + val);
                            bind = true; break;
                        case "wp":
                            string[] wp = val.Split(',');
                            if (wp.Length != 3) throw new FormatException("bad ward position " + val);
                            e.WardX = ParseF(wp[0]); e.WardY = ParseF(wp[1]); e.WardZ = ParseF(wp[2]);
                            break;
                        case "own": e.Owner = long.Parse(val, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); own = true; break;
                        case "on": e.OwnerName = Unescape(val); break;
                        case "pk": e.PrevTag = ulong.Parse(val, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture); break;
                    }
                }
                // An end= below the line's own seq can't close a batch that contains the line.
                if (batchEnd < e.Seq) throw new FormatException($"batch end {batchEnd} before seq {e.Seq}");
                // wp=, on= and pk= are optional on a BIND, and they stay at their defaults when
                // absent.
                if (e.Kind == EventKind.Bind && !(bk && bind && own))
                    throw new FormatException("a BIND without bk=, bind= or own=");
                return true;
            }
            catch (Exception ex)
            {
                error = "bad field (" + ex.GetType().Name + ": " + ex.Message + ")";
                return false;
            }
        }

        /// <summary>The journal header, with the current version unless
        /// <paramref name="version"/> names another.</summary>
        public static string EncodeHeader(long worldUid, long prevSeq, int version = 0)
        {
            // A version of 0 or below writes the current one. Passing 1 writes a v1 header.
            string v = version > 0 ? version.ToString(CultureInfo.InvariantCulture) : JournalVersion;
            string head = JournalMagic + "\t" + v
                + "\t" + worldUid.ToString(CultureInfo.InvariantCulture) + "\t" + prevSeq.ToString(CultureInfo.InvariantCulture);
            return head + "\t" + Crc32.Compute(Utf8.GetBytes(head)).ToString("x8", CultureInfo.InvariantCulture) + "\n";
        }

        /// <summary>Does this line start with the journal magic. A prefix check only; the
        /// header itself is checked by TryDecodeHeader.</summary>
        public static bool IsHeaderLine(string line) => line != null && line.StartsWith(JournalMagic, StringComparison.Ordinal);

        public static bool TryDecodeHeader(string line, out long worldUid, out long prevSeq, out string error) =>
            TryDecodeHeader(line, out worldUid, out prevSeq, out error, out _);

        /// <summary>Decodes a journal header, any version this Hoard writes or reads,
        /// saying when the line names a newer one - written by a later Hoard.</summary>
        public static bool TryDecodeHeader(string line, out long worldUid, out long prevSeq,
            out string error, out bool newer) =>
            TryDecodeHeader(line, out worldUid, out prevSeq, out error, out newer, out _);

        public static bool TryDecodeHeader(string line, out long worldUid, out long prevSeq,
            out string error, out bool newer, out int version)
        {
            worldUid = 0;
            prevSeq = 0;
            error = "";
            newer = false;
            version = 0;
            int current = int.Parse(JournalVersion, CultureInfo.InvariantCulture);
            string[] f = (line ?? "").Split('\t');
            // The newer test comes before the field count and the CRC, so a later header with a
            // different shape still reports newer rather than "not a journal header".
            if (f.Length >= 2 && f[0] == JournalMagic
                && int.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out int v)
                && v > current)
            {
                newer = true;
                error = "journal version " + v + " is newer than this Hoard reads (" + JournalVersion
                    + "): written by a later version of Hoard";
                return false;
            }
            if (f.Length != 5 || f[0] != JournalMagic) { error = "not a journal header"; return false; }
            // The version is compared as a string, so "02" is refused here even though it parses
            // to 2 and so passed the newer test.
            if (f[1] != JournalVersion && f[1] != JournalVersionV1.ToString(CultureInfo.InvariantCulture))
            { error = "journal version " + f[1] + " is not one this Hoard reads (" + JournalVersionV1
                + " or " + JournalVersion + ")"; return false; }
            version = int.Parse(f[1], NumberStyles.None, CultureInfo.InvariantCulture);
            // The CRC covers the first four fields joined by tabs, just as EncodeHeader wrote
            // them.
            string head = string.Join("\t", f, 0, 4);
            if (!uint.TryParse(f[4], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint crc)
                || crc != Crc32.Compute(Utf8.GetBytes(head))) { error = "header CRC mismatch"; return false; }
            // worldUid can be negative. prevSeq takes digits only.
            if (!long.TryParse(f[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out worldUid)
                || !long.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out prevSeq))
            { error = "bad header field"; return false; }
            return true;
        }

        public static string Describe(JournalEvent e)
        {
            var sb = new StringBuilder();
            // This is for a person to read. Nothing here is parsed back.
            sb.Append('#').Append(e.Seq).Append(' ').Append(Iso(e.Time)).Append(' ').Append(OpName(e.Kind));
            sb.Append(" player ").Append(e.PlayerId);
            if (!string.IsNullOrEmpty(e.PlayerName)) sb.Append(" \"").Append(e.PlayerName).Append('"');
            sb.Append(" req ").Append(e.ReqId.ToString("x", CultureInfo.InvariantCulture));
            if (e.ItemId != 0) sb.Append(" item ").Append(e.ItemId);
            // A BIND always shows its store, even store 0.
            if (e.StoreId != StoreModel.SharedId || e.Kind == EventKind.Bind) sb.Append(" store ").Append(e.StoreId);
            if (e.Kind == EventKind.Bind)
            {
                sb.Append(' ').Append(BindKindName(e.BindKind)).Append(" -> ").Append(e.Binding)
                  .Append(" owner ").Append(e.Owner);
                if (!string.IsNullOrEmpty(e.OwnerName)) sb.Append(" \"").Append(e.OwnerName).Append('"');
                if (e.PrevTag != 0) sb.Append(" (was ").Append(e.PrevTag.ToString("x", CultureInfo.InvariantCulture)).Append(')');
            }
            if (e.Kind == EventKind.Tier) sb.Append(" tier ").Append(e.Tier);
            if (e.Kind == EventKind.Reject) sb.Append(" op ").Append(OpKindName(e.Op));
            if (!string.IsNullOrEmpty(e.Reason)) sb.Append(" reason ").Append(e.Reason);
            if (e.Blob != null) sb.Append(" (").Append(e.Blob.Length).Append(" B item)");
            return sb.ToString();
        }

        public static string BindKindName(BindKind k)
        {
            switch (k)
            {
                case BindKind.New: return "new";
                case BindKind.Claim: return "claim";
                case BindKind.Reattach: return "reattach";
                default: return ((byte)k).ToString(CultureInfo.InvariantCulture);
            }
        }

        public static bool TryParseBindKind(string s, out BindKind k)
        {
            switch (s)
            {
                case "new": k = BindKind.New; return true;
                case "claim": k = BindKind.Claim; return true;
                case "reattach": k = BindKind.Reattach; return true;
                default: k = 0; return false;
            }
        }

        /// <summary>The binding as it goes in a journal line: 'n', 's', 'p:&lt;id&gt;',
        /// 'w:&lt;prefab&gt;,&lt;creator&gt;,&lt;qx&gt;,&lt;qy&gt;,&lt;qz&gt;'.</summary>
        public static string BindingText(StoreBinding b)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            switch (b.Kind)
            {
                case BindingKind.Ward:
                    return "w:" + b.Ward.Prefab.ToString(c) + "," + b.Ward.Creator.ToString(c) + ","
                        + b.Ward.Qx.ToString(c) + "," + b.Ward.Qy.ToString(c) + "," + b.Ward.Qz.ToString(c);
                case BindingKind.Player: return "p:" + b.PlayerId.ToString(c);
                case BindingKind.Shared: return "s";
                default: return "n";
            }
        }

        public static bool TryParseBinding(string s, out StoreBinding b)
        {
            b = StoreBinding.None;
            CultureInfo c = CultureInfo.InvariantCulture;
            NumberStyles ns = NumberStyles.AllowLeadingSign;
            if (s == "s") { b = StoreBinding.Shared; return true; }
            // "n" is None, the value b was given above.
            if (s == "n") return true;
            if (s.StartsWith("p:", StringComparison.Ordinal))
            {
                if (!long.TryParse(s.Substring(2), ns, c, out long id)) return false;
                b = StoreBinding.ForPlayer(id);
                return true;
            }
            if (!s.StartsWith("w:", StringComparison.Ordinal)) return false;
            string[] f = s.Substring(2).Split(',');
            // All five ward fields must be present and numeric, otherwise the binding fails to
            // parse.
            if (f.Length != 5 || !int.TryParse(f[0], ns, c, out int prefab)
                || !long.TryParse(f[1], ns, c, out long creator)
                || !int.TryParse(f[2], ns, c, out int qx) || !int.TryParse(f[3], ns, c, out int qy)
                || !int.TryParse(f[4], ns, c, out int qz)) return false;
            b = StoreBinding.ForWard(new WardKey(prefab, creator, qx, qy, qz));
            return true;
        }

        /// <summary>
        /// 9 significant digits are enough for a float to parse back to the same bits.
        /// </summary>
        private static string F(float v) => v.ToString("G9", CultureInfo.InvariantCulture);
        private static float ParseF(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>An item as it goes in an export file and comes out: the store it was in,
        /// its id, and its item_data bytes, one item per line.</summary>
        public static string ExportLine(uint storeId, ulong itemId, byte[] blob) =>
            storeId.ToString(CultureInfo.InvariantCulture) + "\t" + itemId.ToString(CultureInfo.InvariantCulture)
                + "\t" + Convert.ToBase64String(blob ?? Array.Empty<byte>());

        public static bool TryParseExportLine(string line, out uint storeId, out ulong itemId, out byte[] blob)
        {
            storeId = 0;
            itemId = 0;
            blob = Array.Empty<byte>();
            // An empty third field decodes to an empty blob. ExportLine writes it that way for a
            // null blob.
            string[] f = (line ?? "").Split('\t');
            if (f.Length != 3
                || !uint.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out storeId)
                || !ulong.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out itemId)) return false;
            // Convert.FromBase64String throws FormatException on bad input, so a bad blob makes
            // the line fail to parse.
            try { blob = Convert.FromBase64String(f[2]); return true; }
            catch (FormatException) { return false; }
        }

        // ---- escaping: reason and name are free text, so no raw tabs/newlines ---
        // ';' is escaped only in the extra field, which is where it's the separator.

        public static string Escape(string s, bool extra = false)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    // ';' becomes "\s" rather than "\;" because SplitExtra cuts the extra field on
                    // ';' before anything is unescaped; an escaped "\;" would still hold a ';' and
                    // be cut apart.
                    case ';' when extra: sb.Append("\\s"); break;
                    case '\\': sb.Append("\\\\"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static string Unescape(string s)
        {
            // A string with no backslash comes back unchanged, and null comes back as "".
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the very end is kept as it is.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                // After a backslash any other character stands for itself, so "\\\\" gives one
                // backslash.
                sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n == 's' ? ';' : n);
            }
            return sb.ToString();
        }

        /// <summary>Split "a=1;b=2" into parts, skipping empties (a regex split would need
        /// its own escaping story; this is small).</summary>
        private static IEnumerable<string> SplitExtra(string s)
        {
            if (string.IsNullOrEmpty(s)) yield break;
            // Empty parts are dropped, so an empty extra field or ";;" yields nothing.
            foreach (string p in s.Split(';')) if (p.Length > 0) yield return p;
        }
    }
}
