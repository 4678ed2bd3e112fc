/*
 * Work items for the store's writer thread and the manifest format for a 1.0 file set. A caller
 * builds a job, hands it to StoreWriter.Enqueue, and the writer calls Run, which dispatches to the
 * matching StoreWriter method. That method fills the job's result fields, Error and Notes.
 * StoreWriter then calls MarkFinished before putting the job on Completed, so a reader that sees
 * Finished or drains Completed sees the results in place. V1Manifest writes and reads the manifest
 * that MigrationJob produces and can check the copies it names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>A unit of work for the writer thread, with its result and notes.</summary>
    public abstract class WriterJob
    {
        /// <summary>
        /// Null on success. Execute keeps a message the job already set and fills this only when
        /// Run throws with it still null.
        /// </summary>
        public string Error;
        public bool Injected;
        internal Action<WriterJob> OnComplete;
        /// <summary>
        /// Volatile because it is set on the writer thread and polled from others.
        /// </summary>
        volatile bool _finished;
        /// <summary>
        /// Only the writer thread adds notes. The thread that drains Completed reads them after the
        /// job has finished.
        /// </summary>
        public readonly List<KeyValuePair<StoreLog, string>> Notes = new List<KeyValuePair<StoreLog, string>>();

        internal abstract void Run(StoreWriter w);
        public bool Finished { get { return _finished; } }
        internal void MarkFinished() { _finished = true; }
        /// <summary>
        /// Overwrites any earlier Error with "what: message".
        /// </summary>
        internal void Fail(Exception ex, string what)
        {
            Error = what + ": " + ex.Message;
            Injected = ex is InjectedFaultException;
        }
        internal void Note(StoreLog level, string text)
        {
            Notes.Add(new KeyValuePair<StoreLog, string>(level, text));
        }
    }

    public sealed class AppendJob : WriterJob
    {
        public readonly long Batch;
        public readonly JournalEvent[] Events;
        public readonly long FirstSeq;
        public readonly long LastSeq;
        /// <summary>
        /// Passed to rotation after a successful append. Zero or less never rotates; otherwise the
        /// journal rotates once its length reaches this.
        /// </summary>
        public readonly long MaxBytes;
        /// <summary>
        /// Stopwatch timestamp taken right after the sync succeeds; it is left unset on failure.
        /// </summary>
        public long SyncedTicks;
        /// <summary>
        /// Set only when the batch is on disk.
        /// </summary>
        public int Bytes;
        /// <summary>
        /// True when the store was read-only or awaiting migration, so nothing was attempted.
        /// </summary>
        public bool Refused;
        /// <summary>
        /// The failed write could not be cut back, so the batch may be on disk.
        /// </summary>
        public bool ReadOnlyEntered;

        public AppendJob(long batch, JournalEvent[] events, long maxBytes)
        {
            Batch = batch;
            Events = events;
            // Seq values are read here, so the events must already carry their seqs
            // (StoreState.Stage assigns them). An empty array gives 0..0, and a null array throws.
            FirstSeq = events.Length != 0 ? events[0].Seq : 0;
            LastSeq = events.Length != 0 ? events[events.Length - 1].Seq : 0;
            MaxBytes = maxBytes;
        }
        internal override void Run(StoreWriter w) { w.Append(this); }
    }

    public sealed class SnapshotJob : WriterJob
    {
        public readonly SnapshotData Data;
        /// <summary>
        /// Null means no dated copy is written.
        /// </summary>
        public readonly string CopyStamp;
        /// <summary>
        /// Copies to keep; pruning keeps at least one even when this is 0 or negative.
        /// </summary>
        public readonly int Copies;
        public readonly string Reason;
        public int Bytes;
        public string CopyPath;
        /// <summary>
        /// A failed dated copy lands here and leaves Error alone, because the snapshot itself was
        /// already replaced.
        /// </summary>
        public string CopyError;
        public int CopiesDeleted;

        public SnapshotJob(SnapshotData data, string copyStamp, int copies, string reason)
        {
            Data = data;
            CopyStamp = copyStamp;
            Copies = copies;
            Reason = reason;
        }
        internal override void Run(StoreWriter w) { w.Snapshot(this); }
    }

    public sealed class RepairJob : WriterJob
    {
        public readonly RepairPlan Plan;
        public RepairJob(RepairPlan plan) { Plan = plan; }
        internal override void Run(StoreWriter w) { w.Repair(this); }
    }

    public sealed class MigrationJob : WriterJob
    {
        /// <summary>
        /// Key is the original file's path and value its bytes; each key gets a copy named from it
        /// and the stamp.
        /// </summary>
        public readonly List<KeyValuePair<string, byte[]>> Files;
        public readonly string Stamp;
        public readonly ushort FromSchema;
        public readonly int Items;
        public readonly int Tier;
        public readonly int Outcomes;
        public bool Skipped;
        /// <summary>
        /// 1 means the copy set or its manifest failed; 2 means starting the new journal failed.
        /// </summary>
        public int FailedStep;
        public int SetFiles;
        public string RotatedTo;
        /// <summary>
        /// The stamp actually used, which can be Stamp with "-2", "-3" and so on appended when a
        /// set already exists; it stays empty until the set is written.
        /// </summary>
        public string SetStamp = "";

        public MigrationJob(List<KeyValuePair<string, byte[]>> files, string stamp, ushort fromSchema, int items, int tier, int outcomes)
        {
            Files = files ?? new List<KeyValuePair<string, byte[]>>();
            Stamp = stamp;
            FromSchema = fromSchema;
            Items = items;
            Tier = tier;
            Outcomes = outcomes;
        }
        internal override void Run(StoreWriter w) { w.Migrate(this); }
    }

    /// <summary>
    /// The manifest of a v1 file set: a header line (magic, version, world uid, stamp, count)
    /// and one tab-separated line per file (copy, original, size, crc32).
    /// </summary>
    public static class V1Manifest
    {
        public const string Magic = "#HOARD-V1-SET";

        public static string Encode(long worldUid, string stamp, List<Entry> entries)
        {
            var sb = new StringBuilder();
            // Header: magic, version 1, world uid, stamp and entry count, tab-separated.
            sb.Append(Magic).Append('\t').Append('1').Append('\t').Append(worldUid.ToString(CultureInfo.InvariantCulture))
              .Append('\t').Append(stamp).Append('\t').Append(entries.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var e in entries)
                sb.Append(e.Copy).Append('\t').Append(e.Original).Append('\t').Append(e.Size.ToString(CultureInfo.InvariantCulture))
                  .Append('\t').Append(e.Crc.ToString("x8", CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        public static bool TryParse(string text, out long worldUid, out string stamp, out List<Entry> entries, out string error)
        {
            worldUid = 0;
            stamp = "";
            entries = new List<Entry>();
            error = "";
            var lines = (text ?? "").Split('\n');
            // Null or empty text yields a one-field header and fails.
            var head = lines[0].Split('\t');
            int count;
            if (head.Length != 5 || head[0] != Magic || head[1] != "1"
                || !long.TryParse(head[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out worldUid)
                || !int.TryParse(head[4], NumberStyles.None, CultureInfo.InvariantCulture, out count))
            {
                error = "not a v1- set manifest";
                return false;
            }
            stamp = head[3];
            for (int i = 1; i < lines.Length; i++)
            {
                // Skips blank lines, including the empty piece after the final newline.
                if (lines[i].Length == 0) continue;
                var parts = lines[i].Split('\t');
                long size;
                uint crc;
                if (parts.Length != 4
                    || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                    || !uint.TryParse(parts[3], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out crc))
                {
                    // Line numbers here start at 1, counting the header.
                    error = "line " + (i + 1) + " is not \"copy \\t original \\t size \\t crc32\"";
                    return false;
                }
                entries.Add(new Entry { Copy = parts[0], Original = parts[1], Size = size, Crc = crc });
            }
            // A file line count that differs from the header's count fails even when every line
            // parsed.
            if (entries.Count != count)
            {
                error = entries.Count + " file line(s), the header says " + count;
                return false;
            }
            return true;
        }

        /// <summary>First file in `dir` that is missing or doesn't match its size and crc, or null.</summary>
        public static string Check(IFileSystem fs, string dir, List<Entry> entries)
        {
            foreach (var e in entries)
            {
                var path = Path.Combine(dir, e.Copy);
                if (!fs.Exists(path)) return e.Copy + " is missing";
                var bytes = fs.ReadAll(path);
                // Size is checked before the CRC, so a truncated copy is reported by size. A read
                // error propagates to the caller.
                if (bytes.Length != e.Size)
                    return e.Copy + " is " + bytes.Length + " B, the manifest says " + e.Size;
                if (Crc32.Compute(bytes) != e.Crc)
                    return string.Format("{0}: CRC {1:x8}, the manifest says {2:x8}", e.Copy, Crc32.Compute(bytes), e.Crc);
            }
            return null;
        }

        public sealed class Entry
        {
            public long Size;
            public uint Crc;
            public string Copy = "";
            public string Original = "";
        }
    }

    public sealed class ExportJob : WriterJob
    {
        public readonly List<StoredItem> Items;
        public readonly string Stamp;
        /// <summary>
        /// Set only after the file is written, so it stays empty on failure.
        /// </summary>
        public string Path = "";

        public ExportJob(List<StoredItem> items, string stamp)
        {
            Items = items;
            Stamp = stamp;
        }
        internal override void Run(StoreWriter w) { w.Export(this); }
    }

    public sealed class ReadJournalJob : WriterJob
    {
        public readonly string Filter;
        /// <summary>
        /// Matching events from rotated segments in number order, then the active journal. An
        /// unreadable file is noted and skipped.
        /// </summary>
        public readonly List<JournalEvent> Records = new List<JournalEvent>();

        public ReadJournalJob(string filter) { Filter = filter ?? ""; }
        internal override void Run(StoreWriter w) { w.ReadJournal(this); }
    }

    /// <summary>Does nothing: completes once every job queued before it has run.</summary>
    public sealed class BarrierJob : WriterJob
    {
        /// <summary>
        /// Jobs run one at a time in queue order, so when this finishes every job queued earlier
        /// has completed.
        /// </summary>
        internal override void Run(StoreWriter w) { }
    }
}
