using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// Rows as bytes: the index sent to clients and the hint row a depositor sends with an item,
    /// which is kept in the snapshot and the journal and decoded again at every server start.
    ///
    ///     version u8 = 1, rowCount int32, then per row:
    ///         itemId u64, flags u8, prefabHash int32, quality int32, durability float,
    ///         displayName, setId, type, biome (strings), rarity int32,
    ///         effectCount int32, per effect: type string, value float,
    ///         statCount u8, then statCount floats, stat i at position i (NaN = no value)
    ///
    /// Little-endian, strings length-prefixed UTF-8 as BinaryWriter writes them. Decoding
    /// reads untrusted bytes: counts are checked against what is left, bad UTF-8 and trailing
    /// bytes throw. Stats past Row.StatCount (from a later version) are dropped; missing ones
    /// are NaN.
    /// </summary>
    public static class RowCodec
    {
        public const byte Version = 1;

        private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        // itemId 8, flags 1, prefab 4, quality 4, durability 4, four empty strings 4, rarity 4,
        // effect count 4, stat count 1.
        private const int MinRowBytes = 8 + 1 + 4 + 4 + 4 + 4 + 4 + 4 + 1;

        public static byte[] Encode(IReadOnlyList<Row> rows)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Utf8, leaveOpen: true))
            {
                w.Write(Version);
                w.Write(rows.Count);
                foreach (Row r in rows)
                {
                    if (r == null) throw new ArgumentException("a null row", nameof(rows));
                    w.Write(r.ItemId);
                    w.Write((byte)r.Flags);
                    w.Write(r.PrefabHash);
                    w.Write(r.Quality);
                    w.Write(r.Durability);
                    w.Write(r.DisplayName ?? "");
                    w.Write(r.SetId ?? "");
                    w.Write(r.Type ?? "");
                    w.Write(r.Biome ?? "");
                    w.Write(r.Rarity);
                    var effects = r.Effects ?? Array.Empty<Effect>();
                    w.Write(effects.Length);
                    foreach (Effect e in effects)
                    {
                        w.Write(e.Type ?? "");
                        w.Write(e.Value);
                    }
                    var stats = r.Stats ?? Row.NoStats();
                    if (stats.Length > byte.MaxValue) throw new ArgumentException("more than 255 stats", nameof(rows));
                    w.Write((byte)stats.Length);
                    foreach (float s in stats) w.Write(s);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>Throws InvalidDataException (or EndOfStream/DecoderFallback) on bytes Encode didn't write.</summary>
        public static List<Row> Decode(byte[] data)
        {
            if (data == null || data.Length == 0) throw new InvalidDataException("no row bytes");
            using (var ms = new MemoryStream(data, writable: false))
            using (var r = new BinaryReader(ms, Utf8))
            {
                byte version = r.ReadByte();
                if (version != Version) throw new InvalidDataException("row format " + version + " unknown");
                int n = ReadCount(r, MinRowBytes);
                var rows = new List<Row>(n);
                for (int i = 0; i < n; i++)
                {
                    var row = new Row
                    {
                        ItemId = r.ReadUInt64(),
                        Flags = (RowFlags)r.ReadByte(),
                        PrefabHash = r.ReadInt32(),
                        Quality = r.ReadInt32(),
                        Durability = r.ReadSingle(),
                        DisplayName = r.ReadString(),
                        SetId = r.ReadString(),
                        Type = r.ReadString(),
                        Biome = r.ReadString(),
                        Rarity = r.ReadInt32(),
                    };
                    // An effect is at least an empty type (1 byte) and a float.
                    int ne = ReadCount(r, 1 + 4);
                    var effects = new Effect[ne];
                    for (int k = 0; k < ne; k++) effects[k] = new Effect(r.ReadString(), r.ReadSingle());
                    row.Effects = effects;
                    int ns = r.ReadByte();
                    if ((long)ns * 4 > ms.Length - ms.Position)
                        throw new InvalidDataException($"{ns} stats don't fit in the {ms.Length - ms.Position} byte(s) left");
                    for (int k = 0; k < ns; k++)
                    {
                        float v = r.ReadSingle();
                        if (k < Row.StatCount) row.Stats[k] = v;
                    }
                    rows.Add(row);
                }
                if (ms.Position != ms.Length)
                    throw new InvalidDataException($"{ms.Length - ms.Position} trailing byte(s) after {n} row(s)");
                return rows;
            }
        }

        /// <summary>A count off the wire, checked against the bytes left before it sizes anything.</summary>
        private static int ReadCount(BinaryReader r, int minItemBytes)
        {
            int n = r.ReadInt32();
            long left = r.BaseStream.Length - r.BaseStream.Position;
            if (n < 0 || (long)n * minItemBytes > left)
                throw new InvalidDataException($"count {n} doesn't fit in the {left} byte(s) left");
            return n;
        }
    }
}
