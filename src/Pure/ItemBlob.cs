using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>The fields of a vanilla ItemData.Save blob: a 4-byte format version, flag-gated fields,
    /// and a custom-data table.</summary>
    public sealed class ParsedItem
    {
        /// <summary>Only the known layouts (versions 108 and 109) are parsed. A NEWER blob sets Opaque and leaves every
        /// field at its default: CanonicalKey is the blob itself, SameItem is byte equality only, PrefabHash is 0 and
        /// Write refuses.</summary>
        public int Version = 109;
        public bool Opaque;
        public int DurabilityRaw;
        public byte GridX, GridY, WorldLevel;
        public bool PickedUp, Equipped;
        public int Quality = 1;
        public int Stack = 1;
        public int Variant;
        public long CrafterId;
        public string CrafterName = "";
        public int PrefabHash;
        public List<KeyValuePair<string, string>> CustomData = new List<KeyValuePair<string, string>>();
        /// <summary>Cheater mark: the tail byte of a version-109 blob; a 108 blob can't carry it.</summary>
        public bool Cheated;
        public byte Flags;
    }

    public static class ItemBlob
    {
        public const int KnownVersion = 109;
        public const int OldestVersion = 108;       // 109 adds the cheated tail byte

        public static bool TryParse(byte[] blob, out ParsedItem item, out string error)
        {
            item = new ParsedItem();
            error = "";
            if (blob == null || blob.Length < 4) { error = "shorter than the 4-byte format version"; return false; }
            try
            {
                using (var ms = new MemoryStream(blob, false))
                using (var r = new BinaryReader(ms, Encoding.UTF8))
                {
                    item.Version = r.ReadInt32();
                    // A newer version returns success at once. The rest of the blob, including any
                    // trailing bytes, is not checked.
                    if (item.Version > KnownVersion) { item.Opaque = true; return true; }
                    if (item.Version < OldestVersion) { error = $"item format {item.Version} is older than {OldestVersion}"; return false; }
                    var n = r.ReadUInt16();
                    // A blob must hold exactly one item.
                    if (n != 1) { error = $"{n} items in the blob, expected 1"; return false; }
                    item.DurabilityRaw = r.ReadInt32();
                    item.GridX = r.ReadByte();
                    item.GridY = r.ReadByte();
                    item.WorldLevel = r.ReadByte();
                    var flags = r.ReadByte();
                    item.Flags = flags;
                    item.PickedUp = (flags & 1) != 0;
                    item.Equipped = (flags & 2) != 0;
                    // Each flag bit says whether its field is present. An absent field takes its
                    // default: Quality 1, Stack 1, others 0.
                    item.Quality = (flags & 4) != 0 ? r.ReadUInt16() : 1;
                    item.Stack = (flags & 8) != 0 ? r.ReadUInt16() : 1;
                    item.Variant = (flags & 16) != 0 ? r.ReadInt32() : 0;
                    if ((flags & 32) != 0) { item.CrafterId = r.ReadInt64(); item.CrafterName = r.ReadString(); }
                    item.PrefabHash = (flags & 64) != 0 ? r.ReadInt32() : 0;
                    var customN = (flags & 128) != 0 ? ReadNumItems(r) : 0;
                    for (var k = 0; k < customN; k++)
                        item.CustomData.Add(new KeyValuePair<string, string>(r.ReadString(), r.ReadString()));
                    // version-109 tail: one byte. A 108 blob simply ends here and keeps Cheated false.
                    if (item.Version >= KnownVersion) item.Cheated = (r.ReadByte() & 1) != 0;
                    // Trailing bytes fail the parse, so CanonicalKey falls back to the raw
                    // identity for such a blob.
                    if (ms.Position != ms.Length) { error = $"{ms.Length - ms.Position} trailing byte(s) after the item"; return false; }
                    return true;
                }
            }
            catch (EndOfStreamException) { error = "truncated"; return false; }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        public static byte[] Write(ParsedItem item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            // Opaque blobs keep their parsed version, so this refuses them as well as older
            // formats.
            if (item.Version > KnownVersion || item.Version < OldestVersion)
                throw new ArgumentException($"can't write item format {item.Version}");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(item.Version);
                w.Write((ushort)1);
                // derive the presence flags from the values: an item sent with a field left at its
                // in-memory default reads back identically either way, and canonical bytes can't drift
                var flags = 0;
                // A parsed blob that set a flag for a default value, such as bit 4 with Quality 1,
                // is written without it. Write(TryParse(b)) therefore need not equal b byte for
                // byte.
                if (item.PickedUp) flags |= 1;
                if (item.Equipped) flags |= 2;
                if (item.Quality != 1) flags |= 4;
                if (item.Stack != 1) flags |= 8;
                if (item.Variant != 0) flags |= 16;
                if (item.CrafterId != 0) flags |= 32;
                if (item.PrefabHash != 0) flags |= 64;
                if (item.CustomData.Count > 0) flags |= 128;
                w.Write(item.DurabilityRaw);
                w.Write(item.GridX);
                w.Write(item.GridY);
                w.Write(item.WorldLevel);
                w.Write((byte)flags);
                if ((flags & 4) != 0) w.Write((ushort)item.Quality);
                if ((flags & 8) != 0) w.Write((ushort)item.Stack);
                if ((flags & 16) != 0) w.Write(item.Variant);
                // The crafter name is written only when CrafterId is nonzero, so a name with id 0
                // does not survive a round trip.
                if ((flags & 32) != 0) { w.Write(item.CrafterId); w.Write(item.CrafterName ?? ""); }
                if ((flags & 64) != 0) w.Write(item.PrefabHash);
                if ((flags & 128) != 0)
                {
                    var n = item.CustomData.Count;
                    // A count of 5 is written as 0x05. A count of 300 is written as 0x81, 0x2C,
                    // which ReadNumItems reads back as (1 << 8) | 44. Only counts up to 32767 fit
                    // the two-byte form.
                    if (n < 128) w.Write((byte)n);
                    else { w.Write((byte)(n >> 8 | 128)); w.Write((byte)n); }
                }
                // With no custom data the flag is clear and this loop writes nothing, matching
                // what TryParse expects.
                foreach (var pair in item.CustomData)
                {
                    w.Write(pair.Key ?? "");
                    w.Write(pair.Value ?? "");
                }
                // the cheater tail closes a 109 blob; a 108 one ends after the custom data
                if (item.Version >= KnownVersion) w.Write((byte)(item.Cheated ? 1 : 0));
                return ms.ToArray();
            }
        }

        /// <summary>Canonical identity for stacking: prefab, quality, stack, variant, crafter, world level, cheater mark and
        /// custom data in stored order; durability is not part of it.
        /// Unparseable blobs get a "raw:" identity and newer ones an "opaque:" identity: only byte-identical blobs match.</summary>
        public static string CanonicalKey(byte[] blob)
        {
            if (blob == null) return "null";
            if (!TryParse(blob, out var p, out _)) return "raw:" + Convert.ToBase64String(blob);
            // a version this build can't parse keeps its whole blob as the identity
            if (p.Opaque) return "opaque:" + Convert.ToBase64String(blob);
            var sb = new StringBuilder();
            // Durability, grid position, picked-up and equipped are left out, so the same item in
            // different slots yields the same key.
            sb.Append('p').Append(p.PrefabHash)
              .Append("|q").Append(p.Quality)
              .Append("|s").Append(p.Stack)
              .Append("|v").Append(p.Variant)
              .Append("|c").Append(p.CrafterId).Append(':').Append(Esc(p.CrafterName))
              .Append("|w").Append(p.WorldLevel)
              // cheater mark: marked items never merge with unmarked ones
              .Append("|x").Append(p.Cheated ? 1 : 0)
              .Append("|d");
            // Pairs keep their stored order: the same pairs in another order give a different key.
            foreach (KeyValuePair<string, string> kv in p.CustomData) sb.Append(Esc(kv.Key)).Append('=').Append(Esc(kv.Value)).Append(';');
            return sb.ToString();
        }

        /// <summary>Byte-identical blobs, or parsed blobs whose durability differs by at most 1 and whose canonical keys match.</summary>
        public static bool SameItem(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            if (BytesEqual(a, b)) return true;
            if (!TryParse(a, out var pa, out _) || !TryParse(b, out var pb, out _)) return false;
            // A blob that fails to parse also returns false here unless it was byte-identical
            // above.
            if (pa.Opaque || pb.Opaque) return false;   // byte identity is the only honest claim
            // The long cast avoids int overflow. For int.MinValue against int.MaxValue the
            // difference is about 4.29e9, not a wrapped small value.
            if (Math.Abs((long)pa.DurabilityRaw - pb.DurabilityRaw) > 1) return false;
            return CanonicalKey(a) == CanonicalKey(b);
        }

        /// <summary>The prefab hash of a blob; 0 when unparsed or an unreadable newer version.</summary>
        public static int PrefabHash(byte[] blob)
        {
            return TryParse(blob, out var p, out _) && !p.Opaque ? p.PrefabHash : 0;
        }

        public static bool BytesEqual(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>Count encoding: one byte when below 128, else two with the high bit set.</summary>
        static int ReadNumItems(BinaryReader r)
        {
            int n = r.ReadByte();
            if ((n & 128) != 0) n = (n & 127) << 8 | r.ReadByte();
            return n;
        }

        /// <summary>Escape the delimiters so the canonical form is injective over field values.</summary>
        static string Esc(string s)
        {
            // Null and empty both produce "", so they give the same key.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // '%' is escaped too, so an escape can't be mistaken for literal text. For example
                // ':' becomes "%3a" and '|' becomes "%7c".
                if (c == '%' || c == '|' || c == ';' || c == '=' || c == ':') sb.Append('%').Append(((int)c).ToString("x2"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
