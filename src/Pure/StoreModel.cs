using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// One stored item: an opaque serialized blob (whatever the game's serializer produced) plus the
    /// record of who put it in.
    /// </summary>
    public sealed class StoredItem
    {
        public ulong Id;

        /// <summary>The store this item is in (0 = the shared store).</summary>
        public uint StoreId;
        public long AddedBy;
        public string AddedByName = "";
        public long AddedAt;
        public byte[] Blob = Array.Empty<byte>();

        /// <summary>
        /// The packed row the detail panel reads, carried by the Put line; null where the line had none.
        /// </summary>
        public byte[] HintRow;
    }

    /// <summary>
    /// The content of every store: loaded verbatim from a snapshot and replayed from journal events
    /// after it. Store 0 is the implicit shared store, bound to no one.
    /// </summary>
    public sealed class StoreModel
    {
        /// <summary>
        /// Memory ceiling on outcome records per player: on overflow the oldest non-granted record is
        /// dropped, so a flood cannot grow anything without bound.
        /// </summary>
        public const int MaxOutcomesPerPlayer = 100000;
        public const uint SharedId = 0;   // the shared store's id

        /// <summary>
        /// Per-player record count beyond which the model surfaces a soft cap-crossing — the host warns
        /// ONCE per player. SIGNAL ONLY — nothing is evicted here: the hard cap (MaxOutcomesPerPlayer)
        /// stays the backstop.
        /// </summary>
        public const int WarnOutcomesPerPlayer = 5000;

        /// <summary>Bumped on every change to the stored contents or a store's tier.</summary>
        public long Rev;

        /// <summary>The seq of the last journal event applied here.</summary>
        public long LastSeq;

        /// <summary>
        /// Outcome records dropped by the per-player cap since load.
        /// </summary>
        public int OutcomesDropped;

        /// <summary>
        /// Instance copies of the caps. SetOutcome reads these rather than the constants, so
        /// changing them changes when warnings and evictions happen.
        /// </summary>
        internal int HardCap = MaxOutcomesPerPlayer;
        internal int SoftCap = WarnOutcomesPerPlayer;

        /// <summary>
        /// Always moved past every loaded or Put item ID, so it stays above any stored ID. Loading
        /// item 41 when this is 5 makes it 42.
        /// </summary>
        public ulong NextItemId = 1;

        public readonly Dictionary<ulong, StoredItem> Items = new Dictionary<ulong, StoredItem>();
        public readonly Dictionary<OutcomeKey, Outcome> Outcomes = new Dictionary<OutcomeKey, Outcome>();

        /// <summary>Every store by id. Store 0 (the shared store) always exists; loading never removes it.</summary>
        public readonly Dictionary<uint, StoreInfo> Stores = new Dictionary<uint, StoreInfo>();
        /// <summary>
        /// Starts at 1 because 0 is the shared store. It is moved past every loaded, bound or
        /// placeholder store ID.
        /// </summary>
        public uint NextStoreId = 1;

        /// <summary>The shared store (id 0, bound to no one).</summary>
        public StoreInfo Shared { get { return Stores[0]; } }

        /// <summary>A store by id, or null.</summary>
        public StoreInfo Store(uint id)
        {
            StoreInfo s;
            return Stores.TryGetValue(id, out s) ? s : null;
        }

        /// <summary>A store's tier (0 for an unknown id).</summary>
        public int TierOf(uint id)
        {
            StoreInfo s;
            return Stores.TryGetValue(id, out s) ? s.Tier : 0;
        }

        /// <summary>The store a binding identifies right now, or null (unbound, or a ward/player store
        /// that doesn't exist yet).</summary>
        public StoreInfo StoreFor(StoreBinding b)
        {
            switch (b.Kind)
            {
                case BindingKind.Shared: return Shared;
                case BindingKind.Ward:
                    uint w;
                    // The indexer assumes the binding indexes hold only IDs present in Stores.
                    return _byWard.TryGetValue(b.Ward, out w) ? Stores[w] : null;
                case BindingKind.Player:
                    uint p;
                    return _byPlayer.TryGetValue(b.PlayerId, out p) ? Stores[p] : null;
                default: return null;
            }
        }

        /// <summary>The stored items in a store.</summary>
        public IEnumerable<StoredItem> ItemsIn(uint storeId)
        {
            // A scan over every stored item, so the cost grows with the total across all stores.
            foreach (StoredItem it in Items.Values)
                if (it.StoreId == storeId) yield return it;
        }

        /// <summary>A store's confirmed item count (0 for an unknown id; see StoreInfo.ItemCount).</summary>
        public int ItemCount(uint storeId)
        {
            StoreInfo s;
            return Stores.TryGetValue(storeId, out s) ? s.ItemCount : 0;
        }

        /// <summary>
        /// Anomalies (stores named by no BIND line) awaiting their first telling. The host drains this
        /// after every load / apply.
        /// </summary>
        public readonly List<string> Anomalies = new List<string>();

        public List<string> DrainAnomalies()
        {
            // Hands back a copy, so the caller can iterate it while later applies queue more.
            var copy = new List<string>(Anomalies);
            Anomalies.Clear();
            return copy;
        }

        /// <summary>
        /// Soft-cap crossings awaiting their telling: (playerId, record count at the crossing). One entry
        /// per player, ever — the host warns once each.
        /// </summary>
        private readonly List<KeyValuePair<long, int>> _softCapCrossings = new List<KeyValuePair<long, int>>();
        /// <summary>
        /// Never cleared: a player whose count falls back below the soft cap and rises again is not
        /// reported a second time.
        /// </summary>
        private readonly HashSet<long> _overSoftCap = new HashSet<long>();

        public List<KeyValuePair<long, int>> DrainSoftCapCrossings()
        {
            var copy = new List<KeyValuePair<long, int>>(_softCapCrossings);
            _softCapCrossings.Clear();
            return copy;
        }

        /// <summary>How many outcome records a player holds.</summary>
        public int OutcomeCount(long playerId)
        {
            int n;
            return _perPlayer.TryGetValue(playerId, out n) ? n : 0;
        }

        /// <summary>The outcome record for (playerId, reqId), or null.</summary>
        public Outcome GetOutcome(long playerId, ulong reqId)
        {
            Outcome o;
            return Outcomes.TryGetValue(new OutcomeKey(playerId, reqId), out o) ? o : null;
        }

        // Count per player for the throttle and the eviction.
        private readonly Dictionary<long, int> _perPlayer = new Dictionary<long, int>();

        // Both binding indexes, kept in step with Stores by Index/Unindex: each (player, ward) has at most
        // one bindable store, so StoreFor is O(1).
        private readonly Dictionary<WardKey, uint> _byWard = new Dictionary<WardKey, uint>();
        private readonly Dictionary<long, uint> _byPlayer = new Dictionary<long, uint>();

        public StoreModel()
        {
            // Seeding store 0 here lets Shared resolve and lets items and events naming store 0
            // find it without creating a placeholder.
            Stores[0] = new StoreInfo { Id = 0, Binding = StoreBinding.Shared };
        }

        /// <summary>
        /// Registers a store loaded verbatim from the snapshot, advancing NextStoreId past it. A bindable
        /// store's binding is unique: a binding already held by another store is a corrupt snapshot,
        /// REFUSED. Store 0 must be the shared store and no other store may be.
        /// </summary>
        public void LoadStore(StoreInfo s)
        {
            if (s == null) throw new ArgumentNullException("s");
            // Checked before the old entry is unindexed. Reloading the same ID with the same
            // binding passes because bound.Id equals s.Id.
            StoreInfo bound = s.Binding.Bindable ? StoreFor(s.Binding) : null;
            if (bound != null && bound.Id != s.Id)
                throw new InvalidOperationException(string.Format(
                    "store {0}: binding {1} is already store {2}'s", s.Id, s.Binding, bound.Id));
            if (s.Id == 0 && s.Binding.Kind != BindingKind.Shared)
                throw new InvalidOperationException("store 0 must be the shared store");
            if (s.Id != 0 && s.Binding.Kind == BindingKind.Shared)
                throw new InvalidOperationException(string.Format(
                    "store {0} can't be bound as the shared store", s.Id));

            StoreInfo old;
            // The replaced entry is unindexed first, so its binding no longer points at this ID.
            if (Stores.TryGetValue(s.Id, out old)) Unindex(old);
            // Recounted from items already loaded, so stores and items may load in either order.
            // An item loaded first creates a placeholder, and this replaces it with the correct
            // count.
            s.ItemCount = 0;
            foreach (StoredItem it in Items.Values)
                if (it.StoreId == s.Id) s.ItemCount++;
            Stores[s.Id] = s;
            Index(s);
            if (s.Id >= NextStoreId) NextStoreId = s.Id + 1;
        }

        /// <summary>
        /// Registers a stored item verbatim from the snapshot, replacing any item with the same ID. An
        /// item naming an unknown store gets a placeholder store and an anomaly.
        /// </summary>
        public void LoadItem(StoredItem item)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (!Stores.ContainsKey(item.StoreId))
                Placeholder(item.StoreId, string.Format("snapshot item {0}", item.Id));
            StoredItem old;
            // The replaced item's count comes off its own store before the new one is added, so
            // each store's ItemCount stays equal to its items.
            if (Items.TryGetValue(item.Id, out old)) Stores[old.StoreId].ItemCount--;
            Items[item.Id] = item;
            Stores[item.StoreId].ItemCount++;
            if (item.Id >= NextItemId) NextItemId = item.Id + 1;
        }

        /// <summary>
        /// Registers an outcome verbatim from the snapshot, counting it against the player's cap. No
        /// eviction here. A later record for the same key overwrites an earlier one and the count only
        /// grows for new keys.
        /// </summary>
        public void LoadOutcome(Outcome o)
        {
            if (o == null) throw new ArgumentNullException("o");
            var key = new OutcomeKey(o.PlayerId, o.ReqId);
            // A duplicate key overwrites without counting again, so the per-player count matches
            // the number of distinct keys.
            if (!Outcomes.ContainsKey(key)) Count(o.PlayerId, 1);
            Outcomes[key] = o;
        }

        /// <summary>
        /// Applies one event in journal order, mutating the model and, where the event records a player
        /// operation, the contest (outcome) record for it.
        /// </summary>
        public void Apply(JournalEvent e)
        {
            if (e == null) throw new ArgumentNullException("e");
            // Seqs must strictly increase but may skip. A repeated or older line throws. LastSeq
            // starts at 0, so the first line needs seq 1 or more.
            if (e.Seq <= LastSeq)
                throw new InvalidOperationException(string.Format(
                    "event {0}: seq {1} is not after the last applied seq {2}", e, e.Seq, LastSeq));

            // The taken item's bytes are read before the switch removes the item.
            byte[] takenBlob = null;
            StoredItem pre;
            if (e.Kind == EventKind.Take && Items.TryGetValue(e.ItemId, out pre)) takenBlob = pre.Blob;
            // May be null, and every case checks before adding it to a history.
            HistoryEntry historyIn = HistoryFacts.From(e, takenBlob);

            switch (e.Kind)
            {
                case EventKind.Put:
                    // All three checks run before any mutation, so a malformed Put throws with the
                    // model and LastSeq unchanged.
                    if (e.ItemId == 0) throw new InvalidOperationException(
                        string.Format("event {0}: Put without an item ID", e));
                    if (e.Blob == null || e.Blob.Length == 0) throw new InvalidOperationException(
                        string.Format("event {0}: Put without item bytes", e));
                    if (Items.ContainsKey(e.ItemId)) throw new InvalidOperationException(
                        string.Format("event {0}: item {1} already stored", e, e.ItemId));
                    // An unknown store is kept as a placeholder with an anomaly, not treated as
                    // fatal.
                    StoreInfo dst = StoreOrPlaceholder(e.StoreId, e);
                    Items[e.ItemId] = new StoredItem
                    {
                        Id = e.ItemId, StoreId = dst.Id, AddedBy = e.PlayerId, AddedByName = e.PlayerName ?? "",
                        AddedAt = e.Time, Blob = e.Blob, HintRow = e.HintRow
                    };
                    dst.ItemCount++;
                    if (e.ItemId >= NextItemId) NextItemId = e.ItemId + 1;
                    dst.Rev++;
                    Rev++;
                    if (historyIn != null) dst.AddHistory(historyIn);
                    SetOutcome(e, OpKind.Put, OutcomeState.Accepted, e.ItemId, null, "", dst.Id);
                    break;

                case EventKind.Take:
                    if (!Items.ContainsKey(e.ItemId)) throw new InvalidOperationException(
                        string.Format("event {0}: item {1} is not stored", e, e.ItemId));
                    StoredItem taken = Items[e.ItemId];
                    // Present, because every load and Put that creates an item also makes sure its
                    // store exists.
                    StoreInfo from = Stores[taken.StoreId];
                    // The item's real store wins over the store the line names. The take still
                    // applies and the mismatch is only queued as an anomaly.
                    if (taken.StoreId != e.StoreId)
                        Anomalies.Add(string.Format(
                            "journal seq {0}: TAKE of item {1} names store {2}, but the item is in store {3}; " +
                            "applied (the item was granted), taken from store {4}",
                            e.Seq, e.ItemId, e.StoreId, taken.StoreId, taken.StoreId));
                    Items.Remove(e.ItemId);
                    from.ItemCount--;
                    from.Rev++;
                    Rev++;
                    if (historyIn != null) from.AddHistory(historyIn);
                    // Granted keeps the taken bytes on the record until an Ack turns it Delivered.
                    SetOutcome(e, OpKind.Take, OutcomeState.Granted, e.ItemId, taken.Blob, "", from.Id);
                    break;

                case EventKind.Ack:
                    Outcome a = GetOutcome(e.PlayerId, e.ReqId);
                    // Only Granted moves to Delivered. An ack for an unknown or already delivered
                    // record changes nothing, yet still advances LastSeq.
                    if (a != null && a.State == OutcomeState.Granted)
                    {
                        a.State = OutcomeState.Delivered;
                        a.Blob = null;
                        a.Time = e.Time;
                        a.Seq = e.Seq;
                    }
                    break;

                case EventKind.Tier:
                    StoreInfo t = StoreOrPlaceholder(e.StoreId, e);
                    // The tier is absolute, not a step: the line's value replaces the old one.
                    t.Tier = e.Tier;
                    t.Rev++;
                    Rev++;
                    if (historyIn != null) t.AddHistory(historyIn);
                    // A Tier line with ReqId 0 changes the tier but writes no outcome record.
                    if (e.ReqId != 0) SetOutcome(e, OpKind.Upgrade, OutcomeState.Accepted, 0, null, "", t.Id);
                    break;

                case EventKind.Restore:
                    // The server's copy of the bytes is what returns; guard a malformed line.
                    if (e.Blob == null || e.Blob.Length == 0)
                        throw new InvalidOperationException(string.Format(
                            "event {0}: Restore without item bytes", e));
                    StoreInfo store;
                    // Restore adds nothing to Items and bumps no Rev. An unknown store gets no
                    // placeholder and no history entry, only the Granted outcome.
                    if (historyIn != null && Stores.TryGetValue(e.StoreId, out store)) store.AddHistory(historyIn);
                    SetOutcome(e, OpKind.Restore, OutcomeState.Granted, e.ItemId, e.Blob, "", e.StoreId);
                    break;

                case EventKind.Forget:
                    var key = new OutcomeKey(e.PlayerId, e.ReqId);
                    // The count drops only when a record was actually removed, so forgetting an
                    // unknown key is harmless.
                    if (Outcomes.Remove(key)) Count(e.PlayerId, -1);
                    break;

                case EventKind.Reject:
                    SetOutcome(e, e.Op, OutcomeState.Rejected, e.ItemId, null, e.Reason ?? "", e.StoreId);
                    break;

                case EventKind.Bind:
                    // Legality is checked before ApplyBind touches anything, so an illegal BIND
                    // throws with the model unchanged.
                    CheckBind(e);
                    ApplyBind(e, historyIn);
                    break;

                default:
                    throw new InvalidOperationException(
                        string.Format("event {0}: unknown kind {1}", e, (byte)e.Kind));
            }
            // Reached only after a case succeeds, so a line that throws is not counted as applied.
            LastSeq = e.Seq;
        }

        private void CheckBind(JournalEvent e)
        {
            StoreInfo store;
            string why = BindRule(e, Stores.TryGetValue(e.StoreId, out store) ? store : null, StoreFor(e.Binding));
            if (why != null) throw new InvalidOperationException(string.Format("event {0}: {1}", e, why));
        }

        /// <summary>
        /// The BIND-legality condition shared by apply (a violation is a corrupt journal; throw) and
        /// authority composition — null when legal.
        /// </summary>
        internal static string BindRule(JournalEvent e, StoreInfo store, StoreInfo bound)
        {
            // Checks run in order: bindability, then owner matching the binding, then a nonzero
            // owner. A Player binding for player 0 with owner 0 passes the match and fails on the
            // owner.
            if (!e.Binding.Bindable)
                return string.Format("a BIND can't bind a store as {0}", e.Binding);
            // A ward binding's owner IS the ward's creator; a personal binding's owner is its player.
            if (e.Binding.Kind == BindingKind.Ward && e.Owner != e.Binding.Ward.Creator)
                return string.Format("a ward store's owner must be the ward's creator {0}, not {1}",
                    e.Binding.Ward.Creator, e.Owner);
            if (e.Binding.Kind == BindingKind.Player && e.Owner != e.Binding.PlayerId)
                return string.Format("a personal store's owner must be its player {0}, not {1}",
                    e.Binding.PlayerId, e.Owner);
            if (e.Owner == 0L) return "a bound store needs an owner";
            switch (e.BindKind)
            {
                case BindKind.New:
                    if (store != null) return string.Format(
                        "store {0} already exists (a new BIND never reuses an ID)", e.StoreId);
                    if (bound != null) return string.Format(
                        "{0} is already store {1}'s", e.Binding, bound.Id);
                    return null;
                case BindKind.Reattach:
                case BindKind.Claim:
                    // Store 0 can be neither rebound nor claimed.
                    if (e.StoreId == 0) return "the shared store is never rebound";
                    if (store == null) return string.Format("store {0} doesn't exist", e.StoreId);
                    // Re-applying the binding a store already holds is legal, since bound is then
                    // the same store.
                    if (bound != null && bound.Id != store.Id) return string.Format(
                        "{0} is already store {1}'s", e.Binding, bound.Id);
                    // A claim never changes the store's owner.
                    if (e.BindKind == BindKind.Claim && e.Owner != store.Owner) return string.Format(
                        "a claim never changes the owner (store {0} is {1}'s, not {2}'s)",
                        store.Id, store.Owner, e.Owner);
                    return null;
                default:
                    return string.Format("unknown BIND kind {0}", (byte)e.BindKind);
            }
        }

        private void ApplyBind(JournalEvent e, HistoryEntry history)
        {
            StoreInfo store;
            if (e.BindKind == BindKind.New)
            {
                // A new store starts at the default tier.
                store = new StoreInfo { Id = e.StoreId, CreatedAt = e.Time };
                Stores[store.Id] = store;
                if (store.Id >= NextStoreId) NextStoreId = store.Id + 1;
            }
            else
            {
                store = Stores[e.StoreId];
                // Unindexed while it still holds the old binding, so the old index key is the one
                // removed.
                Unindex(store);
            }
            store.Binding = e.Binding;
            // Ward coordinates are kept only for a ward binding and zeroed otherwise, so a rebind
            // away from a ward drops them.
            store.WardX = e.Binding.Kind == BindingKind.Ward ? e.WardX : 0;
            store.WardY = e.Binding.Kind == BindingKind.Ward ? e.WardY : 0;
            store.WardZ = e.Binding.Kind == BindingKind.Ward ? e.WardZ : 0;
            store.Owner = e.Owner;
            store.OwnerName = HistoryFacts.Clean(e.OwnerName, 128);  // display-only, never identity
            store.BoundSeq = e.Seq;
            Index(store);
            if (history != null)
            {
                // The history entry carries the store's current tier. A rebind keeps the tier, and
                // a new store's is the default.
                history.Tier = store.Tier;
                store.AddHistory(history);
            }
            // Only a Claim with a request ID writes an outcome; New and Reattach lines write none.
            if (e.BindKind == BindKind.Claim && e.ReqId != 0)
                SetOutcome(e, OpKind.Claim, OutcomeState.Accepted, 0, null, "", store.Id);
        }

        private StoreInfo StoreOrPlaceholder(uint id, JournalEvent e)
        {
            StoreInfo s;
            if (Stores.TryGetValue(id, out s)) return s;
            return Placeholder(id, string.Format("journal seq {0} {1}", e.Seq, e.Kind.ToString().ToUpperInvariant()));
        }

        // A store the journal/snapshot names but no BIND line created: keep it as an unbound placeholder
        // and queue the anomaly.
        private StoreInfo Placeholder(uint id, string what)
        {
            // Bound as None, so it is never indexed and StoreFor never returns it.
            var p = new StoreInfo { Id = id, Binding = StoreBinding.None };
            Stores[id] = p;
            if (id >= NextStoreId) NextStoreId = id + 1;
            Anomalies.Add(string.Format(
                "{0} names store {1}, which no BIND created (a damaged BIND line?): " +
                "kept as a placeholder store (owner 0) for an admin to reattach",
                what, id));
            return p;
        }

        private void Index(StoreInfo s)
        {
            // Last writer wins. Shared and None bindings are not indexed.
            if (s.Binding.Kind == BindingKind.Ward) _byWard[s.Binding.Ward] = s.Id;
            else if (s.Binding.Kind == BindingKind.Player) _byPlayer[s.Binding.PlayerId] = s.Id;
        }

        private void Unindex(StoreInfo s)
        {
            uint id;
            // Removes the entry only while it still points at this store, so a binding another
            // store now holds is left alone.
            if (s.Binding.Kind == BindingKind.Ward && _byWard.TryGetValue(s.Binding.Ward, out id) && id == s.Id)
                _byWard.Remove(s.Binding.Ward);
            else if (s.Binding.Kind == BindingKind.Player && _byPlayer.TryGetValue(s.Binding.PlayerId, out id) && id == s.Id)
                _byPlayer.Remove(s.Binding.PlayerId);
        }

        private void SetOutcome(JournalEvent e, OpKind op, OutcomeState state,
            ulong itemId, byte[] blob, string reason, uint storeId)
        {
            var key = new OutcomeKey(e.PlayerId, e.ReqId);
            // Rewriting an existing key does not count again. The whole record is replaced,
            // including any held bytes.
            if (!Outcomes.ContainsKey(key)) Count(e.PlayerId, 1);
            Outcomes[key] = new Outcome
            {
                PlayerId = e.PlayerId, ReqId = e.ReqId, Op = op, State = state,
                ItemId = itemId, Blob = blob, Time = e.Time, Seq = e.Seq, Reason = reason,
                StoreId = storeId
            };
            int n = _perPlayer[e.PlayerId];
            // Strictly greater than, so with the default cap the crossing fires at the 5001st
            // record, once per player.
            if (n > SoftCap && _overSoftCap.Add(e.PlayerId)) _softCapCrossings.Add(new KeyValuePair<long, int>(e.PlayerId, n));
            // Each new record over the cap evicts at most one. At the 100001st record one is
            // dropped and the count returns to 100000.
            if (n > HardCap) DropOldest(e.PlayerId, key);
        }

        private void Count(long playerId, int delta)
        {
            int n;
            _perPlayer.TryGetValue(playerId, out n);
            n += delta;
            // The entry is removed at zero, so the map never holds zero or negative counts.
            if (n <= 0) _perPlayer.Remove(playerId);
            else _perPlayer[playerId] = n;
        }

        private void DropOldest(long playerId, OutcomeKey keep)
        {
            Outcome oldest = null;
            // A full scan of every outcome for every eviction.
            foreach (Outcome o in Outcomes.Values)
            {
                // Granted records still hold undelivered bytes and are never evicted, nor is the
                // record just written. If every other record is Granted, nothing is dropped and
                // the count stays above the cap.
                if (o.PlayerId != playerId || o.State == OutcomeState.Granted || o.ReqId == keep.ReqId) continue;
                // Oldest means lowest seq. Snapshot records keep the seq they were saved with.
                if (oldest == null || o.Seq < oldest.Seq) oldest = o;
            }
            if (oldest == null) return;
            Outcomes.Remove(new OutcomeKey(oldest.PlayerId, oldest.ReqId));
            Count(playerId, -1);
            OutcomesDropped++;
        }
    }
}
