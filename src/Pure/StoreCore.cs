/*
 * Keeps the live item store on the game's main thread: it checks and stages each submitted batch
 * of journal events, hands it to a StoreWriter, and commits it or answers it with a storage error
 * once Poll collects the writer's completed job. Poll is the pump that drives everything else. It
 * runs deferred callbacks, handles writer completions, queues debounced snapshots, releases
 * batches held after a failed write once a snapshot covers their seqs, and spends a per-frame time
 * budget on verify runs and on warming the row cache. Commits feed a change log that IndexChanges
 * uses to send per-store listing deltas. Close drains all of this in a fixed order before stopping
 * the writer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// The store for real: committed state, pending requests, the journal's writer, and
    /// the snapshots. All on the game's main thread; the fsyncs happen on the writer thread,
    /// which never touches this class.
    ///
    /// A request is answered only after its events are fsynced. The sequence for one:
    /// Submit (validate → Stage) → (writer thread) append + fsync → Poll sees the result →
    /// Commit → onDurable. Until Commit the events are only in memory. A batch whose write
    /// failed without the journal being cut back is held (see <see cref="_held"/>) until a
    /// snapshot that covers its seqs is durable, and only then answered with a storage error.
    ///
    /// Every row of the committed model carries a store id; the rows epoch and the change
    /// log (<see cref="IndexChanges"/>) let a listing be brought up to date per store.
    /// </summary>
    public sealed class StoreCore : IStoreView
    {
        /// <summary>
        /// The key the storage error carries to the client.
        /// </summary>
        public const string RefuseStorage = "$hoard_refuse_storage";

        /// <summary>
        /// The change log behind <see cref="IndexChanges"/> keeps at most this many entries;
        /// past it, the older half is dropped.
        /// </summary>
        public const int MaxChangeLog = 50000;

        /// <summary>
        /// The options supply the clock, logging, limits and hooks (BuildRow, VerifyItem, Stamp)
        /// that every path below calls into.
        /// </summary>
        private readonly StoreOptions _o;
        private readonly StoreState _state;
        /// <summary>
        /// Callbacks of batches sent to the writer, keyed by the batch id Stage returned;
        /// HandleAppend removes the entry when the batch's append job comes back.
        /// </summary>
        private readonly Dictionary<long, Callbacks> _callbacks = new Dictionary<long, Callbacks>();
        /// <summary>
        /// Batches whose write failed while the journal couldn't be cut back, keyed by batch id;
        /// ReleaseHeld answers them with a storage error once a durable snapshot's seq reaches
        /// their LastSeq.
        /// </summary>
        private readonly Dictionary<long, Held> _held = new Dictionary<long, Held>();
        /// <summary>
        /// Callbacks that must not run inside the caller (refusals, empty batches, Stats); Poll and
        /// Close run them.
        /// </summary>
        private readonly Queue<Action> _deferred = new Queue<Action>();
        /// <summary>
        /// Put and Take changes in commit order, so their Rev values never decrease from one entry
        /// to the next, which IndexChanges relies on when it walks back from the end.
        /// </summary>
        private readonly List<Change> _log = new List<Change>();
        /// <summary>
        /// Lowest fromRev the change log can still answer; it starts at the loaded rev and rises
        /// each time RecordChange trims the log.
        /// </summary>
        private long _logFloorRev;

        /// <summary>
        /// Set by each commit and by a failed snapshot, and cleared when a snapshot is queued;
        /// ScheduleSnapshot reads it together with _dirtySince (first change) and _lastChange
        /// (latest change).
        /// </summary>
        private bool _dirty;
        private double _dirtySince;
        private double _lastChange;
        /// <summary>
        /// While this is above zero, ScheduleSnapshot queues nothing, so at most one scheduled
        /// snapshot is in the writer at a time.
        /// </summary>
        private int _snapshotsInFlight;
        private int _snapshotFailures;
        /// <summary>
        /// Clock time before which ScheduleSnapshot queues nothing, set by the failure backoff;
        /// zero means no wait.
        /// </summary>
        private double _retryAt;
        private bool _closing;
        private bool _closed;
        /// <summary>
        /// Makes the read-only error appear in the log only once per boot.
        /// </summary>
        private bool _readOnlyLogged;
        /// <summary>
        /// Value of Committed.OutcomesDropped already reported, so CheckOutcomeCap logs only the
        /// new drops.
        /// </summary>
        private int _outcomesDroppedLogged;
        private string _lastSnapshot = "none yet";
        private int _rowFailures;
        private int _warmTotal;
        private int _warmBuilt;
        private int _warmFrames;
        private double _warmMs;
        private double _warmMaxFrameMs;

        // The row cache: one Row per stored item, built from the blob the first time it's
        // needed (by the warmer or on first use) and dropped when the item is taken.
        // All of it's main-thread: the blobs are the committed model's and only main-thread
        // code mutates that.
        private readonly Dictionary<ulong, Row> _rows = new Dictionary<ulong, Row>();
        // The warmer's queue (item ids): every stored item at load, in id order.
        private readonly Queue<ulong> _warm = new Queue<ulong>();

        // Verify per item: steps run from Poll, within BackgroundBudgetMs per frame.
        private readonly Queue<VerifyRun> _verify = new Queue<VerifyRun>();

        /// <summary>
        /// One verify request: a fixed list of labelled blobs that Step works through over several
        /// frames, counting results until Report builds the text handed to Done.
        /// </summary>
        private sealed class VerifyRun
        {
            public readonly Action<string> Done;
            public readonly List<KeyValuePair<string, byte[]>> Items = new List<KeyValuePair<string, byte[]>>();
            public int StoredCount;
            public int StoreCount;
            public int GrantCount;
            private int _next;
            private int _ok;
            private int _unknown;
            private int _opaque;
            private int _frames;
            private double _maxFrameMs;
            private readonly List<string> _problems = new List<string>();
            private readonly List<string> _notes = new List<string>();

            public VerifyRun(Action<string> done) { Done = done; }

            /// <summary>
            /// Checks items until the shared deadline passes and returns true once the list is
            /// done. The do/while checks at least one item per call even when the deadline has
            /// already passed, so a run always makes progress.
            /// </summary>
            public bool Step(StoreCore core, long deadline)
            {
                long start = Stopwatch.GetTimestamp();
                _frames++;
                do
                {
                    // The break sits inside the loop, so an exhausted list ends the loop before
                    // the deadline test.
                    if (_next >= Items.Count) break;
                    var item = Items[_next++];
                    Check(core, item.Key, item.Value);
                } while (Stopwatch.GetTimestamp() < deadline);
                // Converts Stopwatch ticks to milliseconds: with Frequency 10,000,000, 25,000
                // ticks give 2.5 ms.
                double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                if (ms > _maxFrameMs) _maxFrameMs = ms;
                return _next >= Items.Count;
            }

            /// <summary>
            /// Puts each blob in exactly one bucket: unreadable or failing is a problem, a newer
            /// format or an unknown verdict is a note, and Ok only counts.
            /// </summary>
            private void Check(StoreCore core, string what, byte[] blob)
            {
                // A blob that won't parse stops here, and the verifier never sees it.
                if (!ItemBlob.TryParse(blob, out var p, out var err)) { _problems.Add(what + ": can't be read (" + err + "), " + blob.Length + " B"); return; }
                // An opaque blob, from a newer item format, is noted and counted but never handed
                // to the verifier.
                if (p.Opaque) { _opaque++; _notes.Add(what + ": item format " + p.Version + " (newer than " + ItemBlob.KnownVersion + ")"); return; }
                KeyValuePair<VerifyKind, string> v;
                // The verifier is external code, so a throw becomes a problem entry and the run
                // goes on.
                try { v = core._o.VerifyItem(blob, p); }
                catch (Exception e) { v = new KeyValuePair<VerifyKind, string>(VerifyKind.Problem, "loading threw " + e.GetType().Name + ": " + e.Message); }
                switch (v.Key)
                {
                    case VerifyKind.Ok: _ok++; break;
                    case VerifyKind.Unknown: _unknown++; _notes.Add(what + ": " + v.Value); break;
                    default: _problems.Add(what + ": " + v.Value); break;
                }
            }

            /// <summary>
            /// Notes come before problems, each on its own line, after the one-line summary.
            /// </summary>
            public string Report()
            {
                var sb = new StringBuilder();
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "verify: {0} stored item(s) + {1} undelivered grant(s): {2} ok, {3} unknown prefab (kept; take refused until its mod is back), {4} in a newer item format (kept as is), {5} problem(s); checked over {6} frame(s), at most {7:0.##} ms in one; the items are in {8} store(s)",
                    StoredCount, GrantCount, _ok, _unknown, _opaque, _problems.Count, _frames, _maxFrameMs, StoreCount);
                foreach (var n in _notes) sb.Append('\n').Append(n);
                foreach (var p in _problems) sb.Append("\nPROBLEM ").Append(p);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Private: only Open builds a core, after recovery has produced the model and the writer.
        /// </summary>
        private StoreCore(StorePaths paths, long worldUid, StoreOptions o, RecoveryResult loaded, StoreWriter writer)
        {
            Paths = paths;
            WorldUid = worldUid;
            _o = o;
            Loaded = loaded;
            Writer = writer;
            _state = new StoreState(loaded.Model);
            // The next item id is never below one that recovery saw: if the model says 10 but the
            // journal held item 14, allocation starts at 15.
            ulong nextItem = Math.Max(loaded.Model.NextItemId, loaded.MaxItemIdSeen + 1);
            // The +1 is skipped at uint.MaxValue so the next store id can't wrap to zero.
            uint nextStore = Math.Max(loaded.Model.NextStoreId, loaded.MaxStoreIdSeen == uint.MaxValue ? uint.MaxValue : loaded.MaxStoreIdSeen + 1);
            // Seqs start past both the highest seq read back and the last one written, so a new
            // batch never reuses a seq already in the journal.
            _state.Floor(Math.Max(loaded.MaxSeqSeen, loaded.LastWrittenSeq), nextItem, nextStore);
            // The change log starts empty at the loaded rev, so a listing from before this boot
            // always gets a full answer.
            _logFloorRev = loaded.Model.Rev;
            // Draws again until the hash is non-zero; because RowsEpoch is therefore never 0, an
            // epoch of 0 passed to IndexChanges always mismatches and gets the full listing.
            int epoch = 0; while (epoch == 0) epoch = Guid.NewGuid().GetHashCode();
            RowsEpoch = epoch;
            // Sorted so the warmer builds rows in id order.
            var ids = new List<ulong>(loaded.Model.Items.Keys); ids.Sort();
            foreach (var id in ids) _warm.Enqueue(id);
            _warmTotal = ids.Count;
        }

        /// <summary>
        /// Loads the snapshot and journal, then queues the writer's first jobs in order: repair,
        /// then the migration if needed, then a snapshot when the model was migrated in memory.
        /// </summary>
        public static StoreCore Open(IFileSystem fs, StorePaths paths, long worldUid, StoreOptions o)
        {
            var sw = Stopwatch.StartNew();
            RecoveryResult r = Recovery.Load(fs, paths, worldUid, o.Stamp());
            foreach (var n in r.Notes) o.Log(n.Key, n.Value);
            // A store written by a newer version throws before any writer exists, so nothing on
            // disk is touched.
            if (r.TooNew != null) throw new StoreTooNewException(r.TooNew);

            var core = new StoreCore(paths, worldUid, o, r, new StoreWriter(fs, paths, worldUid, r, o.Threaded));
            // The repair job is always queued first, so the writer runs it before any append or
            // snapshot.
            core.Writer.Enqueue(new RepairJob(r.Repair));
            StoreModel m = r.Model;
            // Migration pending is set before the migration job is queued, so Snapshot and
            // ScheduleSnapshot write nothing until the writer clears it.
            if (r.NeedsBarrier)
            {
                core.Writer.SetMigrationPending("the 1.0 store's migration (the v1- copy set, then a version-2 journal) hasn't finished");
                core.Writer.Enqueue(new MigrationJob(r.V1Files ?? new List<KeyValuePair<string, byte[]>>(), o.Stamp(), r.LoadedSchema,
                    m.Shared.ItemCount, m.Shared.Tier, m.Outcomes.Count));
            }
            // Clearing the field leaves Loaded without the copies of the 1.0 files.
            r.V1Files = null; // the migration job holds its own reference
            if (r.Migrated) core.QueueSnapshot("migration to schema 2", null);
            // Outcome cap crossings found during replay are logged at once instead of waiting for
            // the first commit.
            core.CheckOutcomeCap();

            long blobs = 0; foreach (var it in m.Items.Values) blobs += it.Blob.Length;
            o.Log(StoreLog.Info, string.Format(CultureInfo.InvariantCulture,
                "loaded {0}: {1} items ({2:0.#} KB), shared tier {3}, {13} store(s), rev {4}, from {5} (seq {6}) + {7} journal line(s) replayed{8}{9}{10} in {11} ms{12}",
                paths.SnapshotFile, m.Items.Count, blobs / 1024.0, m.Shared.Tier, m.Rev,
                r.Source == "none" ? "no snapshot" : paths.SnapshotFile + (r.Source == ".hoard" ? "" : r.Source), r.SnapshotSeq, r.Replayed,
                r.Replayed > 0 ? string.Format(CultureInfo.InvariantCulture, " (seq {0}..{1})", r.ReplayFirst, r.ReplayLast) : "",
                r.TornLines > 0 ? string.Format(CultureInfo.InvariantCulture, ", tail of {0} line(s) dropped", r.TornLines) : "",
                r.BadLines + r.Unapplied > 0 ? string.Format(CultureInfo.InvariantCulture, ", {0} damaged + {1} unappliable line(s) skipped", r.BadLines, r.Unapplied) : "",
                sw.ElapsedMilliseconds, r.Unwritable != null ? "; READ-ONLY, nothing will be written (see the error above)" : "",
                m.Stores.Count));
            return core;
        }

        /// <summary>
        /// One committed Put (Added true) or Take (Added false), tagged with the rev at commit and
        /// the item's store.
        /// </summary>
        private readonly struct Change
        {
            public readonly long Rev;
            public readonly ulong Id;
            public readonly bool Added;
            public readonly uint Store;
            public Change(long rev, ulong id, bool added, uint store) { Rev = rev; Id = id; Added = added; Store = store; }
        }

        public readonly StorePaths Paths;
        public readonly long WorldUid;
        public readonly StoreWriter Writer;
        public readonly RecoveryResult Loaded;
        /// <summary>
        /// Non-zero random value that changes every boot; IndexChanges treats any other epoch as
        /// unknown and sends a full listing.
        /// </summary>
        public readonly int RowsEpoch;

        /// <summary>
        /// Timing hook: called with the batch's first and last seq, the fsync timestamp and
        /// the commit timestamp. Null by default: no cost.
        /// </summary>
        public Action<long, long, long, long> DurableTrace;

        public StoreModel Committed { get { return _state.Committed; } }
        public PendingTable Pending { get { return _state.Pending; } }
        public ulong AllocateItemId() { return _state.AllocateItemId(); }
        public uint AllocateStoreId() { return _state.AllocateStoreId(); }
        public StoreLookup? StoreFor(StoreBinding b) { return _state.StoreFor(b); }
        public OutcomeState StateOf(long playerId, ulong reqId) { return _state.StateOf(playerId, reqId); }
        public int UsedSlots(uint storeId) { return _state.UsedSlots(storeId); }

        public string ReadOnly { get { return Writer.ReadOnly; } }
        /// <summary>Non-null while the store's migration hasn't finished (<see cref="StoreWriter.MigrationPending"/>).</summary>
        public string MigrationPending { get { return Writer.MigrationPending; } }
        public bool Closed { get { return _closed; } }
        /// <summary>Batches held after a failed write, awaiting a snapshot that voids them.</summary>
        public int HeldBatches { get { return _held.Count; } }

        public const int MaxStatsStores = 50;

        /// <summary>
        /// Queues a batch of events to be journaled; exactly one of the callbacks runs,
        /// later, on the main thread.
        /// A batch that <see cref="StoreState.Validate"/> refuses is answered with a storage
        /// error, so an event recovery couldn't apply never reaches the journal.
        /// </summary>
        public void Submit(IReadOnlyList<JournalEvent> events, Action onDurable, Action<string> onFailed)
        {
            if (events == null) throw new ArgumentNullException("events");
            if (onDurable == null) throw new ArgumentNullException("onDurable");
            if (onFailed == null) throw new ArgumentNullException("onFailed");
            // A closing or closed store refuses through _deferred, so onFailed runs on a later
            // Poll and never inside Submit.
            if (_closed || _closing)
            {
                _deferred.Enqueue(() => onFailed(RefuseStorage));
                return;
            }
            // Validation runs before any seq is assigned, so a refused batch leaves no trace in
            // the pending table or the journal.
            string bad = _state.Validate(events);
            if (bad != null)
            {
                // A programming error upstream — refused, so the journal never holds an
                // event recovery couldn't apply.
                _o.Log(StoreLog.Error, "refused a batch that doesn't fit the store (a bug in the caller): " + bad);
                _deferred.Enqueue(() => onFailed(RefuseStorage));
                return;
            }
            if (events.Count == 0)
            {
                // Nothing durable to write: answer on the next pump, never synchronously
                // inside the caller.
                _deferred.Enqueue(onDurable);
                return;
            }
            // One timestamp for the whole batch: events that arrive with Time 0 all get the same
            // now.
            long now = _o.NowMs();
            // Private copies for the writer; the caller's events get the time stamped and
            // the seqs Stage assigns.
            var stamped = new JournalEvent[events.Count];
            for (int i = 0; i < stamped.Length; i++)
            {
                var e = events[i];
                // This writes the time into the caller's own event, so the caller sees the same
                // Time the journal records.
                if (e.Time == 0) e.Time = now;
                stamped[i] = new JournalEvent
                {
                    Kind = e.Kind, Time = e.Time, PlayerId = e.PlayerId, PlayerName = e.PlayerName ?? "",
                    ReqId = e.ReqId, ItemId = e.ItemId, Op = e.Op, Blob = e.Blob, HintRow = e.HintRow, Tier = e.Tier,
                    Reason = e.Reason ?? "", StoreId = e.StoreId,
                    BindKind = e.BindKind, Binding = e.Binding, WardX = e.WardX, WardY = e.WardY, WardZ = e.WardZ,
                    Owner = e.Owner, OwnerName = e.OwnerName ?? "", PrevTag = e.PrevTag,
                };
            }
            // Stage assigns the seqs to the copies and returns the batch id that the append job
            // and _callbacks share.
            long batch = _state.Stage(stamped);
            // The seqs are copied back so the caller can match its events to journal lines.
            for (int i = 0; i < stamped.Length; i++) events[i].Seq = stamped[i].Seq;
            // Registered before the job is queued, so the completion Poll later handles always
            // finds its callbacks.
            _callbacks[batch] = new Callbacks { OnDurable = onDurable, OnFailed = onFailed };
            Writer.Enqueue(new AppendJob(batch, stamped, _o.JournalMaxBytes()));
        }

        /// <summary>
        /// Drains the deferred callbacks and the writer's completions, schedules a due
        /// snapshot, and runs the background work (verify runs, the row cache warmer).
        /// </summary>
        public void Poll()
        {
            // Only the callbacks queued before this call run now; any queued while they run wait
            // for the next Poll, so one Poll can't loop forever.
            int more = _deferred.Count;
            while (more-- > 0 && _deferred.Count > 0) Safe(_deferred.Dequeue(), "a store callback");

            // The count is fixed first, so jobs the writer finishes while this loop runs are
            // handled on the next Poll.
            int n = Writer.Completed.Count;
            while (n-- > 0 && Writer.Completed.TryDequeue(out var job)) Handle(job);

            ScheduleSnapshot();
            RunBackground();
        }

        /// <summary>
        /// Every job's notes are logged and the read-only state checked before its OnComplete runs,
        /// so an admin callback sees the log already up to date.
        /// </summary>
        private void Handle(WriterJob job)
        {
            foreach (var n in job.Notes) _o.Log(n.Key, n.Value);
            switch (job)
            {
                case AppendJob a: HandleAppend(a); break;
                case SnapshotJob s: HandleSnapshot(s); break;
                case RepairJob rj:
                    if (rj.Error != null) _o.Log(rj.Injected ? StoreLog.Warn : StoreLog.Error, "load repair failed: " + rj.Error);
                    break;
                case MigrationJob m: HandleMigration(m); break;
            }
            CheckReadOnly();
            // OnComplete runs through Safe, so a throwing admin callback is logged and Poll
            // carries on.
            if (job.OnComplete != null) { var done = job.OnComplete; Safe(() => done(job), "an admin callback"); }
        }

        /// <summary>
        /// Three outcomes: written means commit then onDurable; failed with the journal left uncut
        /// means hold; failed and cut back means drop then onFailed.
        /// </summary>
        private void HandleAppend(AppendJob a)
        {
            // The entry is removed whatever happens next; a held batch keeps its callbacks inside
            // its Held record.
            _callbacks.TryGetValue(a.Batch, out var cb);
            _callbacks.Remove(a.Batch);
            if (a.Error == null)
            {
                var applyErrors = new List<string>();
                // Commit applies the staged events to the committed model, and RecordChange feeds
                // the change log and evicts taken rows.
                _state.Commit(a.Batch, applyErrors, RecordChange);
                foreach (var e in applyErrors) _o.Log(StoreLog.Error, "a durable journal line didn't apply (skipped, as replay will): " + e);
                // Anomalies are logged but kept in the model, so the live state matches what a
                // later replay would build.
                foreach (var e in Committed.DrainAnomalies()) _o.Log(StoreLog.Error, "a durable journal line applied although only a bug writes it (replay applies it the same way): " + e);
                // A commit is what makes the store dirty, which starts the snapshot debounce.
                MarkDirty();
                CheckOutcomeCap();
                long atCommit = Stopwatch.GetTimestamp();
                DurableTrace?.Invoke(a.FirstSeq, a.LastSeq, a.SyncedTicks, atCommit);
                _o.Log(StoreLog.Debug, string.Format(CultureInfo.InvariantCulture,
                    "fsync of seq {0}..{1} ({2} B) completed on the writer thread; durable callback {3:0.###} ms later",
                    a.FirstSeq, a.LastSeq, a.Bytes, (atCommit - a.SyncedTicks) * 1000.0 / Stopwatch.Frequency));
                if (cb != null) Safe(cb.OnDurable, "onDurable");
                return;
            }
            // The lines may already be on disk and could replay after a restart, so the request
            // can't be refused yet; its seqs stay pending until a snapshot covers them.
            if (a.ReadOnlyEntered)
            {
                // The journal couldn't be cut back: the lines may still be on disk, and replay
                // would apply them after a restart. Hold the callbacks and the seqs until a
                // snapshot that covers those seqs is durable.
                _held[a.Batch] = new Held { FirstSeq = a.FirstSeq, LastSeq = a.LastSeq, Callbacks = cb };
                _o.Log(a.Injected ? StoreLog.Warn : StoreLog.Error, string.Format(
                    "journal write failed ({0}){1} and the journal couldn't be cut back, so seq {2}..{3} may still be on disk. The request stays PENDING, unanswered, until a snapshot that voids those seqs is written (queued now)",
                    a.Error, a.Injected ? " [injected by a test]" : "", a.FirstSeq, a.LastSeq));
                CheckReadOnly();
                // Clearing the backoff lets the next ScheduleSnapshot queue the voiding snapshot
                // at once.
                _retryAt = 0; // snapshot now, if the store is still writable
                return;
            }
            // The journal was cut back, so the staged events are discarded and the caller hears
            // the storage error.
            _state.Drop(a.Batch);
            if (a.Refused) _o.Log(StoreLog.Warn, string.Format("refused seq {0}..{1}: {2}", a.FirstSeq, a.LastSeq, a.Error));
            else _o.Log(a.Injected ? StoreLog.Warn : StoreLog.Error, "journal write failed (" + a.Error + ")" + (a.Injected ? " [injected by a test]" : "") + ": the batch was refused with a storage error and nothing was stored");
            if (cb != null) Safe(() => cb.OnFailed(RefuseStorage), "onFailed");
        }

        /// <summary>
        /// Only logs; success and failure both leave the writer's migration-pending state as the
        /// writer set it.
        /// </summary>
        private void HandleMigration(MigrationJob m)
        {
            if (m.Error == null)
            {
                _o.Log(StoreLog.Info, string.Format(CultureInfo.InvariantCulture, "migrated {0} (schema {1} → {2}): {3} items, tier {4}, {5} outcomes → the shared store; 1.0 copy v1-{6} ({7} files){8}; the journal now has a version-{9} header",
                    Paths.SnapshotFile, m.FromSchema == 0 ? "none" : m.FromSchema.ToString(CultureInfo.InvariantCulture), 2,
                    m.Items, m.Tier, m.Outcomes, m.SetStamp, m.SetFiles,
                    m.RotatedTo != null ? ", the 1.0 journal rotated to " + Path.GetFileName(m.RotatedTo) : "",
                    "2"));
            }
            else _o.Log(m.Skipped || m.Injected ? StoreLog.Warn : StoreLog.Error, (m.Skipped
                    ? "the migration of " + Paths.SnapshotFile + " to 1.1 didn't run (" + m.Error + ")"
                    : string.Format("the migration of {0} to 1.1 failed in step {1} ({2}){3}", Paths.SnapshotFile, m.FailedStep, m.Error, m.Injected ? " [injected by a test]" : "")) +
                ". The store writes NOTHING until restart (every deposit, take and upgrade is refused with a storage error); the 1.0 files are left as they are, so the next boot migrates");
        }

        /// <summary>
        /// A snapshot job's result decides three things: whether held batches are released, whether
        /// failures are counted, and when the next try is allowed.
        /// </summary>
        private void HandleSnapshot(SnapshotJob s)
        {
            // Guarded so an unexpected job can't push the in-flight count below zero.
            if (_snapshotsInFlight > 0) _snapshotsInFlight--;
            if (s.Error == null)
            {
                _snapshotFailures = 0;
                _retryAt = 0;
                _lastSnapshot = StoreFormat.Iso(s.Data.WrittenAt) + " (" + ((s.Bytes / 1024.0).ToString("0.#")) + " KB, seq " + s.Data.LastJournalSeq + ")";
                _o.Log(StoreLog.Info, string.Format(CultureInfo.InvariantCulture, "snapshot {0} items, rev {1}, {2:0.#} KB, {5} store(s){3}{4}",
                    s.Data.Items.Count, s.Data.Rev, s.Bytes / 1024.0,
                    s.Reason == "debounce" ? "" : " (" + s.Reason + ")",
                    s.CopyPath != null ? string.Format(CultureInfo.InvariantCulture, "; copy {0}, {1} old cop{2} deleted (keeping {3})",
                        Path.GetFileName(s.CopyPath), s.CopiesDeleted, s.CopiesDeleted == 1 ? "y" : "ies", s.Copies) : "",
                    s.Data.Stores.Count));
                // A durable snapshot up to LastJournalSeq means any journal line at or below it
                // won't replay, so held batches fully covered can now be refused.
                ReleaseHeld(s.Data.LastJournalSeq);
            }
            else if (Writer.Frozen != null) _o.Log(StoreLog.Warn, "no snapshot (" + s.Reason + "): the store is read-only and writes nothing until restart");
            else if (Writer.MigrationPending != null) _o.Log(StoreLog.Warn, "no snapshot (" + s.Reason + "): the store's migration isn't done, so nothing is written until restart");
            else
            {
                // The model is still unsaved, so it is marked dirty again for the retry.
                _dirty = true;
                _snapshotFailures++;
                // Exponential backoff from 2 s: failures 1, 2, 3 give 2, 4, 8 s, capped at
                // MaxRetrySeconds; the exponent stops at 20 so Math.Pow stays bounded.
                double delay = Math.Min(_o.MaxRetrySeconds, 2.0 * Math.Pow(2, Math.Min(20, _snapshotFailures - 1)));
                _retryAt = _o.Clock() + delay;
                _o.Log(s.Injected ? StoreLog.Warn : StoreLog.Error, string.Format(CultureInfo.InvariantCulture,
                    "snapshot failed ({0}){1}; every acknowledged change is still in the journal. Next try in {2:0} s (failure {3} in a row)",
                    s.Error, s.Injected ? " [injected by a test]" : "", delay, _snapshotFailures));
            }
            if (s.CopyError != null) _o.Log(StoreLog.Error, "the world-save copy failed: " + s.CopyError);
        }

        private sealed class Callbacks { public Action OnDurable; public Action<string> OnFailed; }

        private sealed class Held { public long FirstSeq, LastSeq; public Callbacks Callbacks; }

        /// <summary>
        /// A held batch is released only once mark reaches its LastSeq: with mark 102, batch
        /// 101..102 is answered and 103..104 stays held.
        /// </summary>
        private void ReleaseHeld(long mark)
        {
            if (_held.Count == 0) return;
            var drop = new List<long>();
            // Ids are collected first because the dictionary can't be changed while it's
            // enumerated.
            foreach (var kv in _held) if (kv.Value.LastSeq <= mark) drop.Add(kv.Key);
            foreach (var b in drop)
            {
                var h = _held[b];
                _held.Remove(b);
                _state.Drop(b);
                _o.Log(StoreLog.Info, string.Format(CultureInfo.InvariantCulture,
                    "seq {0}..{1} voided by a durable snapshot (seq {2}): it can't replay any more, so the request is now answered with a storage error",
                    h.FirstSeq, h.LastSeq, mark));
                var cb = h.Callbacks;
                if (cb != null) Safe(() => cb.OnFailed(RefuseStorage), "onFailed");
            }
        }

        /// <summary>
        /// Held batches take priority and ignore the debounce; otherwise a dirty store is saved
        /// once quiet for DebounceSeconds or dirty for MaxSnapshotDelaySeconds.
        /// </summary>
        private void ScheduleSnapshot()
        {
            // No scheduled snapshot while one is in flight, while shutting down, or while the
            // writer can write nothing.
            if (_snapshotsInFlight > 0 || _closing || _closed || Writer.Frozen != null || Writer.MigrationPending != null) return;
            double now = _o.Clock();
            if (now < _retryAt) return;
            if (_held.Count > 0) { Snapshot("voiding a failed write", null); return; }
            // With debounce 5 s and max delay 60 s, commits every 2 s keep putting off the quiet
            // test, but the snapshot still goes out 60 s after the first change.
            if (_dirty && (now - _lastChange >= _o.DebounceSeconds() || now - _dirtySince >= _o.MaxSnapshotDelaySeconds()))
                Snapshot("debounce", null);
        }

        /// <summary>
        /// Logs the read-only reason once and stays silent while Writer.Frozen is set.
        /// </summary>
        private void CheckReadOnly()
        {
            string reason = Writer.ReadOnly;
            if (reason == null || _readOnlyLogged || Writer.Frozen != null) return;
            _readOnlyLogged = true;
            _o.Log(StoreLog.Error, "the store is now READ-ONLY until restart: every deposit, take and upgrade is refused with a storage error. Reason: " + reason);
        }

        /// <summary>
        /// Soft-cap crossings are drained and logged each call; hard-cap drops come from a running
        /// total, so only the growth is logged: a total of 7 after 4 logged reports 3.
        /// </summary>
        private void CheckOutcomeCap()
        {
            foreach (var p in Committed.DrainSoftCapCrossings())
                _o.Log(StoreLog.Warn, string.Format("player {0} has {1} request outcomes outstanding (more than {2}): they are kept until that player's client forgets them; the hard cap is {3} per player", p.Key, p.Value, Committed.SoftCap, Committed.HardCap));
            int dropped = Committed.OutcomesDropped;
            if (dropped == _outcomesDroppedLogged) return;
            _o.Log(StoreLog.Warn, string.Format("request outcome HARD cap ({0} per player): {1} oldest finished outcome(s) dropped; a client still holding one of those requests could re-add an item on its next login", Committed.HardCap, dropped - _outcomesDroppedLogged));
            _outcomesDroppedLogged = dropped;
        }

        /// <summary>
        /// _dirtySince is kept from the first change of a dirty period, so later changes move only
        /// _lastChange.
        /// </summary>
        private void MarkDirty()
        {
            double now = _o.Clock();
            if (!_dirty) _dirtySince = now;
            _dirty = true;
            _lastChange = now;
        }

        /// <summary>
        /// Wraps every callback and hook into caller code, so one that throws is logged and can't
        /// break the store's pump.
        /// </summary>
        private void Safe(Action a, string what)
        {
            try { a(); }
            catch (Exception e) { _o.Log(StoreLog.Error, what + " threw " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Queues a snapshot. Returns its job (finished immediately with an error when the
        /// writer can't snapshot either — a frozen store writes nothing, and a store whose
        /// migration didn't finish leaves its 1.0 files intact for the next run —
        /// that's what an explicit admin snapshot reports on).
        /// </summary>
        public SnapshotJob Snapshot(string reason, string copyStamp)
        {
            // A store whose migration hasn't finished writes nothing: its 1.0 files are the
            // only copy there is.
            if (Writer.MigrationPending != null && Writer.Frozen == null)
            {
                // Not queued: the job is marked finished with an error at once, so a caller
                // waiting on it gets an answer.
                var refused = new SnapshotJob(new SnapshotData(), copyStamp, 1, reason)
                { Error = "the store's migration isn't done (nothing is written): " + Writer.MigrationPending };
                refused.MarkFinished();
                _o.Log(StoreLog.Warn, "no snapshot (" + reason + "): the store's migration isn't done, so nothing is written until restart");
                return refused;
            }
            return QueueSnapshot(reason, copyStamp);
        }

        /// <summary>
        /// Captures the committed model with a journal seq it covers, then queues it, or when
        /// frozen returns a job already finished with an error.
        /// </summary>
        private SnapshotJob QueueSnapshot(string reason, string copyStamp)
        {
            // The snapshot covers every seq below the earliest pending batch that isn't held
            // after a failed write, and never less than the committed seq.
            long mark = Pending.MinSeqExcept(_held.Keys);
            // The covered seq is one below the first pending seq of a batch that isn't held: with
            // held batch 101..102 and pending 103..105, the mark is 103 and the snapshot covers
            // 102, which releases the held batch once it's durable.
            long floor = mark == long.MaxValue ? _state.LastStagedSeq : mark - 1;
            // Never below what is already committed, since the captured model holds those seqs.
            if (floor < Committed.LastSeq) floor = Committed.LastSeq;
            // The model is captured here on the main thread, where only main-thread code changes
            // it.
            var data = StoreFormat.Capture(Committed, WorldUid, floor, _o.NowMs());
            var job = new SnapshotJob(data, copyStamp, Math.Max(1, _o.SnapshotCopies()), reason);
            if (Writer.Frozen != null)
            {
                job.Error = "the store is frozen (nothing is written): " + Writer.Frozen;
                job.MarkFinished();
                _o.Log(StoreLog.Warn, "no snapshot (" + reason + "): the store is read-only and writes nothing until restart");
                return job;
            }
            // Dirty is cleared at queue time; commits made while the job is in flight mark it
            // dirty again, and a failure puts it back too.
            _dirty = false;
            _snapshotsInFlight++;
            Writer.Enqueue(job);
            return job;
        }

        /// <summary>The world-save hook: snapshot now + a copy under the save's own name.</summary>
        public SnapshotJob WorldSaved() { return Snapshot("world save", _o.Stamp()); }

        /// <summary>
        /// Shutdown: refuse new work, drain callbacks, snapshot (plus copy when asked),
        /// stop the writer, join. Idempotent.
        /// </summary>
        public void Close(bool copy)
        {
            // A second call returns at once; _closing makes Submit refuse new work from here on.
            if (_closed) return;
            _closing = true;
            // Waiting first lets appends already queued finish, so their callbacks run before the
            // final snapshot.
            if (!Writer.WaitIdle(_o.JoinTimeout))
                _o.Log(StoreLog.Error, string.Format("the writer did not finish within {0:0} s before shutdown", _o.JoinTimeout.TotalSeconds));
            // Answer what's finished before the final snapshot.
            while (_deferred.Count > 0) Safe(_deferred.Dequeue(), "a store callback");
            while (Writer.Completed.TryDequeue(out var pre)) Handle(pre);
            // The shutdown snapshot is skipped when the writer can't write; the journal still
            // holds every committed change.
            if (Writer.Frozen == null && Writer.MigrationPending == null) Snapshot("shutdown", copy ? _o.Stamp() : null);
            bool joined = Writer.StopAndJoin(_o.JoinTimeout);
            // Set only after the join, so a snapshot completion that arrives late is still handled
            // below.
            _closed = true;
            // Completions the writer pushed after the snapshot must still be acknowledged:
            // their events are durable (or already voided by a snapshot).
            while (Writer.Completed.TryDequeue(out var job)) Handle(job);
            while (_deferred.Count > 0) Safe(_deferred.Dequeue(), "a store callback");
            // Held batches left now get no answer at all; after a restart, replay and the client's
            // query decide their outcome.
            if (_held.Count > 0)
            {
                var seqs = new List<string>();
                foreach (var h in _held.Values) seqs.Add(h.FirstSeq + ".." + h.LastSeq);
                _o.Log(StoreLog.Error, string.Format(CultureInfo.InvariantCulture,
                    "{0} request(s) left UNANSWERED at shutdown (seq {1}): no snapshot could void their lines, so replay after the restart decides whether they happened, and the client's Query then learns the real outcome",
                    _held.Count, string.Join(", ", seqs.ToArray())));
            }
            if (!joined) _o.Log(StoreLog.Error, string.Format("the writer thread did not stop within {0:0} s; the journal still holds every acknowledged change", _o.JoinTimeout.TotalSeconds));
            else _o.Log(StoreLog.Info, string.Format("closed: {0} items, rev {1}, last seq {2}; writer joined", Committed.Items.Count, Committed.Rev, Committed.LastSeq));
        }

        /// <summary>
        /// Runs the verify steps, then warms the row cache, within BackgroundBudgetMs per call;
        /// each does at least one step when it gets its turn.
        /// </summary>
        private void RunBackground()
        {
            // Verify runs take the budget first; the warmer gets what's left. A deadline of 2 ms
            // at Frequency 10,000,000 is 20,000 ticks past now.
            if (_verify.Count == 0 && _warm.Count == 0) return;
            long deadline = Stopwatch.GetTimestamp() + (long)(_o.BackgroundBudgetMs * Stopwatch.Frequency / 1000.0);
            bool first = true;
            while (_verify.Count > 0 && (first || Stopwatch.GetTimestamp() < deadline))
            {
                first = false;
                var run = _verify.Peek();
                if (run.Step(this, deadline))
                {
                    _verify.Dequeue();
                    string report = run.Report();
                    var done = run.Done;
                    Safe(() => done(report), "a verify callback");
                }
            }
            // When verify ran and used up the budget, the warmer waits; when no verify ran, first
            // is still true and the warmer runs.
            if (_warm.Count == 0 || (Stopwatch.GetTimestamp() >= deadline && !first)) return;

            long start = Stopwatch.GetTimestamp();
            int built = 0;
            // Ids already cached or no longer stored are dequeued without counting, so the loop
            // goes on past them until one row is built or the queue is empty.
            while (_warm.Count > 0 && (built == 0 || Stopwatch.GetTimestamp() < deadline))
            {
                ulong id = _warm.Dequeue();
                if (!_rows.ContainsKey(id) && Committed.Items.ContainsKey(id))
                {
                    RowOf(id);
                    built++;
                }
            }
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            _warmBuilt += built;
            _warmFrames++;
            _warmMs += ms;
            if (ms > _warmMaxFrameMs) _warmMaxFrameMs = ms;
            // Logged once: after the queue empties, later calls return early before reaching here.
            if (_warm.Count == 0)
                _o.Log(StoreLog.Info, string.Format(CultureInfo.InvariantCulture,
                    "row cache warmed: {0} row(s) of {1} stored item(s) built in {2:0.#} ms over {3} frame(s), at most {4:0.##} ms in one frame",
                    _warmBuilt, _warmTotal, _warmMs, _warmFrames, _warmMaxFrameMs));
        }

        public (int Built, int Total, int Frames, double MaxFrameMs, bool Done) WarmStatus
        {
            get { return (_warmBuilt, _warmTotal, _warmFrames, _warmMaxFrameMs, _warm.Count == 0); }
        }

        /// <summary>
        /// Only Put and Take change a store's listing; a Take also evicts the item's cached row.
        /// </summary>
        private void RecordChange(JournalEvent e)
        {
            if (e.Kind == EventKind.Put)
                _log.Add(new Change(Committed.Rev, e.ItemId, true, e.StoreId));
            else if (e.Kind == EventKind.Take)
            {
                _log.Add(new Change(Committed.Rev, e.ItemId, false, e.StoreId));
                _rows.Remove(e.ItemId);
            }
            // At 50,001 entries the oldest 25,000 are cut, and the floor becomes the rev of the
            // last entry cut, so a fromRev below it gets the full listing.
            if (_log.Count > MaxChangeLog)
            {
                int cut = MaxChangeLog / 2;
                _logFloorRev = _log[cut - 1].Rev;
                _log.RemoveRange(0, cut);
            }
        }

        /// <summary>
        /// The items added to and removed from a store since <paramref name="fromRev"/>.
        /// Returns true (and every item of the store in <paramref name="added"/>) when the
        /// change log can't prove completeness: another rows epoch, a rev below the log's
        /// floor, or one from the future.
        /// </summary>
        public bool IndexChanges(uint storeId, int epoch, long fromRev, List<ulong> added, List<ulong> removed)
        {
            added.Clear();
            removed.Clear();
            long rev = Committed.Rev;
            // A full answer when the epoch belongs to another boot, fromRev is below the log's
            // floor, or fromRev is newer than the committed rev.
            if (epoch != RowsEpoch || fromRev < _logFloorRev || fromRev > rev)
            {
                foreach (var it in Committed.ItemsIn(storeId)) added.Add(it.Id);
                added.Sort();
                return true;
            }
            // Per item, the latest change within the window; walking from the newest entry means
            // the first entry found for an id is its latest.
            var net = new Dictionary<ulong, bool>();
            for (int i = _log.Count - 1; i >= 0 && _log[i].Rev > fromRev; i--)
            {
                var c = _log[i];
                if (c.Store != storeId) continue;
                // An add older than a later take cancels it: added at rev 6 and taken at rev 8
                // leaves nothing. A take followed by a later add stays an add.
                if (!net.ContainsKey(c.Id)) net[c.Id] = c.Added;
                else if (c.Added && !net[c.Id]) net.Remove(c.Id);
            }
            foreach (var kv in net)
            {
                // An add is reported only if the item is still stored, as a guard against an entry
                // that is out of date.
                if (kv.Value) { if (Committed.Items.ContainsKey(kv.Key)) added.Add(kv.Key); }
                else removed.Add(kv.Key);
            }
            added.Sort();
            removed.Sort();
            return false;
        }

        /// <summary>The cached row of a stored item, built on first use; null for an item not stored.</summary>
        public Row RowOf(ulong itemId)
        {
            Row row;
            // The cache is checked before the model; entries leave it only through RecordChange's
            // Take handling.
            if (_rows.TryGetValue(itemId, out row)) return row;
            if (!Committed.Items.TryGetValue(itemId, out var item)) return null;
            try
            {
                // A hook that returns null still caches an empty Row, so the build isn't tried
                // again.
                row = _o.BuildRow(itemId, item.Blob, item.HintRow) ?? new Row();
            }
            catch (Exception e)
            {
                // Only the first five failures are logged; later ones still cache an empty row,
                // with no log line.
                if (_rowFailures++ < 5)
                    _o.Log(StoreLog.Warn, string.Format("row of item {0} failed ({1}: {2}); it is listed without stats", itemId, e.GetType().Name, e.Message));
                row = new Row();
            }
            // ItemId is set by the core even on a row the hook built, so it always matches the
            // cache key.
            row.ItemId = itemId;
            _rows[itemId] = row;
            return row;
        }

        public int CachedRows { get { return _rows.Count; } }

        /// <summary>The blobs of the given items; null for an item that isn't in that store.</summary>
        public List<KeyValuePair<ulong, byte[]>> Blobs(uint storeId, IEnumerable<ulong> ids)
        {
            // One entry per requested id, in request order; an id that isn't stored or belongs to
            // another store gets a null blob.
            var list = new List<KeyValuePair<ulong, byte[]>>();
            foreach (var id in ids)
                list.Add(new KeyValuePair<ulong, byte[]>(id, Committed.Items.TryGetValue(id, out var it) && it.StoreId == storeId ? it.Blob : null));
            return list;
        }

        public List<StoreInfo> Stores()
        {
            var list = new List<StoreInfo>(Committed.Stores.Values);
            // Sorted by store id so listings come out in a stable order.
            list.Sort(delegate (StoreInfo a, StoreInfo b) { return a.Id.CompareTo(b.Id); });
            return list;
        }

        public List<HistoryEntry> History(uint storeId, int max)
        {
            var s = Committed.Store(storeId);
            if (s == null) return new List<HistoryEntry>();
            // A negative max is treated as zero.
            return s.Newest(Math.Max(0, max));
        }

        /// <summary>The store's statistics, answered on the next pump.</summary>
        public void Stats(Action<string> done)
        {
            if (done == null) throw new ArgumentNullException("done");
            // StatsText runs on the next Poll, so the figures are read then, not at this call.
            _deferred.Enqueue(() => done(StatsText()));
        }

        private string StatsText()
        {
            StoreModel m = Committed;
            // Blob sizes are summed over every stored item on each call.
            long blobs = 0; foreach (var it in m.Items.Values) blobs += it.Blob.Length;
            int granted = 0, delivered = 0, accepted = 0, rejected = 0;
            var players = new HashSet<long>();
            foreach (var o in m.Outcomes.Values)
            {
                players.Add(o.PlayerId);
                switch (o.State)
                {
                    case OutcomeState.Granted: granted++; break;
                    case OutcomeState.Delivered: delivered++; break;
                    case OutcomeState.Accepted: accepted++; break;
                    case OutcomeState.Rejected: rejected++; break;
                }
            }
            WriterStats w = Writer.Stats();
            var sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1} items ({2:0.#} KB), shared tier {3}, {8} store(s), rev {4}, next item id {5}, rows epoch {6:x8}, {7} row(s) cached\n",
                Paths.SnapshotFile, m.Items.Count, blobs / 1024.0, m.Shared.Tier, m.Rev, m.NextItemId, RowsEpoch, _rows.Count, m.Stores.Count);
            sb.AppendFormat(CultureInfo.InvariantCulture, "outcomes: {0} granted (undelivered), {1} delivered, {2} accepted, {3} rejected, over {4} player(s)\n",
                granted, delivered, accepted, rejected, players.Count);
            sb.AppendFormat(CultureInfo.InvariantCulture, "pending: {0} batch(es), {1} event(s) ({2} held after a failed write); last committed seq {3}\n",
                Pending.Batches, Pending.Events, _held.Count, m.LastSeq);
            sb.AppendFormat(CultureInfo.InvariantCulture, "journal: {0:0.#} KB active + {1} rotated segment(s) ({2:0.#} KB); last written seq {3}; {4} fsync(s) this boot\n",
                w.ActiveBytes / 1024.0, w.RotatedSegments, w.RotatedBytes / 1024.0, w.LastWrittenSeq, w.Syncs);
            sb.AppendFormat(CultureInfo.InvariantCulture, "last snapshot: {0}{1}; loaded from {2} (seq {3}) + {4} replayed line(s)\n",
                _lastSnapshot, _snapshotFailures > 0 ? string.Format(" ({0} failed since)", _snapshotFailures) : "", Loaded.Source, Loaded.SnapshotSeq, Loaded.Replayed);
            sb.Append("read-only: ").Append(w.ReadOnly == null ? "no" : "YES: " + w.ReadOnly);
            if (Writer.MigrationPending != null)
                sb.Append("\nmigration: NOT DONE, nothing is written until restart: ").Append(Writer.MigrationPending);
            var stores = Stores();
            // At most MaxStatsStores lines; the rest are summed up in a count.
            int shown = Math.Min(stores.Count, MaxStatsStores);
            for (int i = 0; i < shown; i++) sb.Append('\n').Append(StoreLine(stores[i]));
            if (stores.Count > shown)
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n… {0} more store(s) (\"hoard stores\" lists them)", stores.Count - shown);
            return sb.ToString();
        }

        public static string StoreLine(StoreInfo s)
        {
            var inv = CultureInfo.InvariantCulture;
            string kind;
            switch (s.Binding.Kind)
            {
                case BindingKind.Shared: kind = "shared"; break;
                case BindingKind.Ward: kind = string.Format(inv, "ward at {0:0.#},{1:0.#}", s.WardX, s.WardZ); break;
                case BindingKind.Player: kind = "personal"; break;
                default: kind = "placeholder"; break;
            }
            // An owner of 0 adds nothing; an empty name shows only the numeric owner.
            string owner = s.Owner == 0 ? "" : string.Format(inv, ": owner {0}({1})", s.OwnerName.Length > 0 ? s.OwnerName + " " : "", s.Owner);
            long last = s.LastActivity;
            return string.Format(inv, "store {0} {1}{2}, {3} item(s), tier {4}, rev {5}, {6} History entr{7}, last activity {8}",
                s.Id, kind, owner, s.ItemCount, s.Tier, s.Rev, s.HistoryTotal, s.HistoryTotal == 1 ? "y" : "ies", last > 0 ? StoreFormat.Iso(last) : "never");
        }

        /// <summary>Reads the journal's records matching <paramref name="filter"/> on the writer thread.</summary>
        public void JournalRecords(string filter, Action<List<JournalEvent>> done, Action<string> failed)
        {
            if (done == null) throw new ArgumentNullException("done");
            if (failed == null) throw new ArgumentNullException("failed");
            // OnComplete runs from Handle on the main thread during Poll, so done and failed never
            // run on the writer thread.
            var job = new ReadJournalJob(filter ?? "")
            {
                OnComplete = j =>
                {
                    var r = (ReadJournalJob)j;
                    if (r.Error != null) { failed(r.Error); return; }
                    done(r.Records);
                }
            };
            Writer.Enqueue(job);
        }

        public void JournalLines(string filter, Action<List<string>> done, Action<string> failed)
        {
            if (done == null) throw new ArgumentNullException("done");
            // Formatting happens in the callback on the main thread; failed is passed on and
            // null-checked by JournalRecords.
            JournalRecords(filter, records =>
            {
                var lines = new List<string>(records.Count);
                foreach (var e in records) lines.Add(StoreFormat.Describe(e));
                done(lines);
            }, failed);
        }

        /// <summary>Exports every stored item, ordered by store and id, on the writer thread.</summary>
        public void Export(Action<string> done, Action<string> failed)
        {
            if (done == null) throw new ArgumentNullException("done");
            if (failed == null) throw new ArgumentNullException("failed");
            // The list is built and sorted on the main thread; the writer thread gets this list,
            // and the log line uses its count.
            var items = new List<StoredItem>(Committed.Items.Values);
            items.Sort(delegate (StoredItem a, StoredItem b) { return a.StoreId != b.StoreId ? a.StoreId.CompareTo(b.StoreId) : a.Id.CompareTo(b.Id); });
            var job = new ExportJob(items, _o.Stamp())
            {
                OnComplete = j =>
                {
                    var x = (ExportJob)j;
                    if (x.Error != null) { failed(x.Error); return; }
                    _o.Log(StoreLog.Info, string.Format("exported {0} item(s) to {1}", items.Count, Path.GetFileName(x.Path)));
                    done(x.Path);
                }
            };
            Writer.Enqueue(job);
        }

        /// <summary>
        /// Verify per item: every stored item and every undelivered grant is loaded from its
        /// blob by the options' verifier — on the main thread, from Poll, within
        /// BackgroundBudgetMs per frame, with <paramref name="done"/> called exactly once with
        /// the report; the run emits no events (a read-only walk over the committed model).
        /// </summary>
        public void Verify(Action<string> done)
        {
            if (done == null) throw new ArgumentNullException("done");
            var stored = new List<StoredItem>(Committed.Items.Values);
            stored.Sort(delegate (StoredItem a, StoredItem b) { return a.Id.CompareTo(b.Id); });
            var run = new VerifyRun(done);
            var stores = new HashSet<uint>();
            foreach (var it in stored)
            {
                // Items in store 0 are labelled without a store suffix.
                run.Items.Add(new KeyValuePair<string, byte[]>(it.StoreId == 0 ? "item " + it.Id : "item " + it.Id + " (store " + it.StoreId + ")", it.Blob));
                stores.Add(it.StoreId);
            }
            run.StoredCount = stored.Count;
            run.StoreCount = stores.Count;
            foreach (var id in Committed.Outcomes.Keys)
            {
                var o = Committed.Outcomes[id];
                // Only grants still undelivered and carrying a blob are checked; every other
                // outcome is skipped.
                if (o.State != OutcomeState.Granted || o.Blob == null) continue;
                run.Items.Add(new KeyValuePair<string, byte[]>("undelivered grant " + o.PlayerId + "/" + o.ReqId.ToString("x"), o.Blob));
                run.GrantCount++;
            }
            _verify.Enqueue(run);
        }
    }
}
