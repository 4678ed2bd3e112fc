using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>One journal segment found on disk: its file-name counter, the
    /// highest sequence it carried, and its size.</summary>
    public sealed class SegmentInfo
    {
        public int N;
        public long MaxSeq;
        public long Size;
        /// <summary>
        /// Path defaults to "" rather than null.
        /// </summary>
        public string Path = "";
    }

    /// <summary>
    /// The repair plan: renames, deletes and copy-asides, plus an optional
    /// truncation of one file to a length and an optional file to recreate.
    /// </summary>
    public sealed class RepairPlan
    {
        public List<KeyValuePair<string, string>> Renames = new List<KeyValuePair<string, string>>();
        public List<string> Deletes = new List<string>();
        public List<KeyValuePair<string, string>> CopyAside = new List<KeyValuePair<string, string>>();
        public string TruncatePath;
        public long TruncateTo;
        public string RecreatePath;

        /// <summary>
        /// TruncateTo plays no part here. A truncation counts only through TruncatePath.
        /// </summary>
        public bool Empty { get { return Renames.Count == 0 && Deletes.Count == 0 && CopyAside.Count == 0 && TruncatePath == null && RecreatePath == null; } }
    }

    /// <summary>
    /// The outcome of recovering the store: the replayed model, where every counter
    /// stands so the next append continues the files it found, what the disk said
    /// was wrong, and the repair to carry out.
    /// </summary>
    public sealed class RecoveryResult
    {
        // ---- the model ----
        public StoreModel Model = new StoreModel();
        /// <summary>
        /// "none" remains until some file supplies the model.
        /// </summary>
        public string Source = "none";
        public long SnapshotSeq;
        public int Replayed;
        public long ReplayFirst, ReplayLast;
        public int Covered, BadLines, Unapplied;

        // ---- what the disk said was wrong ----
        public readonly List<KeyValuePair<StoreLog, string>> Notes = new List<KeyValuePair<StoreLog, string>>();
        public int TornLines;
        public long TornBytes;
        public readonly RepairPlan Repair = new RepairPlan();

        // ---- the horizons every later counter continues ----
        public long MaxSeqSeen;
        public ulong MaxItemIdSeen;
        public uint MaxStoreIdSeen;

        // ---- the on-disk shape appends continue from ----
        public long ActiveLength;            // the active segment's length at open
        public readonly List<SegmentInfo> Rotated = new List<SegmentInfo>();
        public int NextSegment = 1;          // the next segment's counter
        public long LastWrittenSeq;
        /// <summary>
        /// Index 0 is the current snapshot, 1 is .old and 2 is .old2. Null means nothing was
        /// recorded for that slot.
        /// </summary>
        public readonly long?[] SnapshotSeqs = new long?[3]; // current, .old, .old2
        public readonly ushort?[] SnapshotSchemas = new ushort?[3];

        // ---- what kind of store appends may write into ----
        /// <summary>Non-null: nothing may be written; the message is the user's
        /// sentence.</summary>
        public string Unwritable;
        /// <summary>Non-null: the store holds records from a newer edition.</summary>
        public string TooNew;
        public bool NeedsBarrier;
        /// <summary>The on-disk edition.</summary>
        public ushort LoadedSchema;

        // ---- migration inputs ----
        public int V1Segments;
        public int HistoryBackfilled;
        public List<KeyValuePair<string, byte[]>> V1Files;

        /// <summary>
        /// Schema 1 counts as migrated. Schema 0 counts only when v1 journal segments were found.
        /// </summary>
        public bool Migrated { get { return LoadedSchema == 1 || (LoadedSchema == 0 && V1Segments > 0); } }

        /// <summary>
        /// Notes keep the order in which they were found.
        /// </summary>
        internal void Note(StoreLog level, string text) { Notes.Add(new KeyValuePair<StoreLog, string>(level, text)); }
    }
}
