using System;
using System.Collections.Generic;
using System.IO;

namespace Hoard.Pure
{
    /// <summary>
    /// Wire format for the client's write-ahead journal.
    ///
    /// A file is a sequence of frames:
    ///
    ///     [ payload length : u32 LE ][ CRC-32 of payload : u32 LE ][ payload ]
    ///
    /// A payload is one self-describing record. The CRC is what turns "the game
    /// was killed mid-write" from silent corruption into a recognisable ending.
    /// Everything here is pure: no clock, no file system, no Valheim type.
    /// </summary>
    public static class ClientJournal
    {
        /// <summary>
        /// A build reading a different version treats that record as the point of the crash.
        /// </summary>
        public const byte FormatVersion = 1;

        /// <summary>
        /// Headroom for a record. A length we will not accept is reported as a
        /// crash and the file beyond it is thrown away.
        /// </summary>
        public const int MaxPayload = 4 * 1024 * 1024;

        /// <summary>
        /// One frame, ready to append. </summary>
        public static byte[] Frame(JRecord r)
        {
            byte[] p = Payload(r);
            // The header takes 8 bytes. For example, a 20-byte payload makes a 28-byte frame.
            byte[] f = new byte[8 + p.Length];
            WriteU32(f, 0, (uint)p.Length);
            WriteU32(f, 4, Crc32(p, 0, p.Length));
            Buffer.BlockCopy(p, 0, f, 8, p.Length);
            return f;
        }

        public static byte[] Frames(IEnumerable<JRecord> records)
        {
            using (var ms = new MemoryStream())
            {
                foreach (JRecord r in records)
                {
                    byte[] f = Frame(r);
                    ms.Write(f, 0, f.Length);
                }
                return ms.ToArray();
            }
        }

        // ---- payload ---------------------------------------------------------

        public static byte[] Payload(JRecord r)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // The field order must match ParsePayload exactly. Any change to it needs a new
                // FormatVersion.
                bw.Write(FormatVersion);
                bw.Write(r.Seq);
                bw.Write(r.ReqId);
                bw.Write(r.PlayerId);
                bw.Write(r.WorldUid);
                bw.Write((byte)r.Op);
                bw.Write((byte)r.State);
                bw.Write(r.Time);
                bw.Write(r.ItemId);
                // A null blob is written with length 0 and reads back as an empty array, not null.
                byte[] blob = r.Blob ?? Array.Empty<byte>();
                bw.Write(blob.Length);
                bw.Write(blob);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Parse one payload. Throws InvalidDataException for anything this
        /// build does not understand - a newer client's record, or a byte that
        /// was never a record to begin with. Parse turns that into
        /// "this is where the crash was" rather than letting it escape.
        /// </summary>
        public static JRecord ParsePayload(byte[] p, int offset, int count)
        {
            // Position and Length count from offset, so the checks below are relative to this
            // payload only.
            using (var ms = new MemoryStream(p, offset, count, false))
            using (var br = new BinaryReader(ms))
            {
                byte v = br.ReadByte();
                if (v != FormatVersion) throw new InvalidDataException("record format " + v + " (this build reads " + FormatVersion + ")");
                var r = new JRecord
                {
                    Seq = br.ReadInt64(),
                    ReqId = br.ReadUInt64(),
                    PlayerId = br.ReadInt64(),
                    WorldUid = br.ReadInt64(),
                    Op = (OpKind)br.ReadByte(),
                    State = (ClientState)br.ReadByte(),
                    Time = br.ReadInt64(),
                    ItemId = br.ReadUInt64(),
                };
                // None and Upgrade are defined values but are never accepted from the journal.
                if (!Enum.IsDefined(typeof(OpKind), r.Op) || r.Op == OpKind.None || r.Op == OpKind.Upgrade)
                    throw new InvalidDataException("op " + (byte)r.Op);
                if (!Enum.IsDefined(typeof(ClientState), r.State))
                    throw new InvalidDataException("state " + (byte)r.State);
                int n = br.ReadInt32();
                // The blob length is checked against the bytes that remain before it is read. A
                // corrupt count such as 2,000,000,000 then fails here instead of allocating or
                // reading short.
                if (n < 0 || n > ms.Length - ms.Position) throw new InvalidDataException("blob length " + n);
                r.Blob = br.ReadBytes(n);
                // A payload must hold exactly one record. Extra bytes make the whole frame
                // unreadable.
                if (ms.Position != ms.Length) throw new InvalidDataException("trailing bytes in record");
                return r;
            }
        }

        // ---- reading a whole file -------------------------------------------

        /// <summary>
        /// Read every intact record from the front of <paramref name="file"/>.
        ///
        /// <paramref name="validLength"/> is the number of bytes that hold whole,
        /// CRC-checked frames. Anything past it is a torn tail from a crash and
        /// is discarded by the caller.
        /// </summary>
        public static List<JRecord> Parse(byte[] file, out int validLength, out string problem)
        {
            var recs = new List<JRecord>();
            int pos = 0;
            problem = "";
            if (file == null) file = Array.Empty<byte>();
            while (pos < file.Length)
            {
                if (file.Length - pos < 8) { problem = "torn frame header at byte " + pos; break; }
                uint len = ReadU32(file, pos);
                uint crc = ReadU32(file, pos + 4);
                // The length is checked against MaxPayload before any cast to int, so a garbage
                // header can never give a negative size or a huge allocation. The second test
                // keeps the frame inside the buffer.
                if (len > (uint)MaxPayload || len > file.Length - pos - 8) { problem = "frame at byte " + pos + " claims " + len + " bytes, " + (file.Length - pos - 8) + " left"; break; }
                // The CRC is checked before parsing, so torn or random bytes are rejected here
                // rather than being read as fields.
                if (Crc32(file, pos + 8, (int)len) != crc) { problem = "CRC mismatch at byte " + pos; break; }
                try { recs.Add(ParsePayload(file, pos + 8, (int)len)); }
                catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException) { problem = "unreadable record at byte " + pos + ": " + ex.Message; break; }
                pos += 8 + (int)len;
            }
            // This is the start of the first bad frame, or file.Length when every frame was
            // intact. A null or empty file gives 0.
            validLength = pos;
            return recs;
        }

