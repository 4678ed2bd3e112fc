using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// What a BIND line in a pending batch will wind up as if that batch flushes: store
    /// <see cref="StoreId"/> bound by the kind <see cref="Kind"/>.
    /// </summary>
    public readonly struct PendingBind
    {
        /// <summary>The store being bound/rebound.</summary>
        public readonly uint StoreId;
        /// <summary>The pending batch holding that line.</summary>
        public readonly long Batch;
        /// <summary>The kind the in-flight BIND will apply as.</summary>
        public readonly BindKind Kind;
        public PendingBind(uint storeId, long batch, BindKind kind) { StoreId = storeId; Batch = batch; Kind = kind; }
        public override string ToString()
        {
            return string.Format("{0} BIND of store {1} in pending batch {2}", Kind, StoreId, Batch);
        }
    }

    /// <summary>
    /// The authority's batches that have been composed but not yet accepted, and the reservation audit
    /// over them. One batch is one flush-unit: added by a composition, removed by its acceptance or
    /// rejection.
    ///
    /// The audit answers which resource an in-flight line already claims, so the composer can notice a
    /// conflict before apply would throw on it.
    ///
    /// A batch touches at most a couple of items/stores, so the per-composition scan is deliberately
    /// plain loops rather than indexes.
    /// </summary>
    public sealed class PendingTable
    {
        /// <summary>
        /// Sorted by batch ID, so every scan walks batches in the order they were added.
        /// </summary>
        private readonly SortedDictionary<long, List<JournalEvent>> _batches =
            new SortedDictionary<long, List<JournalEvent>>();
        /// <summary>
        /// IDs start at 1 and are never reused for the table's lifetime, even after a batch is
        /// removed.
        /// </summary>
        private long _nextBatch = 1;

        public int Batches { get { return _batches.Count; } }

        public long Add(IReadOnlyList<JournalEvent> events)
        {
            long batchId = _nextBatch++;
            // The list is copied, but the events in it are the same objects the caller holds.
            _batches[batchId] = new List<JournalEvent>(events);
            return batchId;
        }

        public bool Contains(long batchId) { return _batches.ContainsKey(batchId); }

        public List<JournalEvent> Remove(long batchId)
        {
            List<JournalEvent> events;
            // An unknown or already removed ID gives an empty list rather than null, so removing
            // twice is harmless.
            if (!_batches.TryGetValue(batchId, out events)) return new List<JournalEvent>();
            _batches.Remove(batchId);
            return events;
        }

        public IEnumerable<JournalEvent> All()
        {
            foreach (List<JournalEvent> events in _batches.Values)
                foreach (JournalEvent e in events)
                    yield return e;
        }

        /// <summary>
        /// Whether an in-flight batch's Take line already takes this item — a second grant composition
        /// must refuse rather than stack.
        /// </summary>
        public bool IsItemReserved(ulong itemId)
        {
            foreach (JournalEvent e in All())
                if (e.Kind == EventKind.Take && e.ItemId == itemId) return true;
            return false;
        }

        /// <summary>
        /// How many slots a store's in-flight batches will add when they flush (Put lines targeting it).
        /// </summary>
        public int ReservedSlots(uint storeId)
        {
            int n = 0;
            foreach (JournalEvent e in All())
                if (e.Kind == EventKind.Put && e.StoreId == storeId) n++;
            return n;
        }

        /// <summary>Whether a store has an upgrade in flight: a second one can't validate against the same base.</summary>
        public bool TierPending(uint storeId)
        {
            foreach (JournalEvent e in All())
                if (e.Kind == EventKind.Tier && e.StoreId == storeId) return true;
            return false;
        }

        /// <summary>Whether ANY upgrade is in flight.</summary>
        public bool AnyTierPending
        {
            get
            {
                foreach (JournalEvent e in All())
                    if (e.Kind == EventKind.Tier) return true;
                return false;
            }
        }

        /// <summary>
        /// Whether an in-flight batch binds a store for exactly this binding, and which one. A second
        /// composition for the same binding must see it, or the first fails apply when it lands.
        /// </summary>
        public PendingBind? BindingFor(StoreBinding b)
        {
            foreach (KeyValuePair<long, List<JournalEvent>> kv in _batches)
                foreach (JournalEvent e in kv.Value)
                    if (e.Kind == EventKind.Bind && e.Binding.Equals(b))
                        return new PendingBind(e.StoreId, kv.Key, e.BindKind);
            return null;
        }

        /// <summary>
        /// Whether an in-flight batch already binds THIS store id, and as what.
        /// </summary>
        public PendingBind? BindOf(uint storeId)
        {
            foreach (KeyValuePair<long, List<JournalEvent>> kv in _batches)
                foreach (JournalEvent e in kv.Value)
                    if (e.Kind == EventKind.Bind && e.StoreId == storeId)
                        return new PendingBind(e.StoreId, kv.Key, e.BindKind);
            return null;
        }

        /// <summary>
        /// The lowest seq of any line in any in-flight batch (long.MaxValue when the table holds none).
        /// </summary>
        public long MinSeq { get { return MinSeqExcept(null); } }

        /// <summary>The lowest seq of any line in a batch NOT in the given set (null → all batches).</summary>
        public long MinSeqExcept(ICollection<long> batchIds)
        {
            long min = long.MaxValue;
            foreach (KeyValuePair<long, List<JournalEvent>> kv in _batches)
            {
                // Batch 1 holding seqs 5 and 6 plus batch 2 holding seq 7, with {1} excluded,
                // gives 7.
                if (batchIds != null && batchIds.Contains(kv.Key)) continue;
                foreach (JournalEvent e in kv.Value)
                    if (e.Seq < min) min = e.Seq;
            }
            return min;
        }

        /// <summary>Events across all in-flight batches.</summary>
        public int Events
        {
            get
            {
                int n = 0;
                foreach (List<JournalEvent> events in _batches.Values) n += events.Count;
                return n;
            }
        }

        /// <summary>An in-flight batch's record for this (playerId, reqID), or null (ack and forget lines don't count).</summary>
        public JournalEvent Find(long playerId, ulong reqId)
        {
            foreach (JournalEvent e in All())
                if (e.PlayerId == playerId && e.ReqId == reqId
                    && e.Kind != EventKind.Ack && e.Kind != EventKind.Forget) return e;
            return null;
        }
    }
}
