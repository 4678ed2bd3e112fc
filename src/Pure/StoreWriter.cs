using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Hoard.Pure
{
    /// <summary>
    /// The single writer thread. It owns the active journal and the snapshot
    /// files. Jobs arrive through an in-memory queue, run here in order, and come
    /// back through Completed.
    /// An IO error while writing (open, write, sync, snapshot) lands in the job's
    /// Error, and a failed journal write is cut back to where it started; when
    /// that cut fails too, the store goes read-only.
    /// Log output is collected on the job (Notes) and emitted by whoever drains
    /// Completed, on the main thread; the writer itself stays BepInEx-free.
    /// </summary>
    public sealed class StoreWriter
    {
        public readonly IFileSystem Fs;
        public readonly StorePaths Paths;
        public readonly long WorldUid;
        public readonly bool Threaded;

        public readonly ConcurrentQueue<WriterJob> Completed = new ConcurrentQueue<WriterJob>();

        readonly object _gate = new object();
        readonly Queue<WriterJob> _queue = new Queue<WriterJob>();
        readonly object _statsGate = new object();
        Thread _thread;
        bool _stopping; // set by StopAndJoin; the loop drains the queue, then exits
        bool _stopped;  // the loop has exited (or never ran); Enqueue refuses after
        bool _busy;     // a job is executing right now (taken off the queue)

        // Active journal. Appender and length are owned by the writer thread;
        // Stats() reads the length under the same lock.
        IAppendFile _active;
        long _activeLength;
        long _lastWritten;

        // Rotated segments, oldest first, with each one's number.
        readonly List<SegmentInfo> _rotated;
        int _nextSegment; // the .N the next rotated journal becomes (>= 1)

        // The three snapshot files' seqs in the read order (current, .old, .old2):
        // null = the file isn't there or its seq is unknown.
        // Writer-thread state; DropSegments reads it in the same turn.
        readonly long?[] _snapSeqs;

        // _frozen is set at construction and never changed; _readOnly can be
        // entered from the writer thread (a failed write, a failed repair) so
        // it's volatile and only ever assigned once, null to reason.
        volatile string _readOnly;
        readonly string _frozen;
        volatile string _migrationPending; // set by SetMigrationPending on the main thread, read by Migrate on the writer thread

        long _syncs;
        long _bytesAppended;

        public StoreWriter(IFileSystem fs, StorePaths paths, long worldUid, RecoveryResult start, bool threaded)
        {
            Fs = fs ?? throw new ArgumentNullException("fs");
            Paths = paths ?? throw new ArgumentNullException("paths");
            WorldUid = worldUid;
            Threaded = threaded;
            _activeLength = start.ActiveLength;
            // The larger of the two is used, so a fresh journal header and the next rotated
            // segment never record a seq below one recovery already saw.
            _lastWritten = Math.Max(start.LastWrittenSeq, start.MaxSeqSeen);
            _rotated = new List<SegmentInfo>(start.Rotated);
            // Segment numbers start at 1.
            _nextSegment = Math.Max(1, start.NextSegment);
            // The array is cloned, so the rotations here don't change the caller's RecoveryResult.
            _snapSeqs = (long?[])start.SnapshotSeqs.Clone();
            _frozen = start.Unwritable;
            if (threaded)
            {
                _thread = new Thread(Loop) { IsBackground = true, Name = "Hoard store writer" };
                _thread.Start();
            }
        }
        /// <summary>
        /// A freeze set at construction takes precedence over a read-only reason entered later.
        /// </summary>
        public string ReadOnly { get { return _frozen ?? _readOnly; } }
        public string Frozen { get { return _frozen; } }
        public string MigrationPending { get { return _migrationPending; } }
        public void SetMigrationPending(string why) { _migrationPending = why; }
        public int ThreadId { get { return _thread != null ? _thread.ManagedThreadId : 0; } }

        public WriterStats Stats()
        {
            // This is the same lock as the writer's updates, so the lengths, the list and the seq
            // come from one moment.
            lock (_statsGate)
            {
                long rotatedBytes = 0;
                foreach (var l in _rotated) rotatedBytes += l.Size;
                return new WriterStats
                {
                    ActiveBytes = _activeLength,
                    RotatedSegments = _rotated.Count,
                    RotatedBytes = rotatedBytes,
                    LastWrittenSeq = _lastWritten,
                    Syncs = Interlocked.Read(ref _syncs),
                    BytesAppended = Interlocked.Read(ref _bytesAppended),
                    ReadOnly = ReadOnly,
                };
            }
        }

        /// <summary>Hand a job to the writer. After StopAndJoin the job is completed immediately
        /// as an error, so a worker that outlived shutdown never leaves a caller waiting forever.</summary>
        public void Enqueue(WriterJob job)
        {
            lock (_gate)
            {
                // Refusing once _stopping is set gives the drain a fixed end. A job queued after
                // _stopped would never run.
                if (!_stopped && !_stopping)
                {
                    _queue.Enqueue(job);
                    Monitor.PulseAll(_gate);
                    return;
                }
            }
            job.Error = "the store is closed";
            Complete(job);
        }

        /// <summary>Run every queued job on this thread until the queue is empty. With a real
        /// thread this waits (bounded) for it to go idle instead.</summary>
        public void PumpAll()
        {
            // PumpAll and WaitIdle call each other only across the Threaded branch, so neither
            // recurses.
            if (Threaded)
            {
                WaitIdle(TimeSpan.FromSeconds(30));
                return;
            }
            for (;;)
            {
                WriterJob job;
                lock (_gate)
                {
                    // The job is dequeued under the lock and run outside it, so a job that
                    // enqueues never holds _gate.
                    if (_queue.Count == 0) break;
                    job = _queue.Dequeue();
                }
                Execute(job);
            }
        }

        /// <summary>Block until the queue has drained and no job is running (jobs completed in
        /// that window stay in Completed for the caller to drain). False on timeout; always true
        /// when there is no real thread.</summary>
        public bool WaitIdle(TimeSpan timeout)
        {
            if (!Threaded) { PumpAll(); return true; }
            var sw = Stopwatch.StartNew();
            lock (_gate)
            {
                while (_queue.Count > 0 || _busy)
                {
                    var left = timeout - sw.Elapsed;
                    // Once the loop has exited nothing drains the queue, so waiting longer can't
                    // help.
                    if (left <= TimeSpan.Zero || _stopped) break;
                    Monitor.Wait(_gate, left);
                }
                return _queue.Count == 0 && !_busy;
            }
        }

        /// <summary>Stop taking jobs and wait (bounded) for the thread to drain the queue and
        /// close the active appender. False on timeout. Also safe with no real thread:
        /// everything queued is run here first.</summary>
        public bool StopAndJoin(TimeSpan timeout)
        {
            if (!Threaded)
            {
                PumpAll();
                // Later Enqueue calls complete at once with an error.
                lock (_gate) _stopped = true;
                CloseActive();
                return true;
            }
            lock (_gate)
            {
                _stopping = true;
                Monitor.PulseAll(_gate);
            }
            // False means the thread is still running and may still hold the appender.
            return _thread == null || _thread.Join(timeout);
        }

        // ---- the loop ----------------------------------------------------

        void Loop()
        {
            for (;;)
            {
                WriterJob job;
                lock (_gate)
                {
                    while (_queue.Count == 0 && !_stopping) Monitor.Wait(_gate);
                    // The loop exits only when stopping and the queue is empty, so every job
                    // queued before StopAndJoin still runs. The pulse wakes WaitIdle, which stops
                    // waiting once _stopped is set.
                    if (_queue.Count == 0) { _stopped = true; Monitor.PulseAll(_gate); break; }
                    job = _queue.Dequeue();
                    // _busy is set in the same lock as the dequeue. This way WaitIdle never sees
                    // an empty queue with no job marked running while a job sits between the two.
                    _busy = true;
                }
                Execute(job);
                // _busy is cleared only after Execute has put the job in Completed. So a true from
                // WaitIdle means every finished job is already there.
                lock (_gate) { _busy = false; Monitor.PulseAll(_gate); }
            }
            CloseActive();
        }

        void Execute(WriterJob job)
        {
            // Every exception is caught here, so a failing job never ends the loop and each job is
            // completed exactly once.
            try { job.Run(this); }
            catch (Exception e)
            {
                // If the job itself named the error, keep its message.
                if (job.Error == null) job.Error = "writer: " + e.GetType().Name + ": " + e.Message;
            }
            Complete(job);
        }

        void Complete(WriterJob job) { job.MarkFinished(); Completed.Enqueue(job); }

        // ---- AppendJob ---------------------------------------------------

        internal void Append(AppendJob job)
        {
            // The field is read once, because the volatile value can be set between two reads.
            string readOnly = ReadOnly;
            if (readOnly != null) { job.Refused = true; job.Error = "the store is read-only: " + readOnly; return; }
            {
                string pending = _migrationPending;
                if (pending != null)
                {
                    job.Refused = true;
                    job.Error = "the store's migration isn't done, so nothing is written: " + pending;
                    return;
                }
            }
            var sb = new StringBuilder();
            foreach (var e in job.Events) sb.Append(StoreFormat.EncodeLine(e, job.LastSeq));
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            try { EnsureActive(); }
            catch (Exception e) { CloseActive(); job.Fail(e, "opening the journal"); return; }

            // This is taken before the append. _activeLength moves only after a sync succeeds, so
            // it marks the end of the last durable batch.
            long target = _activeLength; // where the active file ends before this batch; the floor to cut back to
            try
            {
                _active.Append(bytes);
                // The batch counts as written only after Sync returns. The lengths and seqs below
                // move only after that.
                _active.Sync();
                job.SyncedTicks = Stopwatch.GetTimestamp();
            }
            catch (Exception e)
            {
                // The batch was refused: nothing in it counts as written. The
                // attempt is cut back off; when the cut fails too, the file might
                // still hold the batch, and the store says read-only with what it knows.
                job.Fail(e, "writing seq " + job.FirstSeq + ".." + job.LastSeq + " to the journal");
                // The appender is closed before the cut. The next batch reopens it through
                // EnsureActive at whatever length the file then has.
                CloseActive();
                try
                {
                    Fs.Truncate(Paths.Journal, target);
                    // The length is read back rather than trusting Truncate, and a mismatch is
                    // treated like a failed cut.
                    long now = Fs.Length(Paths.Journal);
                    if (now != target) throw new IOException("the journal is " + now + " B after cutting it to " + target + " B");
                    job.Note(StoreLog.Info, "journal cut back to " + target + " B: the failed batch left nothing on disk");
                }
                catch (Exception ce)
                {
                    EnterReadOnly("after a failed write the journal could not be cut back to "
                        + target + " B (" + ce.Message + "), so seq " + job.FirstSeq + ".." + job.LastSeq
                        + " may still be on disk");
                    job.ReadOnlyEntered = true;
                }
                return;
            }

            lock (_statsGate)
            {
                _activeLength += bytes.Length;
                // _lastWritten only ever rises.
                if (job.LastSeq > _lastWritten) _lastWritten = job.LastSeq;
            }
            job.Bytes = bytes.Length;
            Interlocked.Increment(ref _syncs);
            Interlocked.Add(ref _bytesAppended, bytes.Length);
            // Rotation comes after the counters move, so the rotated segment's Size and MaxSeq
            // include this batch.
            MaybeRotate(job, job.MaxBytes);
        }

        // ---- SnapshotJob -------------------------------------------------

        internal void Snapshot(SnapshotJob job)
        {
            if (_frozen != null) { job.Error = "the store is frozen (nothing is written): " + _frozen; return; }
            if (_migrationPending != null) { job.Error = "the store's migration isn't done (nothing is written): " + _migrationPending; return; }
            byte[] bytes = StoreFormat.EncodeSnapshot(job.Data);
            job.Bytes = bytes.Length;
            // 1. the whole file under its .new name
            try { Fs.WriteAllDurable(Paths.New, bytes); }
            catch (Exception e)
            {
                job.Fail(e, "writing " + Path.GetFileName(Paths.New));
                try { Fs.Delete(Paths.New); } catch { }
                return; // the journal still holds everything (nothing pruned yet)
            }
            // 2-5. rotate the chain
            try
            {
                // The order is: drop .old2, move .old to .old2, move the current file to .old,
                // then move .new into place. Each seq slot moves with its file, so after a failure
                // partway _snapSeqs still matches the disk. Example: seqs {90, 60, 30} and a new
                // snapshot at 120 become {120, 90, 60}.
                if (Fs.Exists(Paths.Old2)) { Fs.Delete(Paths.Old2); _snapSeqs[2] = null; }
                if (Fs.Exists(Paths.Old)) { Fs.Rename(Paths.Old, Paths.Old2); _snapSeqs[2] = _snapSeqs[1]; _snapSeqs[1] = null; }
                if (Fs.Exists(Paths.Snapshot)) { Fs.Rename(Paths.Snapshot, Paths.Old); _snapSeqs[1] = _snapSeqs[0]; _snapSeqs[0] = null; }
                Fs.Rename(Paths.New, Paths.Snapshot);
                _snapSeqs[0] = job.Data.LastJournalSeq;
            }
            catch (Exception e) { job.Fail(e, "replacing the snapshot files"); return; }
            // A dated copy of the same bytes, pruned to the newest job.Copies.
            if (job.CopyStamp != null)
            {
                string path = Paths.Copy(job.CopyStamp);
                try
                {
                    Fs.WriteAllDurable(path, bytes);
                    job.CopyPath = path;
                    // Copies are pruned after the write, so the new copy counts towards the ones
                    // kept.
                    job.CopiesDeleted = PruneCopies(job.Copies, job);
                }
                catch (Exception e) { job.CopyError = Path.GetFileName(path) + ": " + e.Message; }
            }
            // Journal segments the chain no longer needs for replay.
            DropSegments(job);
        }

        // ---- RepairJob ---------------------------------------------------

        internal void Repair(RepairJob job)
        {
            RepairPlan plan = job.Plan;
            if (_frozen != null)
            {
                if (!plan.Empty) job.Note(StoreLog.Warn, "nothing on disk was repaired or renamed: the store is frozen until restart");
                return;
            }
            try { Fs.EnsureDir(Paths.Dir); }
            catch (Exception e) { EnterReadOnly("the folder " + Paths.Dir + " can't be created (" + e.Message + ")"); job.Fail(e, "creating the folder"); return; }
            // The steps run in this order: leftovers deleted, damaged files copied aside, renames,
            // the torn tail cut, then the journal replaced. A failed delete or copy is only a
            // warning. A failed rename, cut or replace makes the store read-only, and the later
            // steps still run.
            foreach (var del in plan.Deletes)
            {
                try { Fs.Delete(del); job.Note(StoreLog.Info, "deleted leftover " + Path.GetFileName(del)); }
                catch (Exception e) { job.Note(StoreLog.Warn, "couldn't delete leftover " + Path.GetFileName(del) + ": " + e.Message); }
            }
            foreach (var kv in plan.CopyAside)
            {
                try
                {
                    Fs.WriteAllDurable(kv.Value, Fs.ReadAll(kv.Key));
                    job.Note(StoreLog.Warn, "saved a copy of " + Path.GetFileName(kv.Key) + " as " + Path.GetFileName(kv.Value) + " (it has a damaged line)");
                }
                catch (Exception e) { job.Note(StoreLog.Warn, "couldn't copy " + Path.GetFileName(kv.Key) + " aside: " + e.Message); }
            }
            foreach (var kv in plan.Renames)
            {
                try { Fs.Rename(kv.Key, kv.Value); }
                catch (Exception e)
                {
                    // The damaged file stays where it is, and the store goes read-only.
                    EnterReadOnly(Path.GetFileName(kv.Key) + " couldn't be renamed aside to " + Path.GetFileName(kv.Value) + " (" + e.Message + ")");
                    job.Fail(e, "renaming " + Path.GetFileName(kv.Key) + " aside");
                }
            }
            if (plan.TruncatePath != null)
            {
                try
                {
                    Fs.Truncate(plan.TruncatePath, plan.TruncateTo);
                    long now = Fs.Length(plan.TruncatePath);
                    if (now != plan.TruncateTo) throw new IOException("it is " + now + " B after cutting it to " + plan.TruncateTo + " B");
                    // The active length follows the file only once the cut is confirmed by the
                    // read-back.
                    lock (_statsGate) _activeLength = plan.TruncateTo;
                }
                catch (Exception e) { EnterReadOnly("the torn tail of " + Path.GetFileName(plan.TruncatePath) + " couldn't be cut off (" + e.Message + ")"); job.Fail(e, "cutting the torn journal tail"); }
            }
            if (plan.RecreatePath != null)
            {
                try
                {
                    Fs.Delete(plan.RecreatePath);
                    // Zero matches the deleted file, and EnsureActive writes a new header before
                    // the next batch.
                    lock (_statsGate) _activeLength = 0;
                }
                catch (Exception e) { EnterReadOnly("the unusable journal " + Path.GetFileName(plan.RecreatePath) + " couldn't be replaced (" + e.Message + ")"); job.Fail(e, "replacing the journal"); }
            }
        }

        // ---- MigrationJob ------------------------------------------------

        internal void Migrate(MigrationJob job)
        {
            {
                string readOnly = ReadOnly;
                // Only read-only is checked here, because _migrationPending is what this job
                // clears.
                if (readOnly != null) { job.Skipped = true; job.Error = "the store is read-only: " + readOnly; return; }
            }
            string stamp = job.Stamp;
            // This tries the stamp, then stamp-2 up to stamp-999, while a set by that name is
            // taken. For example, a taken "S" becomes "S-2".
            for (int n = 2; V1SetTaken(job, stamp) && n < 1000; n++) stamp = job.Stamp + "-" + n.ToString(CultureInfo.InvariantCulture);

            var entries = new List<V1Manifest.Entry>();
            // 1-4. the copies and their manifest, each written as .new and then
            // renamed. A failure at any point leaves a set the manifest doesn't name.
            try
            {
                Fs.EnsureDir(Paths.Dir);
                foreach (var kv in job.Files)
                {
                    string copyPath = StorePaths.V1Copy(kv.Key, stamp);
                    // Each copy goes to .new and is then renamed, so a copy under its final name
                    // is always whole.
                    Fs.WriteAllDurable(copyPath + ".new", kv.Value);
                    Fs.Rename(copyPath + ".new", copyPath);
                    entries.Add(new V1Manifest.Entry { Copy = Path.GetFileName(copyPath), Original = Path.GetFileName(kv.Key), Size = kv.Value.Length, Crc = Crc32.Compute(kv.Value) });
                }
                string donePath = Paths.V1Done(stamp);
                // The manifest is written last, so it only appears once every copy it names is in
                // place.
                Fs.WriteAllDurable(donePath + ".new", Encoding.UTF8.GetBytes(V1Manifest.Encode(WorldUid, stamp, entries)));
                Fs.Rename(donePath + ".new", donePath);
            }
            catch (Exception e) { job.FailedStep = 1; job.Fail(e, "writing the 1.0 copy set v1-" + stamp); return; }
            job.SetStamp = stamp;
            job.SetFiles = entries.Count;
            // 5. the v2 journal, begun cleanly. The journal it replaces is
            // renamed as one more rotated segment.
            try
            {
                // The appender is closed before the journal file is renamed from under it.
                CloseActive();
                if (Fs.Exists(Paths.Journal))
                {
                    int n = _nextSegment;
                    string seg = Paths.Segment(n);
                    Fs.Rename(Paths.Journal, seg);
                    lock (_statsGate)
                    {
                        _nextSegment++;
                        _rotated.Add(new SegmentInfo { N = n, Path = seg, MaxSeq = _lastWritten, Size = Math.Max(0, _activeLength) });
                        _activeLength = 0;
                    }
                    job.RotatedTo = seg;
                }
                EnsureActive();
            }
            catch (Exception e) { CloseActive(); job.FailedStep = 2; job.Fail(e, "starting the version-2 journal"); return; }
            // Appends and snapshots are refused until this point.
            _migrationPending = null;
        }

        bool V1SetTaken(MigrationJob job, string stamp)
        {
            string done = Paths.V1Done(stamp);
            // A .new leftover counts as taken too, so files from an interrupted attempt are never
            // overwritten or reused.
            if (Fs.Exists(done) || Fs.Exists(done + ".new")) return true;
            foreach (var kv in job.Files)
            {
                string copyPath = StorePaths.V1Copy(kv.Key, stamp);
                if (Fs.Exists(copyPath) || Fs.Exists(copyPath + ".new")) return true;
            }
            return false;
        }

        // ---- ExportJob ---------------------------------------------------
        internal void Export(ExportJob job)
        {
            var sb = new StringBuilder();
            foreach (var s in job.Items) sb.Append(StoreFormat.ExportLine(s.StoreId, s.Id, s.Blob)).Append('\n');
            string path = Paths.Export(job.Stamp);
            try { Fs.WriteAllDurable(path, Encoding.ASCII.GetBytes(sb.ToString())); job.Path = path; }
            // Debug only: a failed debug file never touches the player's store.
            catch (Exception e) { job.Fail(e, "writing " + Path.GetFileName(path)); }
        }

        // ---- ReadJournalJob ----------------------------------------------

        internal void ReadJournal(ReadJournalJob job)
        {
            // Built on the writer thread because the rotated list is writer-owned.
            var files = new List<string>();
            lock (_statsGate)
            {
                var rotated = new List<SegmentInfo>(_rotated);
                // Paths are sorted by number with the active journal last, so events come oldest
                // segment first. The files are read outside the lock.
                rotated.Sort((a, b) => a.N.CompareTo(b.N));
                foreach (var l in rotated) files.Add(l.Path);
            }
            if (Fs.Exists(Paths.Journal)) files.Add(Paths.Journal);
            foreach (string path in files)
            {
                byte[] bytes;
                try { bytes = Fs.ReadAll(path); }
                catch (Exception e) { job.Note(StoreLog.Warn, "couldn't read " + Path.GetFileName(path) + ": " + e.Message); continue; }
                foreach (var e in Recovery.ReadEvents(bytes)) if (Matches(e, job.Filter)) job.Records.Add(e);
            }
        }

        /// <summary>The journal filter: an optional store token, then a player id, an item id,
        /// a request id or a player name.</summary>
        public static bool Matches(JournalEvent e, string filter)
        {
            string f = (filter ?? "").Trim();
            uint store;
            if (TryStoreFilter(ref f, out store))
            {
                // A store token restricts the match to that store's item records.
                if (e.Kind == EventKind.Ack || e.Kind == EventKind.Forget || e.StoreId != store) return false;
                f = f.Trim();
            }
            // An empty filter, or a store token alone, matches everything left.
            if (f.Length == 0) return true;
            long pid;
            if (long.TryParse(f, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out pid))
            {
                if (e.PlayerId == pid) return true;
                // A negative number can only match a player id, since item ids are unsigned.
                if (pid > 0 && e.ItemId == (ulong)pid) return true;
            }
            ulong req;
            // The text is parsed as hex with or without 0x. So a plain "123" also matches request
            // id 0x123, alongside player or item 123.
            if (ulong.TryParse(f.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? f.Substring(2) : f, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out req) && e.ReqId == req) return true;
            // The name is matched ignoring case.
            return string.Equals(e.PlayerName, f, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The store-scoped form of the filter: store:12345, a
        /// leading or trailing token. False when there's no store token (or it doesn't
        /// parse), so a filter like coal is matched as a plain filter.</summary>
        public static bool TryStoreFilter(ref string filter, out uint store)
        {
            store = 0;
            string raw = filter ?? "";
            int sp = raw.IndexOf(' ');
            string head = sp < 0 ? raw : raw.Substring(0, sp);
            if (head.StartsWith("store:", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(head.Substring("store:".Length), NumberStyles.None, CultureInfo.InvariantCulture, out store))
            {
                // Example: "store:7 coal" leaves "coal" with store 7, and "coal store:7" also
                // leaves "coal".
                filter = sp < 0 ? "" : raw.Substring(sp + 1);
                return true;
            }
            int last = raw.LastIndexOf(' ');
            string tail = last < 0 ? raw : raw.Substring(last + 1);
            // A trailing token needs a space before it, because a lone token was already taken as
            // the head.
            if (last >= 0 && tail.StartsWith("store:", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(tail.Substring("store:".Length), NumberStyles.None, CultureInfo.InvariantCulture, out store))
            {
                filter = raw.Substring(0, last);
                return true;
            }
            store = 0;
            return false;
        }

        // ---- journal helpers (writer thread) -----------------------------

        void EnsureActive()
        {
            if (_active != null) return;
            long existing = Fs.Length(Paths.Journal);
            if (existing <= 0)
            {
                // A fresh (or zero-length) journal gets its header, durably, before the first batch.
                byte[] header = Encoding.UTF8.GetBytes(StoreFormat.EncodeHeader(WorldUid, _lastWritten, 0));
                // The header is written whole under the .new name and renamed in, so the journal
                // never exists with a partial header.
                Fs.WriteAllDurable(Paths.JournalNew, header);
                // An empty journal is deleted so the rename can put the header file in its place.
                // With a negative length nothing is deleted first.
                if (existing == 0) Fs.Delete(Paths.Journal); // an empty leftover is replaced, not appended to
                Fs.Rename(Paths.JournalNew, Paths.Journal);
            }
            _active = Fs.OpenAppend(Paths.Journal);
            // The length is read from the opened file, so it includes the header.
            lock (_statsGate) _activeLength = _active.Length;
        }

        void CloseActive()
        {
            var a = _active;
            // The field is cleared before Dispose, so a throwing Dispose still leaves no appender
            // behind. Its exception is dropped.
            _active = null;
            if (a == null) return;
            try { a.Dispose(); } catch { }
        }

        void EnterReadOnly(string reason) // writer thread only
        {
            // Only the first reason is kept. This runs only on the writer thread, so the check and
            // the set don't race.
            if (_readOnly == null) _readOnly = reason;
            CloseActive();
        }

        void MaybeRotate(WriterJob job, long maxBytes)
        {
            // A maxBytes of zero or less turns rotation off. Example: with 1,048,576 and an active
            // length of 1,050,000, the journal rotates.
            if (maxBytes <= 0 || _activeLength < maxBytes) return;
            CloseActive();
            int n = _nextSegment;
            string dst = Paths.Segment(n);
            // On a failed rename _nextSegment isn't advanced, so the next try uses the same
            // number.
            try { Fs.Rename(Paths.Journal, dst); }
            catch (Exception e) { job.Note(StoreLog.Warn, "couldn't rotate the journal (" + e.Message + "); it keeps growing until the next try"); return; }
            lock (_statsGate)
            {
                _nextSegment = n + 1;
                _rotated.Add(new SegmentInfo { N = n, Path = dst, MaxSeq = _lastWritten, Size = _activeLength });
                job.Note(StoreLog.Info, "journal rotated: " + Paths.JournalFile + " (" + (_activeLength / 1024) + " KB, up to seq " + _lastWritten + ") is now " + Path.GetFileName(dst));
                _activeLength = 0;
            }
            DropSegments(job);
        }

        /// <summary>Delete the oldest rotated journal segments whose every seq is at or below
        /// the seq the snapshot chain needs for replay (Recovery.NeededSeq). The newest rotated
        /// segment is always kept; a failed delete stops the pass.</summary>
        void DropSegments(WriterJob job)
        {
            long needed = Recovery.NeededSeq(_snapSeqs);
            lock (_statsGate) _rotated.Sort((a, b) => a.N.CompareTo(b.N));
            // Segments go oldest first, and the pass stops at the first one holding a seq above
            // needed. Example: .3 up to 500, .4 up to 800 and .5 up to 1200 with needed 900: .3
            // and .4 go, .5 stays.
            while (_rotated.Count > 1 && _rotated[0].MaxSeq <= needed)
            {
                SegmentInfo l = _rotated[0];
                try { Fs.Delete(l.Path); }
                catch (Exception e) { job.Note(StoreLog.Warn, "couldn't delete old journal segment " + Path.GetFileName(l.Path) + ": " + e.Message); break; }
                lock (_statsGate) _rotated.RemoveAt(0);
                job.Note(StoreLog.Info, "deleted old journal segment " + Path.GetFileName(l.Path) + " (up to seq " + l.MaxSeq + "; every snapshot covers seq " + needed + ")");
            }
        }

        /// <summary>Rotated segments by number, for the debug pages (copies the list).</summary>
        public List<SegmentInfo> RotatedSegments()
        {
            lock (_statsGate)
            {
                var rotated = new List<SegmentInfo>(_rotated);
                rotated.Sort((a, b) => a.N.CompareTo(b.N));
                return rotated;
            }
        }

        int PruneCopies(int keep, WriterJob job)
        {
            var copies = new List<string>();
            foreach (string name in Fs.ListNames(Paths.Dir)) if (Paths.IsCopy(name)) copies.Add(name);
            copies.Sort(StringComparer.Ordinal); // date stamps compare as strings
            int deleted = 0;
            // At least one copy is always kept, even with keep at 0 or below. Example: five copies
            // with keep 3 delete the two that sort first. A failed delete is noted and the rest
            // still run; only successes are counted.
            for (int i = 0; i < copies.Count - Math.Max(1, keep); i++)
            {
                try { Fs.Delete(Path.Combine(Paths.Dir, copies[i])); deleted++; }
                catch (Exception e) { job.Note(StoreLog.Warn, "couldn't delete old copy " + copies[i] + ": " + e.Message); }
            }
            return deleted;
        }
    }
}
