/*
 * Rebuilds a store at startup from up to three snapshot slots and a chain of journal segments, and
 * returns a plan of disk repairs instead of performing any. Load loads the first usable snapshot,
 * scans every segment with ScanSegment, and checks that each segment's PrevSeq continues where the
 * snapshot or the previous segment left off. It then replays the journal lines newer than the
 * snapshot into the model. Every rename, delete, copy, truncate and recreate is only recorded in
 * the result's Repair plan, and Refuse empties that plan when any file reports a newer format.
 * Floor raises the seq and id floors from lines that are seen, even from segments that are not
 * trusted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// Startup recovery: reads the store off the disk and says what must be done with it.
    /// </summary>
    public static class Recovery
    {
        /// <summary>
        /// At most this many damaged-line and unapplied-line notes are listed one by one; past it,
        /// only a summary count is noted at the end of Load.
        /// </summary>
        private const int Cap = 20;
        /// <summary>
        /// Strict UTF-8 with no byte-order mark: the second argument makes invalid bytes throw,
        /// which Decode turns into a null line.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Recover a store. Reads the snapshots and the journal segments, replays them, and tells the caller what must be written back. Returns the model; it does NOT write the model out.
        /// <para>
        /// A file whose header says a newer format is not ours to change: the result refuses to open, and no change to the disk is planned.
        /// </para>
        /// </summary>
        public static RecoveryResult Load(IFileSystem fs, StorePaths p, long worldUid, string stamp)
        {
            var r = new RecoveryResult();
            // The slot order is the preference order, and slotNames lines up with it index for
            // index.
            string[] slotPaths = { p.Snapshot, p.Old, p.Old2 };
            var slotNames = new[] { ".hoard", ".old", ".old2" };
            SnapshotData chosen = null;
            int chosenIndex = -1;
            // Raw contents of old-format files, handed to the caller as V1Files only when the
            // store still needs the version barrier.
            var oldFiles = new List<KeyValuePair<string, byte[]>>();

            // --- the snapshot (three slots) ---
            for (int i = 0; i < slotPaths.Length; i++)
            {
                string path = slotPaths[i];
                if (!fs.Exists(path)) continue;
                string name = Path.GetFileName(path);
                byte[] bytes;
                // A file that can't be read is noted and skipped, with no repair planned for it.
                try { bytes = fs.ReadAll(path); }
                catch (Exception e) { r.Note(StoreLog.Error, "can't read " + name + " (" + e.Message + "); it is left where it is and not loaded"); continue; }
                // Runs before decoding: a snapshot shorter than 8 bytes, or whose 16-bit field at
                // byte 6 reads below 2, is kept as an old-format file, so damaged files can land
                // here too.
                if (bytes.Length < 8 || BitConverter.ToUInt16(bytes, 6) < 2)
                    oldFiles.Add(new KeyValuePair<string, byte[]>(path, bytes));

                bool tooOld;
                string why;
                if (!StoreFormat.TryDecodeSnapshot(bytes, out var data, out why, out tooOld))
                {
                    // When the decoder sets this flag, the file counts as a newer format; ??=
                    // keeps the first such file's reason and ignores later ones.
                    if (tooOld)
                        r.TooNew ??= name + ": " + why;
                    else
                    {
                        // The damaged file is only planned to be renamed aside; Unique keeps the
                        // new name from landing on an existing file.
                        string aside = Unique(fs, path, "corrupt", stamp);
                        r.Note(StoreLog.Error, name + " is damaged (" + why + "); not loaded, set aside as " + Path.GetFileName(aside));
                        r.Repair.Renames.Add(new KeyValuePair<string, string>(path, aside));
                    }
                    continue;
                }
                if (data.WorldUid != worldUid)
                {
                    // Another world: a real state, and not this store. Never delete it, never read it.
                    string aside = Unique(fs, path, "orphan", stamp);
                    r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture,
                        "{0} belongs to another world (world UID {1}; this world is {2}, a new world reusing the name?): not loaded, renamed aside to {3}",
                        name, data.WorldUid, worldUid, Path.GetFileName(aside)));
                    r.Repair.Renames.Add(new KeyValuePair<string, string>(path, aside));
                    continue;
                }
                // Every usable slot records its seq and schema, not only the loaded one; the
                // barrier test further down reads the schemas.
                r.SnapshotSeqs[i] = data.LastJournalSeq;
                r.SnapshotSchemas[i] = data.Schema;
                // The first usable slot in .hoard, .old, .old2 order is the one loaded.
                if (chosen == null) { chosen = data; chosenIndex = i; }
            }
            // Checked only after all three slots, so a newer-format file in any slot refuses the
            // store even when an earlier slot decoded.
            if (r.TooNew != null) return Refuse(r);

            // A `.new` next to the old files is a snapshot that never got as far as being called one.
            if (fs.Exists(p.New)) r.Repair.Deletes.Add(p.New);
            if (fs.Exists(p.JournalNew)) r.Repair.Deletes.Add(p.JournalNew);

            // With no usable snapshot, replay starts from an empty model, LoadedSchema is 0 and
            // Source is "none".
            var model = chosen != null ? StoreFormat.ToModel(chosen) : new StoreModel();
            r.LoadedSchema = chosen != null ? chosen.Schema : (ushort)0;
            r.Source = chosenIndex >= 0 ? slotNames[chosenIndex] : "none";
            r.SnapshotSeq = model.LastSeq;
            // Index 1 or 2 means every slot before it was missing or unusable.
            if (chosenIndex > 0)
                r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture,
                    "loaded the FALLBACK snapshot {0}{1} (seq {2}): the newer one(s) were unusable; the journal replays everything after it",
                    p.SnapshotFile, chosenIndex == 1 ? ".old" : ".old2", r.SnapshotSeq));

            // --- the segments, oldest first: rotated (numbered) then the active one ---
            var segs = new List<Seg>();
            int maxOrdinal = 0;
            foreach (var name in fs.ListNames(p.Dir))
            {
                // Names that don't parse as numbered segments are ignored.
                if (!p.TryParseSegment(name, out int n)) continue;
                segs.Add(new Seg { N = n, Path = Path.Combine(p.Dir, name) });
                if (n > maxOrdinal) maxOrdinal = n;
            }
            // Sorted by ordinal so the chain runs oldest first; NextSegment is one past the
            // highest ordinal, e.g. ordinals 3, 4 and 7 give 8, and no rotated segment gives 1.
            segs.Sort((a, b) => a.N.CompareTo(b.N));
            r.NextSegment = maxOrdinal + 1;
            // The active journal goes last with N 0, which is what makes Seg.Active true for it.
            if (fs.Exists(p.Journal))
                segs.Add(new Seg { N = 0, Path = p.Journal });

            foreach (var seg in segs)
            {
                seg.File = Path.GetFileName(seg.Path);
                try
                {
                    var content = fs.ReadAll(seg.Path);
                    seg.Length = content.Length;
                    seg.Scan = ScanSegment(content, seg.Active);
                    // Any version other than 2 counts as old here, including a header that failed
                    // to decode.
                    if (seg.Scan.Version != 2)
                        oldFiles.Add(new KeyValuePair<string, byte[]>(seg.Path, content));
                }
                catch (Exception e) { seg.ReadError = e.Message; }

                // A segment in a newer format refuses the store, whatever the snapshot covers.
                if (seg.Scan != null && seg.Scan.HeaderNewer)
                    r.TooNew ??= "journal " + seg.File + ": " + seg.Scan.HeaderError;
            }
            // Same as for snapshots: one newer-format segment refuses the whole store.
            if (r.TooNew != null) return Refuse(r);

            // --- validate the chain ---
            var journal = new List<Line>();
            long maxSeq = 0;
            // The highest seq the chain is known to reach; it starts at the snapshot's seq, and
            // once a segment can't be trusted it becomes null, which turns off the gap check for
            // every later segment.
            long? watermark = r.SnapshotSeq;
            bool first = true;
            Seg active = null;
            foreach (var seg in segs)
            {
                var sc = seg.Scan;
                // No usable header and no lines after it: an empty file, a partial first line, or
                // a lone bad header. Nothing can be lost here, so the watermark is left alone.
                if (sc != null && !sc.HeaderOk && sc.ExtraLines == 0)
                {
                    if (seg.Active)
                    {
                        if (seg.Length > 0)
                            r.Note(StoreLog.Warn, string.Format(CultureInfo.InvariantCulture, "journal {0} holds only a partial header ({1} B); it is recreated", seg.File, seg.Length));
                        // The active journal is planned to be recreated rather than deleted.
                        r.Repair.RecreatePath = seg.Path;
                        r.ActiveLength = 0;
                    }
                    else
                    {
                        r.Note(StoreLog.Warn, string.Format(CultureInfo.InvariantCulture, "journal segment {0} is empty ({1} B); deleted", seg.File, seg.Length));
                        r.Repair.Deletes.Add(seg.Path);
                    }
                    continue;
                }

                if (sc == null || !sc.HeaderOk)
                {
                    // Scan is null only when ReadAll threw, so the reason names the read error.
                    string why = sc == null ? "can't be read (" + seg.ReadError + ")" : string.Format(CultureInfo.InvariantCulture, "has no usable header ({0}) over {1} line(s)", sc.HeaderError, sc.ExtraLines);
                    if (sc != null) Floor(r, sc.Lines);                            // we cannot trust it, but we must not re-issue over it
                    // For a rotated segment, the next segment with a usable header bounds every
                    // seq this one can hold; the active one, or one with no such later segment,
                    // gets null and makes the store read-only.
                    long? prev = seg.Active ? null : NextPrev(segs, segs.IndexOf(seg));
                    // E.g. with snapshot seq 100 and a later segment whose PrevSeq is 80, every
                    // seq here is at most 80 and already in the snapshot.
                    if (prev != null && prev.Value <= r.SnapshotSeq)
                    {
                        // The snapshot covers everything in it. It is not needed: leave it where it was.
                        r.Note(StoreLog.Warn, string.Format(CultureInfo.InvariantCulture, "journal segment {0} {1}, but the snapshot covers everything in it (seq <= {2}); it is not needed and left as it is", seg.File, why, prev.Value));
                        // Math.Max is needed because Length stays -1 when the file couldn't be
                        // read.
                        r.Rotated.Add(new SegmentInfo { N = seg.N, Path = seg.Path, MaxSeq = prev.Value, Size = Math.Max(0, seg.Length) });
                    }
                    else
                        Unwritable(r, seg.File, "journal " + seg.File + " " + why + " and may hold acknowledged changes after the snapshot (seq > " + r.SnapshotSeq + ")");
                    watermark = null;                                              // it breaks the chain from here on
                    if (seg.Active) r.ActiveLength = 0;
                    continue;
                }

                // A foreign segment is renamed aside without touching the watermark, so the next
                // segment is checked against the one before this.
                if (sc.WorldUid != worldUid)
                {
                    string aside = Unique(fs, seg.Path, "orphan", stamp);
                    r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture,
                        "journal {0} belongs to another world (world UID {1}; this world is {2}): not replayed, renamed aside to {3}",
                        seg.File, sc.WorldUid, worldUid, Path.GetFileName(aside)));
                    r.Repair.Renames.Add(new KeyValuePair<string, string>(seg.Path, aside));
                    if (seg.Active) r.ActiveLength = 0;
                    continue;
                }

                // Ends as the last segment that passed the header and world checks, which may be a
                // rotated one; the barrier test reads its version.
                active = seg;
                if (sc.Version == 1)
                {
                    r.V1Segments++;
                    int haveStIds = 0;
                    // A version-1 header should carry no store ids and no BIND lines; these are
                    // counted only for the note.
                    foreach (var l in sc.Lines) if (l.Event.StoreId != 0 || l.Event.Kind == EventKind.Bind) haveStIds++;
                    if (haveStIds > 0)
                        r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture, "journal {0} has a 1.0 (version 1) header but {1} line(s) of a 1.1 store (st= or BIND): only a bug writes that. They are applied as decoded, each item in its own store", seg.File, haveStIds));
                }

                // The chain: this segment starts where the snapshot ends, or one segment ago.
                if (watermark != null && sc.PrevSeq > watermark.Value)
                {
                    // E.g. snapshot seq 100 and a first segment with PrevSeq 40 and lines up to 60
                    // leave the watermark at 60; a next segment with PrevSeq 90 names seqs 61..90,
                    // only an info note since 90 ≤ 100, while PrevSeq 130 makes the store
                    // read-only.
                    string gap = string.Format(CultureInfo.InvariantCulture, "seqs {0}..{1}", watermark.Value + 1, sc.PrevSeq);
                    if (sc.PrevSeq > r.SnapshotSeq)
                        Unwritable(r, seg.File, "journal " + gap + " are missing before " + seg.File + " (" + (first ? "the oldest journal segment starts after the snapshot" : "a segment between is gone") + "): acknowledged changes in them are lost");
                    else
                        r.Note(StoreLog.Info, "journal " + gap + " before " + seg.File + " are gone, but the snapshot covers them");
                }
                // Only changes the wording of the gap note.
                first = false;

                // PrevSeq counts toward the highest written seq even for a segment with no lines.
                if (sc.PrevSeq > maxSeq) maxSeq = sc.PrevSeq;

                foreach (var bad in sc.Bad)
                {
                    r.BadLines++;
                    // BadLines keeps counting past Cap; only the notes stop.
                    if (r.BadLines <= Cap)
                        r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture, "journal {0} line {1} is damaged ({2}): skipped, the rest of the journal still replays", seg.File, bad.LineNo, bad.Error));
                }
                // A .bad copy is planned for damaged lines in the kept part or damaged complete
                // lines in the dropped tail; the segment itself stays in place.
                if (sc.Bad.Count > 0 || sc.TornDamaged > 0)
                    r.Repair.CopyAside.Add(new KeyValuePair<string, string>(seg.Path, Unique(fs, seg.Path, "bad", stamp)));

                if (seg.Active)
                {
                    // Only the active segment can be torn; ScanSegment sets ValidLength to the
                    // full length for rotated ones.
                    r.ActiveLength = sc.ValidLength;
                    if (sc.ValidLength < seg.Length)
                    {
                        r.TornLines = sc.TornLines;
                        r.TornBytes = seg.Length - sc.ValidLength;
                        // TornDamaged 0 means every dropped line was unterminated or part of an
                        // unfinished batch.
                        if (sc.TornDamaged == 0)
                            r.Note(StoreLog.Warn, string.Format(CultureInfo.InvariantCulture, "journal {0}: dropped a torn tail of {1} line(s), {2} B (a write cut short by a crash: its fsync never completed, so it was never acknowledged){3}",
                                seg.File, sc.TornLines, r.TornBytes, sc.TornReason.Length > 0 ? ": " + sc.TornReason : ""));
                        else
                            r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture, "journal {0}: dropped its last {1} line(s), {2} B, because {3} complete line(s) there are damaged ({4}): either a crash tore the write or an acknowledged change was damaged on disk; the file is kept as a .bad copy",
                                seg.File, sc.TornLines, r.TornBytes, sc.TornDamaged, sc.TornReason));
                        // The cut is only planned, at the first dropped line's offset.
                        r.Repair.TruncatePath = seg.Path;
                        r.Repair.TruncateTo = sc.ValidLength;
                    }
                }

                long highest = 0;
                foreach (var l in sc.Lines)
                {
                    // The file name is set on each line so replay notes can point at it.
                    l.File = seg.File;
                    journal.Add(l);
                    if (l.Event.Seq > highest) highest = l.Event.Seq;
                }
                if (highest > maxSeq) maxSeq = highest;
                // E.g. a segment with PrevSeq 50 and no lines leaves the watermark at 50, so the
                // next segment must start at or before seq 50 to avoid a gap.
                watermark = Math.Max(sc.PrevSeq, highest);

                // A rotated segment with no lines gets MaxSeq 0.
                if (!seg.Active)
                    r.Rotated.Add(new SegmentInfo { N = seg.N, Path = seg.Path, MaxSeq = highest, Size = seg.Length });
            }
            // The highest PrevSeq or line seq over the segments that passed the checks.
            r.LastWrittenSeq = maxSeq;

            var pastBarrier = false;
            // Any slot, not only the loaded one, at schema 2 or more means the barrier is already
            // passed.
            foreach (var v in r.SnapshotSchemas) if (v >= 2) pastBarrier = true;
            // Without a checked segment, the loaded snapshot's schema decides.
            r.NeedsBarrier = !pastBarrier && (active != null ? active.Scan.Version == 1 : r.LoadedSchema == 1);
            if (r.NeedsBarrier) r.V1Files = oldFiles;

            // --- backfill on a version-1 store only ---
            if (r.LoadedSchema == 1)
                r.HistoryBackfilled = Backfill(model, journal, r.SnapshotSeq);

            // Each replayed line must be strictly newer than the last seq applied or attempted.
            long lastSeq = model.LastSeq;
            // Floors take every trusted line, including the ones the snapshot already covers.
            Floor(r, journal);
            foreach (var l in journal)
            {
                var ev = l.Event;
                // Lines the snapshot covers are counted, not applied.
                if (ev.Seq <= r.SnapshotSeq) { r.Covered++; continue; }
                if (ev.Seq <= lastSeq)
                {
                    r.Unapplied++;
                    // Unlike failed applies, each out-of-order line is noted regardless of Cap.
                    r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture, "journal {0} line {1}: seq {2} is not after {3} (out of order): skipped", l.File, l.LineNo, ev.Seq, lastSeq));
                    continue;
                }
                // Only InvalidOperationException is caught here; any other exception leaves Load.
                try { model.Apply(ev); }
                catch (InvalidOperationException e)
                {
                    r.Unapplied++;
                    if (r.Unapplied <= Cap)
                        r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture, "journal {0} line {1} doesn't apply ({2}): skipped", l.File, l.LineNo, e.Message));
                    // The seq advances past a line that failed, so a later line repeating this seq
                    // is counted as out of order.
                    lastSeq = ev.Seq;
                    continue;
                }
                lastSeq = ev.Seq;
                // ReplayFirst is set once, by the first line that applies.
                if (r.Replayed == 0) r.ReplayFirst = ev.Seq;
                r.ReplayLast = ev.Seq;
                r.Replayed++;
            }

            // Anomalies the model gathered while applying are noted after the whole replay.
            foreach (var a in model.DrainAnomalies())
                r.Note(StoreLog.Error, "journal replay: " + a);
            if (r.BadLines > Cap) r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture, "{0} damaged journal lines in all ({1} more not listed)", r.BadLines, r.BadLines - Cap));
            if (r.Unapplied > Cap) r.Note(StoreLog.Error, string.Format(CultureInfo.InvariantCulture, "{0} journal lines didn't apply in all ({1} more not listed)", r.Unapplied, r.Unapplied - Cap));

            // Model is set only on this path; the two refusals return before it.
            r.Model = model;
            return r;
        }

        /// <summary>
        /// Returns the PrevSeq of the first later segment whose header decoded, or null if there is
        /// none.
        /// </summary>
        private static long? NextPrev(List<Seg> segs, int i)
        {
            for (int k = i + 1; k < segs.Count; k++)
            {
                var sc = segs[k].Scan;
                if (sc != null && sc.HeaderOk) return sc.PrevSeq;
            }
            return null;
        }

        // ----------------------------------------------------------------
        // Backfill: a version-1 store has no history. The journal lines the snapshot covers give it one.
        // ----------------------------------------------------------------
        private static int Backfill(StoreModel model, List<Line> lines, long snapshotSeq)
        {
            // Items that some line takes out again.
            var taken = new HashSet<ulong>();
            // Built from every line, including those after the snapshot, so a Put can keep its
            // history when the item is taken later.
            foreach (var l in lines) if (l.Event.Kind == EventKind.Take) taken.Add(l.Event.ItemId);

            // The latest blob per item seen so far in line order, used by events that carry no
            // blob of their own.
            var blobs = new Dictionary<ulong, byte[]>();
            int n = 0;
            foreach (var l in lines)
            {
                var ev = l.Event;
                // Only lines the snapshot covers become history; replay handles the rest.
                if (ev.Seq > snapshotSeq) continue;
                switch (ev.Kind)
                {
                    // A Put records its blob first, then is kept only if the item is still in the
                    // model or some line takes it out.
                    case EventKind.Put: if (ev.Blob != null) blobs[ev.ItemId] = ev.Blob; if (!model.Items.ContainsKey(ev.ItemId) && !taken.Contains(ev.ItemId)) continue; break;
                    // A Take is kept only when the item is no longer in the model.
                    case EventKind.Take: if (model.Items.ContainsKey(ev.ItemId)) continue; break;
                    case EventKind.Tier: break;
                    case EventKind.Restore: break;
                    // Kinds other than Put, Take, Tier and Restore leave no history.
                    default: continue;
                }
                byte[] blob = null;
                // E.g. a Tier line without a blob gets the blob of the last Put of that item
                // before it, or null if none came before.
                if (ev.Blob == null) blobs.TryGetValue(ev.ItemId, out blob);
                var h = HistoryFacts.From(ev, blob);
                var store = model.Store(ev.StoreId);
                // Counted only when both the history entry and the line's store exist.
                if (h != null && store != null) { store.AddHistory(h); n++; }
            }
            return n;
        }

        // ----------------------------------------------------------------
        // Floors: the largest seq, item id and store id the given lines show.
        // ----------------------------------------------------------------
        private static void Floor(RecoveryResult r, List<Line> lines)
        {
            // The item-id floor comes from Put lines only; seq and store-id floors from every
            // line.
            foreach (var l in lines)
            {
                if (l.Event.Seq > r.MaxSeqSeen) r.MaxSeqSeen = l.Event.Seq;
                if (l.Event.Kind == EventKind.Put && l.Event.ItemId > r.MaxItemIdSeen) r.MaxItemIdSeen = l.Event.ItemId;
                if (l.Event.StoreId > r.MaxStoreIdSeen) r.MaxStoreIdSeen = l.Event.StoreId;
            }
        }

        /// <summary>
        /// Each call adds a note; Unwritable keeps only the first reason.
        /// </summary>
        private static void Unwritable(RecoveryResult r, string file, string why)
        {
            r.Note(StoreLog.Error, why + ". The store opens READ-ONLY and writes nothing until " + file + " is restored (or removed on purpose) and the server restarts");
            r.Unwritable ??= why;
        }

        /// <summary>
        /// A store written by a newer version: drop every planned change on disk, including the renames of damaged files, and say so.
        /// </summary>
        private static RecoveryResult Refuse(RecoveryResult r)
        {
            // Notes made before the refusal stay in the result; only the repair plan is emptied.
            r.Repair.Renames.Clear();
            r.Repair.Deletes.Clear();
            r.Repair.CopyAside.Clear();
            r.Repair.TruncatePath = null;
            r.Repair.RecreatePath = null;
            r.Note(StoreLog.Error, r.TooNew + ". This Hoard is older than the one that wrote the store: it does NOT open it and changes nothing on disk. Install the newer Hoard again");
            return r;
        }

        /// <summary>A name beside `path` that nothing in the folder has yet: the stamp, then `-2`, `-3` and on.</summary>
        private static string Unique(IFileSystem fs, string path, string what, string stamp)
        {
            // Tries the bare stamp, then stamp-2 up to stamp-999; if all exist, the last tried
            // name is returned anyway.
            string p = StorePaths.Aside(path, what, stamp);
            for (int i = 2; fs.Exists(p) && i < 1000; i++)
                p = StorePaths.Aside(path, what, stamp + "-" + i.ToString(CultureInfo.InvariantCulture));
            return p;
        }

        /// <summary>The smallest snapshot seq over the slots; an empty slot counts as 0.</summary>
        public static long NeededSeq(long?[] snapshotSeqs)
        {
            // E.g. slots at 120, 90 and 80 give 80, and 120, 90 and an empty slot give 0.
            long n = long.MaxValue;
            foreach (var v in snapshotSeqs) n = Math.Min(n, v ?? 0);
            // An empty array leaves n at long.MaxValue and returns 0.
            return n == long.MaxValue ? 0 : n;
        }

        // ----------------------------------------------------------------
        // Reading a journal, and the pieces a test needs on their own
        // ----------------------------------------------------------------
        private sealed class Seg { public int N; public string Path = ""; public string File = ""; public long Length = -1; public bool Active { get { return N == 0; } } public Scan Scan; public string ReadError = ""; }
        internal sealed class Line { public JournalEvent Event = new JournalEvent(); public long BatchEnd; public int LineNo; public long Offset; public string File = ""; }
        /// <summary>
        /// Complete is false only for a final piece with no newline after it.
        /// </summary>
        private struct Raw { public int Start, Length; public bool Complete; }
        private sealed class BadLine { public int LineNo; public string Error = ""; }

        private sealed class Scan
        {
            public string HeaderError = "";
            public bool HeaderOk;
            public bool HeaderNewer;
            /// <summary>
            /// Taken from the header; meaningful only when HeaderOk is true.
            /// </summary>
            public long WorldUid, PrevSeq;
            public int Version;
            public long ValidLength;                // bytes that should be kept; = content.Length if nothing is torn
            public int TornLines;                    // tail lines that will not survive the next rewrite
            public int TornDamaged;                  // complete lines among them that will not decode (a damaged shape, not a crash)
            /// <summary>
            /// Lines after the header, decodable or not.
            /// </summary>
            public int ExtraLines;
            public readonly List<Line> Lines = new List<Line>();
            public readonly List<BadLine> Bad = new List<BadLine>();
            /// <summary>
            /// Reason for the first dropped line counted from the end, or for an unfinished batch.
            /// </summary>
            public string TornReason = "";
        }

        /// <summary>
        /// Decodes every line first, then decides where the kept run ends, since that depends on
        /// which tail lines decode.
        /// </summary>
        private static Scan ScanSegment(byte[] content, bool active)
        {
            var sc = new Scan();
            var raws = new List<Raw>();
            int i = 0;
            while (i < content.Length)
            {
                // Splits on '\n' only; a '\r' before it stays in the line.
                int nl = Array.IndexOf(content, (byte)'\n', i);
                if (nl < 0) { raws.Add(new Raw { Start = i, Length = content.Length - i, Complete = false }); break; }
                raws.Add(new Raw { Start = i, Length = nl - i, Complete = true });
                i = nl + 1;
            }
            // A first line without its newline is a partial header, and nothing after it is read.
            if (raws.Count == 0 || !raws[0].Complete)
            {
                sc.HeaderError = raws.Count == 0 ? "empty" : "partial header";
                sc.ValidLength = 0;
                return sc;
            }
            // A header that isn't valid UTF-8 is passed on as an empty string and fails to decode
            // there.
            string header = Decode(content, raws[0], out _) ?? "";
            sc.HeaderOk = StoreFormat.TryDecodeHeader(header, out sc.WorldUid, out sc.PrevSeq, out sc.HeaderError, out sc.HeaderNewer, out sc.Version);
            // The header's length including its newline, the length kept when every line is
            // dropped.
            long headerEnd = raws[0].Length + 1;

            // decode everything first; where the valid run ends depends on knowing which lines decode

            var lines = new List<Line>();
            var reasons = new List<string>();
            // raws[k] becomes lines[k-1] and is line number k+1 in the file.
            for (int k = 1; k < raws.Count; k++)
            {
                var raw = raws[k];
                // Only the last piece can be incomplete; it is never decoded.
                string line = raw.Complete ? Decode(content, raw, out _) : null;
                if (!raw.Complete) { reasons.Add("unterminated"); lines.Add(null); continue; }
                if (line == null) { reasons.Add("not UTF-8"); lines.Add(null); continue; }
                if (StoreFormat.TryDecodeLine(line, out var ev, out var be, out var reason))
                {
                    lines.Add(new Line { Event = ev, BatchEnd = be, LineNo = k + 1, Offset = raw.Start });
                    reasons.Add(null);
                }
                else
                {
                    lines.Add(null);
                    reasons.Add(reason);
                }
            }
            sc.ExtraLines = lines.Count;

            // With a bad header no line is trusted: decoded lines go to Lines only so Load can
            // raise its floors, and Bad, TornLines and ValidLength stay at their defaults.
            if (!sc.HeaderOk)
            {
                foreach (var l in lines) if (l != null) sc.Lines.Add(l);
                return sc;
            }

            int valid = lines.Count;

            // lines[j] comes from raws[j+1], so raws[valid].Complete asks whether a dropped line
            // had its newline: a complete undecodable tail line counts as damage, an unterminated
            // one as a crash.
            if (active)
            {
                // Torn at the tail: an undecodable tail line, or a batch cut off: its fsync never returned, so it was never acknowledged and a crash is allowed to lose it.
                for (; valid > 0 && lines[valid - 1] == null; valid--)
                { if (sc.TornReason.Length == 0) sc.TornReason = reasons[valid - 1]; if (raws[valid].Complete) sc.TornDamaged++; }
                if (valid > 0)
                {
                    var last = lines[valid - 1];
                    // E.g. lines with seq 5 (batch end 5), 6 (batch end 8) and 7 (batch end 8):
                    // the last stops before 8, so both batch lines are dropped and valid becomes
                    // 1.
                    if (last.BatchEnd > last.Event.Seq)
                    {
                        long be = last.BatchEnd;
                        int k = valid;
                        while (k > 0 && lines[k - 1] != null && lines[k - 1].BatchEnd == be) k--;
                        // An unfinished batch replaces any reason recorded while trimming
                        // undecodable lines.
                        sc.TornReason = string.Format(CultureInfo.InvariantCulture, "batch ending at seq {0} is incomplete (it stops at seq {1})", be, last.Event.Seq);
                        valid = k;
                    }
                }
                sc.TornLines = lines.Count - valid;
                // lines[valid] is the first dropped line, starting at raws[valid+1].Start; when
                // every line is dropped, only the header is kept.
                sc.ValidLength = valid == lines.Count ? content.Length : (valid == 0 ? headerEnd : raws[valid + 1].Start);
            }
            else
                sc.ValidLength = content.Length;            // a rotated segment is never written again: a bad line in it is damage, not a crash

            for (int k = 0; k < valid; k++)
                if (lines[k] != null) sc.Lines.Add(lines[k]);
                else sc.Bad.Add(new BadLine { LineNo = k + 2, Error = reasons[k] });

            return sc;
        }

        private static string Decode(byte[] content, Raw raw, out string error)
        {
            error = "";
            // Returns null on bytes that aren't valid UTF-8.
            try { return Utf8.GetString(content, raw.Start, raw.Length); }
            catch (Exception e) { error = e.Message; return null; }
        }

        /// <summary>The events of an in-memory segment (header optional), for tests.</summary>
        public static List<JournalEvent> ReadEvents(byte[] content)
        {
            var events = new List<JournalEvent>();
            int i = 0;
            while (i < content.Length)
            {
                int nl = Array.IndexOf(content, (byte)'\n', i);
                // A final piece without a newline is skipped.
                if (nl < 0) break;
                string line = Decode(content, new Raw { Start = i, Length = nl - i, Complete = true }, out _);
                i = nl + 1;
                // Header lines and lines that aren't UTF-8 are skipped, so the header is optional.
                if (line == null || StoreFormat.IsHeaderLine(line)) continue;
                if (StoreFormat.TryDecodeLine(line, out var ev, out _, out _)) events.Add(ev);
            }
            return events;
        }
    }
}
