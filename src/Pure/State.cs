using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// What the main thread sees: the committed model, the pending table and the id and
    /// seq counters.
    /// </summary>
    public sealed class StoreState : IStoreView
    {
        /// <summary>
        /// Local counters. Each allocation first raises them to the committed model's values, and
        /// they never go down, so ids and seqs already handed out are not reused while the
        /// committed model lags behind them.
        /// </summary>
        ulong _nextItem;
        uint _nextStore;
        long _lastSeq;

        public StoreState(StoreModel committed)
        {
            Committed = committed ?? throw new ArgumentNullException("committed");
        }

        public StoreModel Committed { get; }
        public PendingTable Pending { get; } = new PendingTable();
        public ulong AllocateItemId()
        {
            // For example, committed NextItemId 50 with _nextItem 10 returns 50, then 51. With
            // _nextItem 60 it returns 60 and the model's value is ignored.
            if (_nextItem < Committed.NextItemId) _nextItem = Committed.NextItemId;
            return _nextItem++;
        }
        public uint AllocateStoreId()
        {
            if (_nextStore < Committed.NextStoreId) _nextStore = Committed.NextStoreId;
            // Id 0 is the shared store (StoreInfo.IsShared), so a new store never gets it.
            if (_nextStore == 0) _nextStore = 1;
            return _nextStore++;
        }
        /// <summary>
        /// A pending batch wins over an older outcome record.
        /// </summary>
        public OutcomeState StateOf(long playerId, ulong reqId)
        {
            if (Pending.Find(playerId, reqId) != null) return OutcomeState.Pending;
            return Committed.GetOutcome(playerId, reqId)?.State ?? OutcomeState.Unknown;
        }
        public int UsedSlots(uint storeId)
        {
            // Slots reserved by pending batches count as used, so a capacity check sees slots
            // claimed by batches not yet on disk.
            return Committed.ItemCount(storeId) + Pending.ReservedSlots(storeId);
        }

        public StoreLookup? StoreFor(StoreBinding b)
        {
            var s = Committed.StoreFor(b);
            if (s != null)
                return new StoreLookup(s.Id, s.BoundSeq, 0);
            var p = Pending.BindingFor(b);
            if (p.HasValue)
                return new StoreLookup(p.Value.StoreId, long.MaxValue, p.Value.Batch);
            return null;
        }

        /// <summary>
        /// Covers a committed model that has moved past the staged counter.
        /// </summary>
        public long LastStagedSeq { get { return Math.Max(_lastSeq, Committed.LastSeq); } }
        public long Stage(IReadOnlyList<JournalEvent> events)
        {
            // Raise first so staged seqs continue after the committed ones. For example, committed
            // LastSeq 120 and _lastSeq 100 give three events the seqs 121, 122 and 123.
            if (_lastSeq < Committed.LastSeq) _lastSeq = Committed.LastSeq;
            foreach (var e in events)
                e.Seq = ++_lastSeq;
            return Pending.Add(events);
        }
        /// <summary>
        /// Raise-only: each counter moves up to the given floor and never down. The default store
        /// floor of 1 keeps id 0 for the shared store.
        /// </summary>
        public void Floor(long seq, ulong nextItemId, uint nextStoreId = 1)
        {
            if (_lastSeq < seq) _lastSeq = seq;
            if (_nextItem < nextItemId) _nextItem = nextItemId;
            if (_nextStore < nextStoreId) _nextStore = nextStoreId;
        }

        /// <summary>
        /// Checks a batch against the committed model plus the stores it and the pending
        /// table open, and a BIND on top of a store a pending batch is binding. First
        /// problem or null.
        /// </summary>
        public string Validate(IReadOnlyList<JournalEvent> events)
        {
            if (events == null) return "no events";
            var takes = new HashSet<ulong>();
            var puts = new HashSet<ulong>();
            var bindStores = new HashSet<uint>();
            var bindKeys = new List<StoreBinding>();
            // These are items and bindings already claimed by pending batches. This batch's own
            // PUTs and TAKEs go into the same sets, so duplicates inside the batch are caught too.
            foreach (var e in Pending.All())
            {
                if (e.Kind == EventKind.Take) takes.Add(e.ItemId);
                else if (e.Kind == EventKind.Put) puts.Add(e.ItemId);
                else if (e.Kind == EventKind.Bind)
                {
                    bindStores.Add(e.StoreId);
                    bindKeys.Add(e.Binding);
                }
            }
            // Stores this batch opens already (earlier BINDs in it); StoreMissing counts them.
            var batchStores = new Dictionary<uint, StoreInfo>();
            var batchKeys = new Dictionary<StoreBinding, uint>();
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                if (e == null) return "event " + i + " is null";
                switch (e.Kind)
                {
                    // These kinds are not checked against the model here.
                    case EventKind.Ack:
                    case EventKind.Forget:
                    case EventKind.Reject:
                        break;
                    case EventKind.Put:
                        if (e.ItemId == 0) return "event " + i + " (" + e.Kind + "): no item ID";
                        if (e.Blob == null || e.Blob.Length == 0) return "event " + i + " (" + e.Kind + "): no item bytes";
                        // An item id must be new to the committed model, to every pending batch
                        // and to earlier PUTs in this batch.
                        if (Committed.Items.ContainsKey(e.ItemId) || !puts.Add(e.ItemId))
                            return "event " + i + " (" + e.Kind + "): item ID " + e.ItemId + " is already in use";
                        var putErr = StoreMissing(e.StoreId, batchStores, bindStores);
                        if (putErr != null) return "event " + i + " (" + e.Kind + "): " + putErr;
                        break;
                    case EventKind.Take:
                        StoredItem it;
                        // Only committed items can be taken. An item put by a pending batch is
                        // "not stored" until that batch commits.
                        if (!Committed.Items.TryGetValue(e.ItemId, out it))
                            return "event " + i + " (" + e.Kind + "): item " + e.ItemId + " is not stored";
                        if (it.StoreId != e.StoreId)
                            return "event " + i + " (" + e.Kind + "): item " + e.ItemId + " is in store " + it.StoreId + ", not store " + e.StoreId;
                        if (!takes.Add(e.ItemId))
                            return "event " + i + " (" + e.Kind + "): item " + e.ItemId + " is already being taken";
                        break;
                    case EventKind.Tier:
                        var tierErr = StoreMissing(e.StoreId, batchStores, bindStores);
                        if (tierErr != null) return "event " + i + " (" + e.Kind + "): " + tierErr;
                        break;
                    // A RESTORE is checked only for bytes. Its store is not looked up.
                    case EventKind.Restore:
                        if (e.Blob == null || e.Blob.Length == 0) return "event " + i + " (" + e.Kind + "): no item bytes";
                        break;
                    case EventKind.Bind:
                        // Only one pending BIND is allowed per store and per binding key, across
                        // all batches.
                        if (bindStores.Contains(e.StoreId))
                            return "event " + i + " (BIND): store " + e.StoreId + " already has a BIND in another pending batch";
                        if (bindKeys.Contains(e.Binding))
                            return "event " + i + " (BIND): " + e.Binding + " is already being bound in another pending batch";
                        if (batchStores.ContainsKey(e.StoreId))
                            return "event " + i + " (BIND): store " + e.StoreId + " is already bound earlier in this batch";
                        var bindStore = Committed.Store(e.StoreId);
                        StoreInfo target;
                        uint planned;
                        // If this batch already bound this key, the rule is checked against that
                        // store's working copy, not the committed store.
                        if (batchKeys.TryGetValue(e.Binding, out planned))
                            target = batchStores[planned];
                        else
                        {
                            target = Committed.StoreFor(e.Binding);
                            // Keyed at a store this batch opens: not an existence candidate.
                            if (target != null && batchStores.ContainsKey(target.Id)) target = null;
                        }
                        var rule = StoreModel.BindRule(e, bindStore, target);
                        if (rule != null) return "event " + i + " (BIND): " + rule;
                        // Working copy: later events in this batch see the store as open with its
                        // new binding, and the committed model is untouched.
                        var work = bindStore?.Copy() ?? new StoreInfo { Id = e.StoreId };
                        work.Binding = e.Binding;
                        batchStores[e.StoreId] = work;
                        batchKeys[e.Binding] = e.StoreId;
                        break;
                    default:
                        return "event " + i + ": unknown kind " + (byte)e.Kind;
                }
            }
            return null;
        }
        string StoreMissing(uint storeId, Dictionary<uint, StoreInfo> batchStores, HashSet<uint> pendingStores)
        {
            // A store in the model or one opened by this batch passes. A store opened only by
            // another pending batch gets a separate message from one that exists nowhere.
            if (Committed.Stores.ContainsKey(storeId) || batchStores.ContainsKey(storeId)) return null;
            if (pendingStores.Contains(storeId))
                return "store " + storeId + " exists only in another pending batch";
            return "store " + storeId + " doesn't exist";
        }

        /// <summary>
        /// Batch `batchId` is on disk: apply it to the committed model and drop it from the
        /// pending table. Returns the events (empty if already committed or dropped).
        ///
        /// errors != null: an event that fails to apply is logged there and skipped; otherwise
        /// the failure propagates.
        ///
        /// applied != null: called for each event that was applied, in order.
        /// </summary>
        public List<JournalEvent> Commit(long batchId, List<string> errors = null,
            Action<JournalEvent> applied = null)
        {
            // The batch leaves the pending table before any event is applied.
            var evs = Pending.Remove(batchId);
            foreach (var e in evs)
            {
                if (errors == null)
                    Committed.Apply(e);
                else
                    try { Committed.Apply(e); }
                    catch (InvalidOperationException ex) { errors.Add(ex.Message); continue; }
                // Events skipped on error are not passed to `applied`.
                if (applied != null) applied(e);
            }
            return evs;
        }
        /// <summary>The writer thread gave up on batch `batchId`: drop it from the pending table, unapplied.</summary>
        public List<JournalEvent> Drop(long batchId)
        {
            // Seqs and ids staged for this batch are not handed back, and no counter is rewound.
            return Pending.Remove(batchId);
        }
    }

    /// <summary>A resolved binding: which store, the seq it was bound at, and whether the answer is a pending one.</summary>
    public readonly struct StoreLookup
    {
        public readonly uint StoreId;
        public readonly long BoundSeq;
        public readonly long Batch;   // nonzero = the binding comes from this pending batch
        public StoreLookup(uint storeId, long boundSeq, long batch)
        { StoreId = storeId; BoundSeq = boundSeq; Batch = batch; }
        public bool Pending { get { return Batch != 0; } }
        public override string ToString()
        {
            return Pending ? "store " + StoreId + " (pending batch " + Batch + ")"
                           : "store " + StoreId + " (bound at seq " + BoundSeq + ")";
        }
    }
}
