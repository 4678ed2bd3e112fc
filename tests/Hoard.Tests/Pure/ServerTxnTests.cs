/*
 * Runs ServerTxn's decisions against a real StoreState, with the live-world checks supplied by a
 * configurable Checks object. A decision carries journal events plus messages to send at once,
 * when the events become durable, or when they fail. Commit validates, stages and commits those
 * events, so later decisions see the committed state. Tests that only Stage leave a batch in
 * flight to reach the pending, held and busy paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>The live-world checks, set per test (the target fixed, or computed per request).</summary>
    sealed class Checks : ITxnChecks
    {
        /// <summary>
        /// Every request resolves to Target_ unless TargetFn is set, in which case the target is
        /// computed on each call.
        /// </summary>
        public StoreTarget Target_ = ServerTxnTests.Shared();
        public Func<StoreTarget> TargetFn;
        /// <summary>
        /// Admits every entry by default. A test swaps in a function to refuse chosen request ids.
        /// </summary>
        public Func<PutEntry, Verdict> AdmitFn = _ => Verdict.Ok;
        /// <summary>
        /// The same slot count is returned for every tier. Max is the entry cap the batch test
        /// lowers to 5.
        /// </summary>
        public int Slots = 40;
        public int Max = 10;
        public HashSet<string> Keys = new HashSet<string>();
        /// <summary>
        /// Reports every ward as Off by default. A throwing function stands for a ward that cannot
        /// be read.
        /// </summary>
        public Func<WardKey, WardState> Ward = _ => WardState.Off;
        public WardSettings Settings { get; set; } = new WardSettings();
        public TierTable Tiers { get; set; } = TierTable.Parse(40, TierTable.Defaults);

        public StoreTarget Target(PieceRef vault) => TargetFn != null ? TargetFn() : Target_;
        public Verdict Admit(PutEntry entry) => AdmitFn(entry);
        /// <summary>
        /// Returns null for every item, and takes against it are granted in these tests.
        /// </summary>
        public string Takeable(StoredItem item) => null;
        public int SlotsFor(int tier) => Slots;
        public int MaxEntries => Max;
        public WardState StateOf(WardKey key) => Ward(key);
        public bool HasGlobalKey(string key) => Keys.Contains(key);
        public string UnknownItem(IReadOnlyList<Cost> costs) => null;
    }

    /// <summary>ServerTxn's decisions against a StoreState,
    /// with the live-world checks faked.</summary>
    public class ServerTxnTests
    {
        const long Ann = 5, Bo = 6;
        /// <summary>
        /// Two of Ann's wards that differ only in the third argument to WardKey.From.
        /// </summary>
        static readonly WardKey WardA = WardKey.From(11, Ann, 0, 0, 0);
        static readonly WardKey WardB = WardKey.From(11, Ann, 100, 0, 0);

        /// <summary>
        /// A shared view with token 1 and store 0. Take's default token of 1 matches it.
        /// </summary>
        internal static StoreTarget Shared() => StoreTarget.For(new StoreChoice.Choice { Kind = ViewKind.Shared, Token = 1, Binding = StoreBinding.Shared, StoreId = 0 });

        /// <summary>
        /// Ward views use token 77. A store of -1 means the ward has no store yet; PendingBatch
        /// then takes the batch of a store already staged for that binding, or 0 when there is
        /// none.
        /// </summary>
        StoreTarget WardTarget(WardKey w, long store = -1, long owner = Ann) => StoreTarget.For(new StoreChoice.Choice
        {
            Kind = ViewKind.Ward, Token = 77, Binding = StoreBinding.ForWard(w), Ward = w, Owner = owner, StoreId = store,
            PendingBatch = store >= 0 ? 0 : (_state.StoreFor(StoreBinding.ForWard(w))?.Batch ?? 0),
        });

        readonly StoreState _state = new StoreState(new StoreModel());
        readonly ServerTxn _txn;
        readonly Checks _checks = new Checks();

        /// <summary>
        /// The clock is fixed at 1000, and the second function always returns 0xABC.
        /// </summary>
        public ServerTxnTests() { _txn = new ServerTxn(_state, () => 1000, () => 0xABC); }

        /// <summary>Journals the decision's events (validated, staged, committed) as the store would.</summary>
        TxnDecision Commit(TxnDecision d)
        {
            // Replays and immediate refusals carry no events, so Commit can wrap any decision and
            // skip journaling for them.
            if (d.Events.Count == 0) return d;
            // Validate returns null when the events are acceptable. Stage returns the batch id
            // that Commit then applies.
            Assert.Null(_state.Validate(d.Events));
            _state.Commit(_state.Stage(d.Events));
            return d;
        }

        /// <summary>
        /// The blob is size zero bytes. Sizes 0 and MaxBlobBytes+1 are both refused as bad in the
        /// batch test.
        /// </summary>
        static PutEntry Entry(ulong req, int size = 3) => new PutEntry { ReqId = req, Blob = new byte[size] };

        TxnDecision Put(ulong token, params PutEntry[] entries) => _txn.Put(Ann, "Ann", new PutMsg { Token = token, Entries = entries }, _checks);
        TxnDecision Take(ulong req, ulong item, ulong token = 1) => _txn.Take(Ann, "Ann", new TakeMsg { ReqId = req, ItemId = item, Token = token }, _checks);
        /// <summary>
        /// Asserts exactly one message, of type T.
        /// </summary>
        static T Only<T>(List<Msg> msgs) => Assert.IsType<T>(Assert.Single(msgs));

        [Fact]
        public void An_accepted_put_then_a_granted_take_and_every_replay_is_answered_from_the_outcome()
        {
            var put = Commit(Put(1, Entry(1), Entry(2)));
            var results = Only<PutResultMsg>(put.OnDurable).Results;
            Assert.All(results, r => Assert.True(r.Accepted));
            Assert.Equal(2, _state.Committed.ItemCount(0));
            ulong item = results[0].ItemId;

            var take = Commit(Take(10, item));
            var granted = Only<GrantedMsg>(take.OnDurable);
            Assert.Equal((10UL, item, 3), (granted.ReqId, granted.ItemId, granted.Blob.Length));
            // OnFailed holds what is sent if the journal write fails: a storage refusal instead of
            // the grant.
            Assert.Equal("$hoard_refuse_storage", Only<RefusedMsg>(take.OnFailed).Reason);
            Assert.False(_state.Committed.Items.ContainsKey(item));

            // replays: no new events, the same answers
            var again = Take(10, item);
            // Replays produce no events and answer from the recorded outcome in Immediate.
            Assert.Empty(again.Events);
            Assert.Equal(item, Only<GrantedMsg>(again.Immediate).ItemId);
            // Token 999 matches no view, yet requests 1 and 2 still get their recorded item ids.
            var putAgain = Put(999, Entry(1), Entry(2)); // even with a stale token
            Assert.Empty(putAgain.Events);
            Assert.Equal(results.Select(r => r.ItemId), Only<PutResultMsg>(putAgain.Immediate).Results.Select(r => r.ItemId));
            // Hello resends a take that was granted but not yet acknowledged.
            Assert.Equal(item, Only<GrantedMsg>(_txn.Hello(Ann).Immediate).ItemId);

            // The Ack moves request 10 to Delivered, after which neither a replay nor Hello
            // resends the grant.
            Commit(_txn.Ack(Ann, "Ann", new[] { 10UL }));
            Assert.Equal(OutcomeState.Delivered, _state.StateOf(Ann, 10));
            Assert.Empty(Take(10, item).Immediate); // delivered: nothing is re-sent
            Assert.Empty(_txn.Hello(Ann).Immediate);
        }

        [Fact]
        public void A_put_batch_refuses_entries_one_by_one_and_journals_each_refusal()
        {
            _checks.Slots = 1;
            _checks.Max = 5;
            _checks.AdmitFn = e => e.ReqId == 3 ? Verdict.No(Admission.RefusePlain) : Verdict.Ok;
            // In order: 1 (empty) and 2 (too large) are bad, 3 is refused by AdmitFn, and 4 is
            // stored in the only slot. The second 4 and id 0 get no result. 5 is refused as full,
            // and 6 as too many with Max at 5.
            var d = Commit(Put(1, Entry(1, 0), Entry(2, ServerTxn.MaxBlobBytes + 1), Entry(3), Entry(4), Entry(4), Entry(0), Entry(5), Entry(6)));

            var results = Only<PutResultMsg>(d.OnDurable).Results;
            Assert.Equal(new ulong[] { 1, 2, 3, 4, 5, 6 }, results.Select(r => r.ReqId)); // the repeat and the zero id are skipped
            Assert.Equal(new[] { "$hoard_refuse_bad", "$hoard_refuse_bad", Admission.RefusePlain, "", "$hoard_refuse_full", "$hoard_refuse_toomany" },
                results.Select(r => r.Reason));
            // Refusals are journaled too: 6 is durably Rejected, and only request 4's item is
            // stored.
            Assert.Equal(OutcomeState.Rejected, _state.StateOf(Ann, 6));
            Assert.Equal(1, _state.Committed.ItemCount(0));
            // If the batch fails to become durable, every entry is answered with the storage
            // refusal instead.
            Assert.All(Only<PutResultMsg>(d.OnFailed).Results, r => Assert.Equal("$hoard_refuse_storage", r.Reason));
        }

        [Fact]
        public void A_take_is_refused_when_the_item_is_gone_reserved_elsewhere_or_the_view_is_stale()
        {
            var item = Only<PutResultMsg>(Commit(Put(1, Entry(1), Entry(2))).OnDurable).Results[0].ItemId;
            // A refusal adds no events and is answered immediately.
            string Refusal(TxnDecision d) { Assert.Empty(d.Events); return Only<RefusedMsg>(d.Immediate).Reason; }

            // Request id 0 is bad, item 12345 does not exist, and token 2 does not match the
            // shared view's token 1.
            Assert.Equal("$hoard_refuse_bad", Refusal(Take(0, item)));
            Assert.Equal("$hoard_refuse_taken", Refusal(Take(11, 12345)));
            Assert.Equal("$hoard_refuse_storechanged", Refusal(Take(12, item, token: 2)));
            _checks.Target_ = WardTarget(WardA, store: 4);
            // The view is now ward store 4 with a matching token, but the item lives in store 0,
            // so it counts as taken.
            Assert.Equal("$hoard_refuse_taken", Refusal(Take(13, item, token: 77))); // another store's item
            _checks.Target_ = StoreTarget.Refuse("$hoard_refuse_range");
            Assert.Equal("$hoard_refuse_range", Refusal(Take(14, item)));
            _checks.Target_ = Shared();
            // Staging without committing reserves the item. Another request sees it as taken,
            // while a replay of 15 waits for the batch to land.
            _state.Stage(Take(15, item).Events); // in flight, not yet durable
            Assert.Equal("$hoard_refuse_taken", Refusal(Take(16, item)));
            Assert.Empty(Take(15, item).Immediate); // pending: answered when it lands
        }

        [Fact]
        public void The_first_deposit_at_a_storeless_ward_creates_its_store_and_a_second_request_waits_behind_it()
        {
            _checks.Target_ = WardTarget(WardA);
            var first = _txn.Put(Bo, "Bo", new PutMsg { Token = 77, Entries = new[] { Entry(1) } }, _checks);
            Assert.Equal(new[] { EventKind.Bind, EventKind.Put }, first.Events.Select(e => e.Kind));
            // Bo deposits at Ann's storeless ward. The decision binds a new store before the put,
            // and the store's owner is Ann, not the depositor.
            Assert.Equal((BindKind.New, Ann), (first.Events[0].BindKind, first.Events[0].Owner)); // the ward's creator owns it
            Assert.Null(_state.Validate(first.Events));
            long batch = _state.Stage(first.Events);

            _checks.Target_ = WardTarget(WardA);
            // The target is rebuilt after staging, so PendingBatch picks up the staged store. The
            // second deposit is then held on that batch instead of creating a second store.
            Assert.Equal(batch, Put(77, Entry(2)).HoldBatch);

            _state.Commit(batch);
            var store = _state.Committed.StoreFor(StoreBinding.ForWard(WardA));
            // The committed store has the bind's id and holds only the first deposit, because the
            // held put was never committed.
            Assert.Equal((first.Events[0].StoreId, 1), (store.Id, store.ItemCount));
        }

        [Fact]
        public void The_query_of_a_request_never_received_rejects_it_durably_so_a_late_copy_is_refused()
        {
            // Request 40 was never received, so the query durably rejects it. If that write fails,
            // the answer stays Pending.
            var d = Commit(_txn.Query(Ann, "Ann", new ulong[] { 40 }));
            var r = Only<QueryRespMsg>(d.OnDurable).Results[0];
            Assert.Equal((OutcomeState.Rejected, "$hoard_refuse_notreceived"), (r.State, r.Reason));
            Assert.Equal(OutcomeState.Pending, Only<QueryRespMsg>(d.OnFailed).Results[0].State);

            // A late copy of 40 meets the journaled rejection and is refused immediately without
            // events.
            var late = Put(1, Entry(40));
            Assert.Empty(late.Events);
            Assert.Equal("$hoard_refuse_notreceived", Only<PutResultMsg>(late.Immediate).Results[0].Reason);
        }

        /// <summary>
        /// Commits a bare Tier event to set a store's tier directly.
        /// </summary>
        void SetTier(uint store, int tier) => Commit(new TxnDecision { Events = { new JournalEvent { Kind = EventKind.Tier, Tier = tier, StoreId = store } } });

        /// <summary>
        /// Rows: 0 to 1 succeeds. A FromTier of 1 at tier 0 is stale. Tier 7 is already the top.
        /// From tier 1 the gate fails with only defeated_eikthyr held. From tier 3 the table's
        /// fourth line "broken" is invalid. A staged, uncommitted Tier event makes the store busy.
        /// </summary>
        [Theory]
        [InlineData(0, 0, null)]
        [InlineData(0, 1, "$hoard_upgrade_stale")]
        [InlineData(7, 7, "$hoard_upgrade_max")]
        [InlineData(1, 1, "$hoard_upgrade_gate")]
        [InlineData(3, 3, "$hoard_upgrade_invalid")] // tier 4 is broken
        [InlineData(0, 0, "$hoard_upgrade_busy")]
        public void An_upgrade_moves_one_tier_up_unless_the_server_refuses_it(int tier, int fromTier, string refusal)
        {
            SetTier(0, tier);
            _checks.Keys.Add("defeated_eikthyr");
            // The table keeps the first three default lines and replaces the fourth with one that
            // cannot be used.
            _checks.Tiers = TierTable.Parse(40, new[] { TierTable.Defaults[0], TierTable.Defaults[1], TierTable.Defaults[2], "broken" });
            if (refusal == "$hoard_upgrade_busy") _state.Stage(new[] { new JournalEvent { Kind = EventKind.Tier, Tier = 1 } });

            var d = Commit(_txn.Upgrade(Ann, "Ann", new UpgradeMsg { ReqId = 20, FromTier = fromTier, Token = 1 }, _checks, _checks));
            // A granted upgrade is answered once durable; refusals are answered immediately.
            var resp = Assert.IsType<UpgradeRespMsg>(Assert.Single(refusal == null ? d.OnDurable : d.Immediate));
            Assert.Equal((refusal == null, refusal ?? "", refusal == null ? tier + 1 : tier), (resp.Ok, resp.Reason ?? "", resp.NewTier));
            Assert.Equal(refusal == null ? tier + 1 : tier, _state.Committed.TierOf(0));
            if (refusal == null) // a replay is answered from the outcome
                Assert.True(Assert.IsType<UpgradeRespMsg>(Assert.Single(_txn.Upgrade(Ann, "Ann", new UpgradeMsg { ReqId = 20, Token = 1 }, _checks, _checks).Immediate)).Ok);
        }

        /// <summary>Ann's store 1, bound to ward A; the claim comes from her storeless ward B.</summary>
        uint KeptStore()
        {
            // Binds a new store to WardA through a committed Bind event, then points the target at
            // WardB, which has no store (-1).
            var bind = new JournalEvent { Kind = EventKind.Bind, BindKind = BindKind.New, StoreId = _state.AllocateStoreId(),
                Binding = StoreBinding.ForWard(WardA), Owner = Ann, PlayerId = Ann };
            Commit(new TxnDecision { Events = { bind } });
            _checks.Target_ = WardTarget(WardB);
            return bind.StoreId;
        }

        /// <summary>
        /// Request 30 uses token 77, which matches WardTarget's view.
        /// </summary>
        TxnDecision Claim(uint store) => _txn.Claim(Ann, "Ann", new ClaimMsg { ReqId = 30, StoreId = store, Token = 77 }, _checks);

        [Fact]
        public void A_kept_store_is_claimed_to_the_owners_storeless_ward()
        {
            uint store = KeptStore();
            // Once committed, the store is bound to WardB and WardA has none. The event records
            // WardA's tag as the previous binding.
            var d = Commit(Claim(store));
            Assert.True(Only<ClaimRespMsg>(d.OnDurable).Ok);
            Assert.Equal(store, _state.Committed.StoreFor(StoreBinding.ForWard(WardB)).Id);
            Assert.Null(_state.Committed.StoreFor(StoreBinding.ForWard(WardA)));
            Assert.Equal(StoreBinding.ForWard(WardA).Tag, d.Events[0].PrevTag);
        }

        [Theory]
        [InlineData("off", "$hoard_refuse_claim_off")]
        [InlineData("bo's ward", "$hoard_refuse_claim_notyours")]
        [InlineData("ward has a store", "$hoard_refuse_claim_hasstore")]
        [InlineData("old ward is on", "$hoard_refuse_claim_notkept")]
        [InlineData("store 0", "$hoard_refuse_claim_notkept")]
        [InlineData("ward unreadable", "$hoard_refuse_unavailable")]
        public void A_claim_is_refused_when_a_gate_fails(string setup, string reason)
        {
            // Each case breaks exactly one gate: ward stores switched off, a target ward owned by
            // Bo, a target that already has store 0, the old ward still live, a store id of 0, or
            // a ward lookup that throws. The last case comes back as unavailable instead of an
            // exception.
            uint store = KeptStore();
            switch (setup)
            {
                case "off": _checks.Settings = new WardSettings { WardStores = false }; break;
                case "bo's ward": _checks.Target_ = WardTarget(WardKey.From(11, Bo, 5, 0, 5), owner: Bo); break;
                case "ward has a store": _checks.Target_ = WardTarget(WardB, store: 0); break;
                case "old ward is on": _checks.Ward = _ => WardState.Live; break;
                case "store 0": store = 0; break;
                case "ward unreadable": _checks.Ward = _ => throw new InvalidOperationException("zdo gone"); break;
            }
            var d = Claim(store);
            // Every failed gate is answered immediately and journals nothing.
            Assert.Empty(d.Events);
            Assert.Equal(reason, Only<ClaimRespMsg>(d.Immediate).Reason);
        }
    }
}