        /// <summary>
        /// Salvaging reader. <see cref="Parse"/> stops at the FIRST bad frame;
        /// this one steps over a bad region to the next intact frame and keeps
        /// reading from there.
        ///
        /// <paramref name="badRegions"/> counts the regions stepped over, and
        /// <paramref name="problem"/> describes the first one.
        /// <paramref name="tailStart"/> is where trailing bytes with no intact
        /// frame after them begin, or the file length when there are none.
        /// </summary>
        public static List<JRecord> Salvage(byte[] file, out int tailStart, out int badRegions, out string problem)
        {
            var recs = new List<JRecord>();
            if (file == null) file = Array.Empty<byte>();
            problem = "";
            badRegions = 0;
            tailStart = file.Length;
            int pos = 0;
            while (pos < file.Length)
            {
                JRecord r; int next; string why;
                if (TryFrame(file, pos, out r, out next, out why)) { recs.Add(r); pos = next; continue; }
                // Only the first failure is kept. Later regions add to badRegions alone.
                if (problem == "") problem = why;
                int hit = -1;
                // Every later offset gets the full check, including CRC and parse. Random bytes
                // therefore rarely pass as a frame, and the scan stops at the first one that does.
                for (int p = pos + 1; p + 8 <= file.Length; p++)
                {
                    JRecord h; int hn; string hw;
                    if (TryFrame(file, p, out h, out hn, out hw)) { hit = p; break; }
                }
                // With no intact frame after pos, everything from pos on is tail. That stretch is
                // not counted in badRegions, although problem may already describe it.
                if (hit < 0) { tailStart = pos; break; }
                badRegions++;
                pos = hit;
            }
            return recs;
        }

        /// <summary>
        /// One frame starting at <paramref name="pos"/>: intact header, a length
        /// we accept, CRC-clean, and a payload that parses.
        /// </summary>
        private static bool TryFrame(byte[] file, int pos, out JRecord rec, out int next, out string why)
        {
            rec = null; next = pos; why = "";
            if (file.Length - pos < 8) { why = "torn frame header at byte " + pos; return false; }
            uint len = ReadU32(file, pos);
            if (len > (uint)MaxPayload || len > file.Length - pos - 8) { why = "frame at byte " + pos + " claims " + len + " bytes, " + (file.Length - pos - 8) + " left"; return false; }
            if (Crc32(file, pos + 8, (int)len) != ReadU32(file, pos + 4)) { why = "CRC mismatch at byte " + pos; return false; }
            try { rec = ParsePayload(file, pos + 8, (int)len); }
            catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException) { why = "unreadable record at byte " + pos + ": " + ex.Message; return false; }
            next = pos + 8 + (int)len;
            return true;
        }

        /// <summary>
        /// Fold the log into the live set.
        /// Records from other players or other worlds are counted, not applied.
        /// </summary>
        public static Dictionary<ulong, JRecord> Fold(IEnumerable<JRecord> records, long playerId, long worldUid, out int foreign)
        {
            var live = new Dictionary<ulong, JRecord>();
            foreign = 0;
            foreach (JRecord r in records)
            {
                // Foreign records are neither applied nor removed. They only raise the count.
                if (r.PlayerId != playerId || r.WorldUid != worldUid) { foreign++; continue; }
                // For each ReqId the last matching record wins. Forgotten drops the entry, and a
                // later record for the same ReqId adds it back.
                if (r.State == ClientState.Forgotten) live.Remove(r.ReqId);
                else live[r.ReqId] = r;
            }
            return live;
        }

        /// <summary>
        /// What a freshly rewritten file should contain: one record per live
        /// item, in seq order.
        /// </summary>
        public static byte[] Compact(IEnumerable<JRecord> live)
        {
            var keep = new List<JRecord>();
            // Forgotten records are filtered out again because callers may pass records that were
            // never folded.
            foreach (JRecord r in live) if (r.State != ClientState.Forgotten) keep.Add(r);
            // Seq decides the order of the rewritten file. List.Sort is unstable, so records with
            // equal Seq may swap.
            keep.Sort(delegate (JRecord a, JRecord b) { return a.Seq.CompareTo(b.Seq); });
            return Frames(keep);
        }

        // ---- CRC-32 ----------------------------------------------------------

        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                // This is the reflected IEEE polynomial. The CRC of "123456789" is 0xCBF43926.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        public static uint Crc32(byte[] data, int offset, int count)
        {
            // With the initial and final inversion, an empty payload has CRC 0.
            uint c = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++) c = Table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static void WriteU32(byte[] b, int at, uint v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24); }
        /// <summary>
        /// The top byte shifts into the int sign bit. The cast to uint keeps all 32 bits.
        /// </summary>
        private static uint ReadU32(byte[] b, int at) { return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24)); }
    }

    public sealed class ClientTxnStats
    {
        public int Reconciles, ForgetsSent, QueriesSent, ConfirmsSent, AcksSent;
        public int Readded, Removed, Pruned, ForeignRecords;
        public int NotSent;
        public int Released;

        public ClientTxnStats() { }
    }
}
