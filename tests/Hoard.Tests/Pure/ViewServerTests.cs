/*
 * Drives ViewServer against a real StoreCore on an in-memory disk, with the test class itself
 * acting as the IViewHost. Messages sent to a connection are collected in _sent by uid,
 * submissions go straight to the core, and Slice builds index slices from IndexChanges. Writes,
 * answers and deltas appear only after Pump. HoldGateTests covers the gate alone, driven by a fake
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>Requests through ViewServer (HoldGate, ServerTxn) into a real StoreCore, and the
    /// windows it keeps up to date. The host fake stands in for ServerHandler/WorldStore.</summary>
    public class ViewServerTests : IViewHost
    {
        const long Ann = 5, Bo = 6;
        static readonly PieceRef Vault = new PieceRef(1, 2);
        static readonly WardKey Ward = WardKey.From(11, Ann, 0, 0, 0);
        readonly Requester _ann = new Requester(101, Ann, "Ann"), _bo = new Requester(102, Bo, "Bo");
        /// <summary>
        /// Only uids 101 and 102 exist, so a send to any other uid throws from the dictionary.
        /// ReadyPeers returns both.
        /// </summary>
        readonly Dictionary<long, List<Msg>> _sent = new Dictionary<long, List<Msg>> { [101] = new List<Msg>(), [102] = new List<Msg>() };
        readonly Checks _checks = new Checks();
        readonly StoreCore _core;
        readonly ViewServer _view;

        public ViewServerTests()
        {
            var o = new StoreOptions { Threaded = false, Stamp = () => "20260101-000000", Clock = () => 0 };
            _core = StoreCore.Open(new MemFs(), new StorePaths("/w", "world"), 1, o);
            _view = new ViewServer(_core, this, () => 1000, () => 0, () => 0xABC);
        }

        // ---- IViewHost, as ServerHandler and WorldStore.Index answer it
        public ITxnChecks ChecksFor(Requester who) => _checks;
        public int SlotsFor(int tier) => _checks.SlotsFor(tier);
        public void Submit(IReadOnlyList<JournalEvent> events, Action onDurable, Action<string> onFailed) => _core.Submit(events, onDurable, onFailed);
        public void Send(long uid, Msg msg) => _sent[uid].Add(msg);
        public void SendStores(long uid, StoresTable table) { }
        public bool IsConnected(long uid) => true;
        public IEnumerable<long> ReadyPeers() => _sent.Keys;
        public void Decided(Requester who, Msg msg, TxnDecision d) { }
        public void Durable(Requester who, TxnDecision d) { }
        public void Failed(Requester who, Msg msg, TxnDecision d, string reason) { }
        public void Log(StoreLog level, string text) { }
        /// <summary>
        /// A full slice starts at revision 0 and lists no removals. Otherwise it runs from fromRev
        /// to the current revision. Added items are encoded as rows through RowOf.
        /// </summary>
        public StoreSlice Slice(uint store, int epoch, long fromRev)
        {
            var added = new List<ulong>();
            var removed = new List<ulong>();
            bool full = _core.IndexChanges(store, epoch, fromRev, added, removed);
            return new StoreSlice { Full = full, Epoch = _core.RowsEpoch, FromRev = full ? 0 : fromRev, ToRev = _core.Committed.Rev,
                Tier = _core.Committed.TierOf(store), StoreId = store, Rows = RowCodec.Encode(added.Select(_core.RowOf).ToList()),
                Removed = full ? Array.Empty<ulong>() : removed.ToArray() };
        }

        void Pump() { _core.Writer.PumpAll(); _core.Poll(); }
        /// <summary>
        /// Asserts that the most recent message sent to that player has type T and returns it.
        /// </summary>
        T Last<T>(Requester who) where T : Msg => Assert.IsType<T>(_sent[who.Uid].Last());
        /// <summary>
        /// A deposit of one entry with a fixed two-byte blob, sent with the given request id and
        /// the token from an earlier index.
        /// </summary>
        static PutMsg Put(ulong req, ulong token) => new PutMsg { Vault = Vault, Token = token, Entries = new[] { new PutEntry { ReqId = req, Blob = new byte[] { 1, 2 } } } };

        [Fact]
        public void A_deposit_and_a_take_are_pushed_to_every_window_on_the_store()
        {
            _view.Receive(_ann, new OpenMsg { Vault = Vault });
            _view.Receive(_bo, new OpenMsg { Vault = Vault });
            var index = Last<IndexMsg>(_bo);
            // The first index on this store has id 0, capacity 40 and no rows.
            Assert.Equal((0L, 40, 0), (index.StoreId, index.Capacity, RowCodec.Decode(index.Rows).Count));

            _view.Receive(_ann, Put(1, index.Token));
            Pump();
            // The put result is second to last because another message follows it to the
            // depositor.
            ulong item = Assert.IsType<PutResultMsg>(_sent[101][^2]).Results[0].ItemId;
            var delta = Last<IndexDeltaMsg>(_bo);
            Assert.Equal(item, Assert.Single(RowCodec.Decode(delta.Added)).ItemId);

            _view.Receive(_bo, new TakeMsg { ReqId = 2, ItemId = item, Vault = Vault, Token = index.Token });
            Pump();
            Assert.Contains(_sent[102], m => m is GrantedMsg g && g.ItemId == item);
            // The removal is pushed to the depositor's window as well as the taker's.
            Assert.Equal(new[] { item }, Last<IndexDeltaMsg>(_ann).Removed);
        }

        [Fact]
        public void An_open_behind_the_deposit_that_creates_the_store_waits_for_it_and_then_sees_the_new_store()
        {
            // The target is resolved again on each call, so before the commit it reports the
            // pending batch, and afterwards the committed store.
            _checks.TargetFn = () =>
            {
                var look = _core.StoreFor(StoreBinding.ForWard(Ward));
                return StoreTarget.For(new StoreChoice.Choice { Kind = ViewKind.Ward, Token = 77, Binding = StoreBinding.ForWard(Ward), Ward = Ward,
                    Owner = Ann, StoreId = look.HasValue ? look.Value.StoreId : -1, PendingBatch = look?.Batch ?? 0 });
            };
            _view.Receive(_ann, Put(1, 77));
            _view.Receive(_bo, new OpenMsg { Vault = Vault });
            // The second player's open waits behind the first player's batch and nothing is sent
            // yet.
            Assert.Empty(_sent[102]); // held behind Ann's batch
            Assert.Equal(1, _view.Gate.QueuedFor(Bo));

            Pump();
            var index = Last<IndexMsg>(_bo);
            // Once the batch lands, the held open is answered with the newly created store and the
            // one item deposited.
            Assert.Equal(_core.Committed.StoreFor(StoreBinding.ForWard(Ward)).Id, index.StoreId);
            Assert.Single(RowCodec.Decode(index.Rows));
        }
    }

    /// <summary>A player's requests held behind a pending store change.</summary>
    public class HoldGateTests
    {
        [Fact]
        public void Held_requests_wait_in_order_for_the_batch_with_repeats_and_overflow_dropped_and_a_stuck_batch_given_up()
        {
            double now = 0;
            // The gate reads time from the local now, so the test can move it forward.
            var gate = new HoldGate(() => now);
            var pending = new HashSet<long> { 7 };
            var decided = new List<ulong>();
            // While 7 is pending, Decide returns it, and a request returned like that is held.
            // Otherwise it records the request and returns 0 to mark it decided.
            long Decide(long player, Msg m) { if (pending.Contains(7)) return 7; decided.Add(((TakeMsg)m).ReqId); return 0; }
            TakeMsg Take(ulong req) => new TakeMsg { ReqId = req };

            // The first request is held, and a repeat of the same ReqId is a duplicate. Requests
            // are queued up to MaxHeldPerPlayer, and one more overflows.
            Assert.Equal(HoldResult.Held, gate.Offer(1, Take(1), Decide));
            Assert.Equal(HoldResult.Duplicate, gate.Offer(1, Take(1), Decide));
            for (ulong r = 2; r <= HoldGate.MaxHeldPerPlayer; r++) Assert.Equal(HoldResult.Queued, gate.Offer(1, Take(r), Decide));
            Assert.Equal(HoldResult.Overflow, gate.Offer(1, Take(99), Decide));
            Assert.Equal(HoldResult.Decided, gate.Offer(2, Take(1), (p, m) => 0)); // another player doesn't wait

            // Polling while the batch is still pending leaves every held request in place.
            gate.Poll(pending.Contains, Decide);
            Assert.Equal(HoldGate.MaxHeldPerPlayer, gate.QueuedFor(1)); // still pending
            pending.Clear();
            gate.Poll(pending.Contains, Decide);
            // Once the batch clears, the held requests are decided in arrival order, and the
            // overflowed 99 is not among them.
            Assert.Equal(Enumerable.Range(1, HoldGate.MaxHeldPerPlayer).Select(i => (ulong)i), decided);

            pending.Add(7);
            Assert.Equal(HoldResult.Held, gate.Offer(1, Take(40), Decide));
            // After MaxHoldSeconds the stuck batch is given up: the queue empties and its request
            // is dropped without being decided.
            now = HoldGate.MaxHoldSeconds;
            gate.Poll(pending.Contains, Decide);
            Assert.Equal(0, gate.QueuedFor(1));
            Assert.DoesNotContain(40UL, decided);
        }
    }
}
