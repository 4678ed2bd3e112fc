using System;
using System.Collections.Generic;
using Hoard.EpicLoot;
using Hoard.Items;
using Hoard.Pure;

namespace Hoard.Store
{
    /// <summary>
    /// The sink the store calls once per new item: turns the stored blob into the Row shown for it,
    /// and gathers what could not be shown into one delayed log warning.
    /// </summary>
    internal static class RowBuilder
    {
        public const float FlushAfterSeconds = 1f;
        private static readonly RowFailures Pending = new RowFailures();
        private static int _unknown;
        private static string _unknownReason = "";
        private static int _badHints;
        private static string _badHintReason = "";
        private static bool _hooked;
        private static float _lastNote = -1f;

        /// <param name="hintRow">
        /// The depositor's own Row for this blob: fields this server could not compute are taken
        /// from it. Empty outside a deposit.
        /// </param>
        public static Row Build(ulong itemId, byte[] blob, byte[] hintRow)
        {
            Row row;
            // All bits set means every stat counts as shown, so an item that did not load can take
            // any field from the hint.
            ulong checkedBits = ulong.MaxValue;
            ItemDrop.ItemData item = null;
            string cannotLoad = "";
            try { item = ItemCodec.FromBlob(blob); }
            // The exception message only: a whole stack trace here would bury the real cause.
            catch (Exception e) { cannotLoad = Log.Innermost(e); }
            // Only the first reason in a flush window is kept. Later failures only raise the
            // count.
            if (item == null) { row = UnknownRow(itemId, blob); _unknown++; if (_unknownReason.Length == 0) _unknownReason = cannotLoad.Length > 0 ? cannotLoad : "its prefab is not in ObjectDB"; }
            else
            {
                row = ElBridge.ComputeRow(item, Pending, out checkedBits);
                row.ItemId = itemId;
            }
            FillFromHint(row, hintRow, checkedBits);
            // Any outstanding failure restarts the quiet timer, so the warning waits until builds
            // stop for FlushAfterSeconds.
            if (Pending.ByLabel.Count > 0 || _unknown > 0 || _badHints > 0) Touched();
            return row;
        }

        // A blob that does not load (its mod is no longer installed) still gets a row, with what the
        // blob's own header says.
        private static Row UnknownRow(ulong itemId, byte[] blob)
        {
            Row r = new Row { ItemId = itemId, Flags = Hoard.Pure.RowFlags.Unknown };
            try
            {
                ParsedItem d;
                string why;
                // DurabilityRaw is in hundredths: 2500 becomes 25.0. If parsing fails or throws,
                // the row keeps only its id and the Unknown flag.
                if (ItemBlob.TryParse(blob, out d, out why)) { r.PrefabHash = d.PrefabHash; r.Quality = d.Quality; r.Durability = d.DurabilityRaw / 100f; }
            }
            catch { }
            return r;
        }

        private static void FillFromHint(Row row, byte[] hint, ulong shown)
        {
            if (hint == null || hint.Length == 0) return;
            bool needed = false;
            // Bit i of shown marks stat i as displayed. The hint is decoded only when some
            // displayed stat is NaN, meaning it was not computed here.
            for (int i = 0; i < row.Stats.Length; i++) if (float.IsNaN(row.Stats[i]) && (shown & (1UL << i)) != 0) { needed = true; break; }
            if (!needed) return;
            try
            {
                List<Row> rows = RowCodec.Decode(hint);
                // A hint must hold exactly one row. Anything else counts as a bad hint.
                if (rows.Count != 1) throw new FormatException(rows.Count + " rows, expected 1");
                row.FillMissingFrom(rows[0], shown);
            }
            catch (Exception e)
            {
                _badHints++;
                if (_badHintReason.Length == 0) _badHintReason = Log.Innermost(e);
            }
        }

        private static void Touched()
        {
            _lastNote = UnityEngine.Time.realtimeSinceStartup;
            // The Tick handler is added once and stays. While _lastNote is -1 it does nothing.
            if (_hooked) return;
            _hooked = true;
            Plugin.Tick += Tick;
        }

        private static void Tick()
        {
            if (_lastNote < 0 || UnityEngine.Time.realtimeSinceStartup - _lastNote < FlushAfterSeconds) return;
            FlushLog();
        }

        /// <summary>
        /// Writes the gathered warnings once builds have been quiet for FlushAfterSeconds, then
        /// starts counting afresh.
        /// </summary>
        internal static void FlushLog()
        {
            // -1 marks nothing pending, so Tick stays idle until the next Touched.
            _lastNote = -1;
            foreach (System.Collections.Generic.KeyValuePair<string, RowFailures.Entry> kv in Pending.ByLabel) Log.Warn("row", kv.Key + " unavailable on server for " + kv.Value.Count + " item(s) (" + kv.Value.First + "); a depositor's hint row fills it where there is one");
            if (_unknown > 0) Log.Warn("row", _unknown + " item(s) have a prefab the server doesn't know (was their mod removed?): listed as \"Unknown item\", kept untouched (" + _unknownReason + ")");
            if (_badHints > 0) Log.Warn("row", _badHints + " hint row(s) sent with deposits could not be read and were ignored (" + _badHintReason + ")");
            Pending.Clear();
            _unknown = 0;
            _unknownReason = "";
            _badHints = 0;
            _badHintReason = "";
        }
    }
}
