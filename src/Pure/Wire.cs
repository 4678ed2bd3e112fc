/*
 * Defines reply messages and the codec that turns each message into a byte frame and back. Encode
 * writes a one-byte MsgType, then the message's fields in a fixed order per type. Decode reads the
 * type byte and rebuilds the matching message field by field in that same order. It rejects
 * unknown types, undefined enum bytes, counts larger than the remaining bytes could hold, and any
 * bytes left over. Counts and blob lengths are 32-bit prefixes, strings use BinaryWriter's
 * length-prefixed UTF-8, and enums travel as single bytes, so each Encode case and its Decode case
 * must change together.
 */
using System;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// Reply carrying one QueryResult per asked request id. On the wire each result is ReqId, Op
    /// byte, State byte, ItemId and Reason, which comes to at least 19 bytes.
    /// </summary>
    public sealed class QueryRespMsg : Msg
    {
        public override MsgType Type => MsgType.QueryResp;

        /// <summary>
        /// Starts empty rather than null, so a freshly built reply encodes as a zero count.
        /// </summary>
        public QueryResult[] Results = Array.Empty<QueryResult>();
    }

    /// <summary>
    /// One answer inside a ConfirmRespMsg: an 8-byte ReqId plus a 1-byte Ok, which is the 9 bytes
    /// Decode requires per entry.
    /// </summary>
    public sealed class ConfirmResult
    {
        public ulong ReqId;
        public bool Ok;
    }

    public sealed class ConfirmRespMsg : Msg
    {
        public override MsgType Type => MsgType.ConfirmResp;

        public ConfirmResult[] Results = Array.Empty<ConfirmResult>();
    }

    /// <summary>
    /// Wire order is ReqId, Ok, NewTier, Reason, which matches the declaration order of the fields
    /// here.
    /// </summary>
    public sealed class UpgradeRespMsg : Msg
    {
        public ulong ReqId;
        public bool Ok;
        public int NewTier;

        public override MsgType Type => MsgType.UpgradeResp;

        /// <summary>
        /// Encode substitutes an empty string for null, and ReadString never yields null, so a
        /// decoded reply always has a non-null Reason.
        /// </summary>
        public string Reason = "";
    }

    public sealed class ClaimRespMsg : Msg
    {
        public ulong ReqId;
        public bool Ok;

        public override MsgType Type => MsgType.ClaimResp;

        public string Reason = "";
    }

    /// <summary>
    /// Total is written as its own 64-bit value ahead of the entry count, and the codec does not
    /// relate it to Entries.Length.
    /// </summary>
    public sealed class HistoryRespMsg : Msg
    {
        public ulong Token;
        public long Total;

        public override MsgType Type => MsgType.HistoryResp;

        public HistoryEntry[] Entries = Array.Empty<HistoryEntry>();
    }

    /// <summary>
    /// The load-bearing half of the protocol. A decode that disagrees with the encode
    /// desynchronises the framing for the rest of the connection; a decode that accepts a
    /// hostile length lets one bad frame allocate 2 GB.
    /// </summary>
    public static class MessageCodec
    {
        /// <remarks>
        /// Throwing on invalid UTF-8 means a corrupt row aborts the encode loudly rather than
        /// being silently mangled.
        /// </remarks>
        private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        #region Encode

        /// <summary>Writes a message with no length prefix.</summary>
        public static byte[] Encode(Msg msg)
        {
            // A null message throws here, before any stream is created.
            if (msg == null) throw new ArgumentNullException(nameof(msg));

            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Utf8, leaveOpen: true))
            {
                // The type byte comes first so Decode can choose the case. No length prefix is
                // written, so separating frames is up to whoever sends them.
                w.Write((byte)msg.Type);
                switch (msg)
                {
                    // Hello and Close carry no fields, so their frames are exactly one byte long.
                    case HelloMsg _:
                        break;

                    // Wire order: 12-byte PieceRef, then int32 epoch, int64 rev, uint64 token,
                    // int64 store id and uint32 Seq, which is the order Decode reads them.
                    case OpenMsg m:
                        Write(w, m.Vault);
                        w.Write(m.CachedEpoch);
                        w.Write(m.CachedRev);
                        w.Write(m.CachedToken);
                        w.Write(m.CachedStoreId);
                        w.Write(m.Seq);
                        break;

                    case CloseMsg _:
                        break;

                    // Written as a 32-bit count followed by 8 bytes per id; a null array goes out
                    // as count 0.
                    case DetailMsg m:
                        WriteIds(w, m.ItemIds);
                        break;

                    case TakeMsg m:
                        w.Write(m.ReqId);
                        w.Write(m.ItemId);
                        Write(w, m.Vault);
                        w.Write(m.Token);
                        break;

                    // Each entry is ReqId plus two length-prefixed blobs, at least 16 bytes, which
                    // matches Decode's per-entry minimum. The Token follows all entries, so Decode
                    // reads it only after the loop.
                    case PutMsg m:
                        Write(w, m.Vault);
                        w.Write(m.Entries.Length);
                        foreach (var e in m.Entries)
                        {
                            w.Write(e.ReqId);
                            WriteBytes(w, e.Blob);
                            WriteBytes(w, e.HintRow);
                        }
                        w.Write(m.Token);
                        break;

                    // These four message kinds share one body layout: a count and 8-byte request
                    // ids.
                    case AckMsg m: WriteIds(w, m.ReqIds); break;
                    case QueryMsg m: WriteIds(w, m.ReqIds); break;
                    case ConfirmMsg m: WriteIds(w, m.ReqIds); break;
                    case ForgetMsg m: WriteIds(w, m.ReqIds); break;

                    case UpgradeMsg m:
                        w.Write(m.ReqId);
                        w.Write(m.FromTier);
                        Write(w, m.Vault);
                        w.Write(m.Token);
                        break;

                    case ClaimMsg m:
                        w.Write(m.ReqId);
                        Write(w, m.Vault);
                        w.Write(m.Token);
                        w.Write(m.StoreId);
                        break;

                    case HistoryMsg m:
                        Write(w, m.Vault);
                        w.Write(m.Token);
                        break;

                    // Field order here is not the same as for IndexDeltaMsg: HistoryTotal comes
                    // after WardOff here but before Kind there. Each Decode case mirrors its own
                    // encoder, so a reorder has to be done in both places.
                    case IndexMsg m:
                        w.Write(m.Epoch);
                        w.Write(m.Rev);
                        w.Write(m.Tier);
                        w.Write(m.Capacity);
                        WriteBytes(w, m.Rows);
                        w.Write(m.Token);
                        w.Write(m.StoreId);
                        w.Write((byte)m.Kind);
                        w.Write(m.OwnerName ?? "");
                        w.Write(m.WardOff);
                        w.Write(m.HistoryTotal);
                        // A null Claimable array is sent as zero entries. Each entry is
                        // 4+4+4+8+4+4+1 = 29 bytes, the minimum Decode checks per entry.
                        var claimable = m.Claimable ?? Array.Empty<ClaimableStore>();
                        w.Write(claimable.Length);
                        foreach (var c in claimable)
                        {
                            w.Write(c.StoreId);
                            w.Write(c.Items);
                            w.Write(c.Tier);
                            w.Write(c.LastActivity);
                            w.Write(c.X);
                            w.Write(c.Z);
                            // Enums are written as one byte, and Decode's ReadEnum rejects any
                            // byte that is not a defined value.
                            w.Write((byte)c.State);
                        }
                        Write(w, m.Vault);
                        w.Write(m.OpenSeq);
                        break;

                    // Added is an opaque length-prefixed blob, while Removed is a list of 8-byte
                    // ids.
                    case IndexDeltaMsg m:
                        w.Write(m.Epoch);
                        w.Write(m.FromRev);
                        w.Write(m.ToRev);
                        w.Write(m.Tier);
                        w.Write(m.Capacity);
                        WriteBytes(w, m.Added);
                        WriteIds(w, m.Removed);
                        w.Write(m.Token);
                        w.Write(m.StoreId);
                        w.Write(m.HistoryTotal);
                        w.Write((byte)m.Kind);
                        w.Write(m.OwnerName ?? "");
                        w.Write(m.WardOff);
                        Write(w, m.Vault);
                        w.Write(m.OpenSeq);
                        break;

                    case OpenRefusedMsg m:
                        // A null reason is sent as an empty string, so it decodes back as ""
                        // rather than null.
                        w.Write(m.Reason ?? "");
                        Write(w, m.Vault);
                        w.Write(m.OpenSeq);
                        break;

                    // Each item is an 8-byte id plus a length-prefixed blob, at least 12 bytes.
                    case DetailRespMsg m:
                        w.Write(m.Items.Length);
                        foreach (var it in m.Items)
                        {
                            w.Write(it.ItemId);
                            WriteBytes(w, it.Blob);
                        }
                        break;

                    case GrantedMsg m:
                        w.Write(m.ReqId);
                        w.Write(m.ItemId);
                        w.Write((byte)m.Op);
                        WriteBytes(w, m.Blob);
                        break;

                    case RefusedMsg m:
                        w.Write(m.ReqId);
                        w.Write(m.Reason ?? "");
                        break;

                    // Each result is 8 ReqId + 1 Accepted + 8 ItemId + at least one string-length
                    // byte, which gives Decode's minimum of 18.
                    case PutResultMsg m:
                        w.Write(m.Results.Length);
                        foreach (var r in m.Results)
                        {
                            w.Write(r.ReqId);
                            w.Write(r.Accepted);
                            w.Write(r.ItemId);
                            w.Write(r.Reason ?? "");
                        }
                        break;

                    // Per result: 8 + 1 + 1 + 8 + at least one string-length byte = 19, matching
                    // Decode.
                    case QueryRespMsg m:
                        w.Write(m.Results.Length);
                        foreach (var r in m.Results)
                        {
                            w.Write(r.ReqId);
                            w.Write((byte)r.Op);
                            w.Write((byte)r.State);
                            w.Write(r.ItemId);
                            w.Write(r.Reason ?? "");
                        }
                        break;

                    case ConfirmRespMsg m:
                        w.Write(m.Results.Length);
                        foreach (var r in m.Results)
                        {
                            w.Write(r.ReqId);
                            w.Write(r.Ok);
                        }
                        break;

                    case UpgradeRespMsg m:
                        w.Write(m.ReqId);
                        w.Write(m.Ok);
                        w.Write(m.NewTier);
                        w.Write(m.Reason ?? "");
                        break;

                    case ClaimRespMsg m:
                        w.Write(m.ReqId);
                        w.Write(m.Ok);
                        w.Write(m.Reason ?? "");
                        break;

                    // Entries are serialised by StoreFormat.WriteHistory and read back by
                    // StoreFormat.ReadHistory, so this frame stays readable only while that pair
                    // agrees. A null array is sent as count 0.
                    case HistoryRespMsg m:
                        w.Write(m.Token);
                        w.Write(m.Total);
                        var entries = m.Entries ?? Array.Empty<HistoryEntry>();
                        w.Write(entries.Length);
                        foreach (var h in entries) StoreFormat.WriteHistory(w, h);
                        break;

                    // A message class with no case here throws before any bytes are returned,
                    // instead of producing a frame that holds only a type byte.
                    default:
                        throw new ArgumentException("no encoding for message type " + msg.GetType().Name, nameof(msg));
                }
                return ms.ToArray();
            }
        }

        #endregion
        #region Decode

        /// <summary>
        /// Accepts exactly one frame without a length prefix, as Encode produces. A frame that ends
        /// inside a fixed-size field surfaces as EndOfStreamException from BinaryReader.
        /// </summary>
        public static Msg Decode(byte[] data)
        {
            if (data == null || data.Length == 0) throw new InvalidDataException("empty message");

            using (var ms = new MemoryStream(data, writable: false))
            using (var r = new BinaryReader(ms, Utf8))
            {
                // Any byte casts to MsgType without error; an undefined value reaches the default
                // case and throws.
                var type = (MsgType)r.ReadByte();

                Msg msg;
                switch (type)
                {
                    case MsgType.Hello:
                        msg = new HelloMsg();
                        break;

                    case MsgType.Open:
                        msg = new OpenMsg
                        {
                            Vault = ReadPiece(r),
                            CachedEpoch = r.ReadInt32(),
                            CachedRev = r.ReadInt64(),
                            CachedToken = r.ReadUInt64(),
                            CachedStoreId = r.ReadInt64(),
                            Seq = r.ReadUInt32(),
                        };
                        break;

                    case MsgType.Close: msg = new CloseMsg(); break;
                    case MsgType.Detail: msg = new DetailMsg { ItemIds = ReadIds(r) }; break;

                    case MsgType.Take:
                        msg = new TakeMsg
                        {
                            ReqId = r.ReadUInt64(),
                            ItemId = r.ReadUInt64(),
                            Vault = ReadPiece(r),
                            Token = r.ReadUInt64(),
                        };
                        break;

                    // The braces give n, vault and entries their own scope, so the other cases can
                    // reuse those names.
                    case MsgType.Put:
                        {
                            var vault = ReadPiece(r);
                            // Minimum per entry is 8 ReqId + 4 + 4 for the two blob length
                            // prefixes, even when both blobs are empty.
                            var n = ReadCount(r, minItemBytes: 16);
                            var entries = new PutEntry[n];
                            for (var i = 0; i < n; i++)
                                entries[i] = new PutEntry
                                {
                                    ReqId = r.ReadUInt64(),
                                    Blob = ReadBytes(r),
                                    HintRow = ReadBytes(r),
                                };
                            // Token is read last because Encode writes it after every entry.
                            msg = new PutMsg { Vault = vault, Entries = entries, Token = r.ReadUInt64() };
                            break;
                        }

                    case MsgType.Ack: msg = new AckMsg { ReqIds = ReadIds(r) }; break;
                    case MsgType.Query: msg = new QueryMsg { ReqIds = ReadIds(r) }; break;
                    case MsgType.Confirm: msg = new ConfirmMsg { ReqIds = ReadIds(r) }; break;

                    case MsgType.Forget:
                        msg = new ForgetMsg { ReqIds = ReadIds(r) };
                        break;

                    case MsgType.Upgrade:
                        msg = new UpgradeMsg
                        {
                            ReqId = r.ReadUInt64(),
                            FromTier = r.ReadInt32(),
                            Vault = ReadPiece(r),
                            Token = r.ReadUInt64(),
                        };
                        break;

                    case MsgType.Claim:
                        msg = new ClaimMsg
                        {
                            ReqId = r.ReadUInt64(),
                            Vault = ReadPiece(r),
                            Token = r.ReadUInt64(),
                            StoreId = r.ReadUInt32(),
                        };
                        break;

                    case MsgType.History:
                        msg = new HistoryMsg { Vault = ReadPiece(r), Token = r.ReadUInt64() };
                        break;

                    case MsgType.Index:
                        {
                            // Object-initializer members are evaluated in textual order, so this
                            // list is the wire order and must follow the encoder exactly.
                            var m = new IndexMsg
                            {
                                Epoch = r.ReadInt32(),
                                Rev = r.ReadInt64(),
                                Tier = r.ReadInt32(),
                                Capacity = r.ReadInt32(),
                                Rows = ReadBytes(r),
                                Token = r.ReadUInt64(),
                                StoreId = r.ReadInt64(),
                                Kind = ReadEnum<ViewKind>(r),
                                OwnerName = r.ReadString(),
                                WardOff = r.ReadBoolean(),
                                HistoryTotal = r.ReadInt64(),
                            };
                            // Each claimable entry is 29 bytes: uint32, int32, int32, int64, two
                            // singles and one enum byte.
                            var nc = ReadCount(r, minItemBytes: 4 + 4 + 4 + 8 + 4 + 4 + 1);
                            var claimable = new ClaimableStore[nc];
                            for (var i = 0; i < nc; i++)
                                claimable[i] = new ClaimableStore
                                {
                                    StoreId = r.ReadUInt32(),
                                    Items = r.ReadInt32(),
                                    Tier = r.ReadInt32(),
                                    LastActivity = r.ReadInt64(),
                                    X = r.ReadSingle(),
                                    Z = r.ReadSingle(),
                                    State = ReadEnum<WardState>(r),
                                };
                            m.Claimable = claimable;
                            m.Vault = ReadPiece(r);
                            m.OpenSeq = r.ReadUInt32();
                            msg = m;
                            break;
                        }

                    case MsgType.IndexDelta:
                        // This order (HistoryTotal before Kind) matches the IndexDelta encoder and
                        // deliberately differs from the Index case above.
                        msg = new IndexDeltaMsg
                        {
                            Epoch = r.ReadInt32(),
                            FromRev = r.ReadInt64(),
                            ToRev = r.ReadInt64(),
                            Tier = r.ReadInt32(),
                            Capacity = r.ReadInt32(),
                            Added = ReadBytes(r),
                            Removed = ReadIds(r),
                            Token = r.ReadUInt64(),
                            StoreId = r.ReadInt64(),
                            HistoryTotal = r.ReadInt64(),
                            Kind = ReadEnum<ViewKind>(r),
                            OwnerName = r.ReadString(),
                            WardOff = r.ReadBoolean(),
                            Vault = ReadPiece(r),
                            OpenSeq = r.ReadUInt32(),
                        };
                        break;

                    case MsgType.OpenRefused:
                        msg = new OpenRefusedMsg { Reason = r.ReadString(), Vault = ReadPiece(r), OpenSeq = r.ReadUInt32() };
                        break;

                    case MsgType.DetailResp:
                        {
                            // Each item needs at least 8 bytes of id plus 4 bytes of blob length.
                            var n = ReadCount(r, minItemBytes: 12);
                            var items = new DetailItem[n];
                            for (var i = 0; i < n; i++)
                                items[i] = new DetailItem { ItemId = r.ReadUInt64(), Blob = ReadBytes(r) };
                            msg = new DetailRespMsg { Items = items };
                            break;
                        }

                    case MsgType.Granted:
                        msg = new GrantedMsg
                        {
                            ReqId = r.ReadUInt64(),
                            ItemId = r.ReadUInt64(),
                            Op = ReadEnum<OpKind>(r),
                            Blob = ReadBytes(r),
                        };
                        break;

                    case MsgType.Refused:
                        msg = new RefusedMsg { ReqId = r.ReadUInt64(), Reason = r.ReadString() };
                        break;

                    case MsgType.PutResult:
                        {
                            // Minimum per result is 8 + 1 + 8 + one string-length byte.
                            var n = ReadCount(r, minItemBytes: 18);
                            var results = new PutResult[n];
                            for (var i = 0; i < n; i++)
                                results[i] = new PutResult
                                {
                                    ReqId = r.ReadUInt64(),
                                    Accepted = r.ReadBoolean(),
                                    ItemId = r.ReadUInt64(),
                                    Reason = r.ReadString(),
                                };
                            msg = new PutResultMsg { Results = results };
                            break;
                        }

                    case MsgType.QueryResp:
                        {
                            // Minimum per result is 8 + 1 + 1 + 8 + one string-length byte.
                            var n = ReadCount(r, minItemBytes: 19);
                            var results = new QueryResult[n];
                            for (var i = 0; i < n; i++)
                                results[i] = new QueryResult
                                {
                                    ReqId = r.ReadUInt64(),
                                    Op = ReadEnum<OpKind>(r),
                                    State = ReadEnum<OutcomeState>(r),
                                    ItemId = r.ReadUInt64(),
                                    Reason = r.ReadString(),
                                };
                            msg = new QueryRespMsg { Results = results };
                            break;
                        }

                    case MsgType.ConfirmResp:
                        {
                            // Each result is exactly 8 bytes of ReqId plus 1 byte of Ok.
                            var n = ReadCount(r, minItemBytes: 9);
                            var results = new ConfirmResult[n];
                            for (var i = 0; i < n; i++)
                                results[i] = new ConfirmResult { ReqId = r.ReadUInt64(), Ok = r.ReadBoolean() };
                            msg = new ConfirmRespMsg { Results = results };
                            break;
                        }

                    case MsgType.UpgradeResp:
                        msg = new UpgradeRespMsg
                        {
                            ReqId = r.ReadUInt64(),
                            Ok = r.ReadBoolean(),
                            NewTier = r.ReadInt32(),
                            Reason = r.ReadString(),
                        };
                        break;

                    case MsgType.ClaimResp:
                        msg = new ClaimRespMsg
                        {
                            ReqId = r.ReadUInt64(),
                            Ok = r.ReadBoolean(),
                            Reason = r.ReadString(),
                        };
                        break;

                    case MsgType.HistoryResp:
                        {
                            var token = r.ReadUInt64();
                            var total = r.ReadInt64();
                            // This per-entry minimum must not exceed the smallest entry
                            // StoreFormat.WriteHistory can produce, or a valid frame would be
                            // refused.
                            var k = ReadCount(r, minItemBytes: 43);
                            var entries = new HistoryEntry[k];
                            for (var i = 0; i < k; i++) entries[i] = StoreFormat.ReadHistory(r);
                            msg = new HistoryRespMsg { Token = token, Total = total, Entries = entries };
                            break;
                        }

                    default:
                        throw new InvalidDataException("unknown message type " + (int)(byte)type);
                }

                // Leftover bytes mean Encode and Decode disagree on this type's layout, so the
                // frame is rejected instead of being half-read.
                if (ms.Position != ms.Length)
                    throw new InvalidDataException($"{type}: {ms.Length - ms.Position} trailing byte(s)");

                return msg;
            }
        }

        #endregion

        /// <summary>
        /// Must mirror ReadPiece: the user id is read back as an int64, then the id as a uint32, 12
        /// bytes in all.
        /// </summary>
        private static void Write(BinaryWriter w, PieceRef p)
        {
            w.Write(p.UserId);
            w.Write(p.Id);
        }

        private static PieceRef ReadPiece(BinaryReader r) => new PieceRef(r.ReadInt64(), r.ReadUInt32());

        /// <summary>
        /// A null array is written as an empty list, so on the far side it decodes as an empty
        /// array, not null.
        /// </summary>
        private static void WriteIds(BinaryWriter w, ulong[] ids)
        {
            if (ids == null) ids = Array.Empty<ulong>();
            w.Write(ids.Length);
            foreach (var id in ids) w.Write(id);
        }

        private static ulong[] ReadIds(BinaryReader r)
        {
            var n = ReadCount(r, minItemBytes: 8);
            var ids = new ulong[n];
            for (var i = 0; i < n; i++) ids[i] = r.ReadUInt64();
            return ids;
        }

        /// <summary>
        /// A null blob is written with length 0 and decodes as an empty array.
        /// </summary>
        private static void WriteBytes(BinaryWriter w, byte[] data)
        {
            if (data == null) data = Array.Empty<byte>();
            w.Write(data.Length);
            w.Write(data);
        }

        /// <summary>
        /// The one-byte-per-item check guarantees all n bytes are present, so ReadBytes cannot
        /// return a short array. For zero, the shared empty array is returned instead of
        /// allocating.
        /// </summary>
        private static byte[] ReadBytes(BinaryReader r)
        {
            var n = ReadCount(r, minItemBytes: 1);
            return n == 0 ? Array.Empty<byte>() : r.ReadBytes(n);
        }

        /// <summary>
        /// A length taken off the wire multiplies into an allocation, so it's checked against
        /// what actually remains — a frame declaring 2 billion entries holds maybe a hundred
        /// bytes of them.
        /// </summary>
        private static int ReadCount(BinaryReader r, int minItemBytes)
        {
            // Worked example: 1,000 ids at 8 bytes each need 8,000 bytes remaining, so with 100
            // bytes left this throws before any allocation. The long cast stops n * minItemBytes
            // overflowing int, since 300,000,000 × 43 exceeds int.MaxValue.
            var n = r.ReadInt32();
            var left = r.BaseStream.Length - r.BaseStream.Position;
            if (n < 0 || (long)n * minItemBytes > left)
                throw new InvalidDataException($"count {n} doesn't fit in the {left} byte(s) left");
            return n;
        }

        private static T ReadEnum<T>(BinaryReader r) where T : struct, Enum
        {
            // The value is one byte as Encode writes it. Any byte that is not a defined member of
            // T is refused, so callers never see an out-of-range enum value.
            var raw = r.ReadByte();
            var value = (T)Enum.ToObject(typeof(T), raw);
            if (!Enum.IsDefined(typeof(T), value))
                throw new InvalidDataException($"{typeof(T).Name} {raw} is not defined");
            return value;
        }
    }
}
