/*
 * Drives ClientTxn against an in-memory inventory and a journal IO whose durability callbacks fire
 * only on Drain, so a test can look at state both before and after a write becomes durable.
 * StartWith seeds the save marker and the inventory, starts a transaction with one record for this
 * world and one for world 1, then drains. Later tests feed server answers through OnMessage and
 * drain again. The last group runs ClientJournal's framing, parsing, salvage and folding on three
 * fixed records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>The client's ledger: reconcile at Start after a crash, the deposit order,
    /// another world's settle, and the journal file format.</summary>
    public class ClientTxnTests
    {
        /// <summary>
        /// Every record built by Rec uses Player and World. Key is the custom-data key that holds
        /// this world's save marker. Req is the request id in every Rec record and also the first
        /// id the generator hands out.
        /// </summary>
        const long Player = 5, World = 900;
        const string Key = "helix.hoard.900";
        const ulong Req = 0x10;
        static readonly byte[] Axe = Encoding.UTF8.GetBytes("axe");

        /// <summary>
        /// The constructor clones the blob, so later writes to the caller's array (such as the
        /// shared Axe) never change a stored item.
        /// </summary>
        public sealed class Item { public byte[] Blob; public Item(byte[] b) { Blob = (byte[])b.Clone(); } }

        /// <summary>
        /// A ten-slot inventory that is always alive and present, with nothing equipped and no
        /// successor or reload lookups. Its custom data sits in a dictionary, and setting null
        /// deletes the key.
        /// </summary>
        sealed class Inv : IClientInventory<Item>
        {
            public readonly List<Item> List = new List<Item>();
            public readonly Dictionary<string, string> Custom = new Dictionary<string, string>();
            public bool Alive => true;
            public bool Present => true;
            public int FreeSlots => 10 - List.Count;
            public IEnumerable<Item> Items => List;
            public bool Contains(Item item) => List.Contains(item);
            public bool IsEquipped(Item item) => false;
            public byte[] Blob(Item item) => item.Blob;
            public byte[] HintRow(Item item) => null;
            public bool Remove(Item item) => List.Remove(item);
            public AddOutcome Add(byte[] blob, out Item added) { added = new Item(blob); List.Add(added); return AddOutcome.Added; }
            public void Follow(Item item) { }
            public Item FindSuccessor(Item gone) => null;
            public Item FindReloaded(Item old) => null;
            /// <summary>
            /// Counts items whose blob is byte-equal to the given one, using the same comparer the
            /// transaction is built with.
            /// </summary>
            public int CountLike(byte[] blob) => List.Count(i => ClientTxn<Item>.ByteEqual(i.Blob, blob));
            public string GetCustom(string key) => Custom.TryGetValue(key, out var v) ? v : null;
            public void SetCustom(string key, string value) { if (value == null) Custom.Remove(key); else Custom[key] = value; }
            /// <summary>
            /// Decodes the marker stored under key (this world's by default) and reports whether
            /// Req is listed in it.
            /// </summary>
            public bool Marked(string key = Key) => SaveMarker.Decode(GetCustom(key)).Contains(Req);
        }

        /// <summary>Appends land when Drain runs, as the writer thread's callbacks would.</summary>
        sealed class Io : IClientJournalIO
        {
            public readonly List<JRecord> Written = new List<JRecord>();
            readonly Queue<Action> _done = new Queue<Action>();
            /// <summary>
            /// Records are visible in Written at once, but onDurable is only queued. onFailed is
            /// never called, so every write here eventually succeeds.
            /// </summary>
            public void Append(IReadOnlyList<JRecord> records, Action onDurable, Action<string> onFailed) { Written.AddRange(records); _done.Enqueue(onDurable); }
            public void Compact(IReadOnlyList<JRecord> live) { }
            /// <summary>
            /// Runs queued callbacks in FIFO order. The loop rechecks Count on each pass, so if a
            /// callback appends again, its callback also runs in the same Drain.
            /// </summary>
            public void Drain() { while (_done.Count > 0) _done.Dequeue()(); }
        }

        readonly Inv _inv = new Inv();
        readonly Io _io = new Io();
        readonly List<Msg> _sent = new List<Msg>();
        /// <summary>
        /// Post-incremented by the id source given to NewTxn, so successive new requests get 0x10,
        /// 0x11 and so on.
        /// </summary>
        ulong _nextReq = Req;

        /// <summary>
        /// The clock is fixed at 1000, every sent message is appended to _sent, and ByteEqual
        /// decides item identity.
        /// </summary>
        ClientTxn<Item> NewTxn() => new ClientTxn<Item>(Player, World, Key, _inv, _io, _sent.Add, () => 1000, () => _nextReq++, ClientTxn<Item>.ByteEqual);

        /// <summary>
        /// Builds Req's record with item id 9 and the axe blob. Seq is always 1, and world picks
        /// whose record it is.
        /// </summary>
        static JRecord Rec(OpKind op, ClientState state, long world = World) =>
            new JRecord { Seq = 1, ReqId = Req, PlayerId = Player, WorldUid = world, Op = op, State = state, ItemId = 9, Blob = Axe };

        /// <summary>
        /// Joins message types in send order, for example "Query,Hello", so a theory row can
        /// compare them as one string.
        /// </summary>
        string Sent() => string.Join(",", _sent.Select(m => m.Type.ToString()));

        /// <summary>
        /// marked puts Req into the encoded marker before Start, and held puts one axe in the
        /// inventory. The Drain after Start makes the journal writes from Start durable, so their
        /// follow-up actions (removal, re-add, messages) run before the asserts.
        /// </summary>
        ClientTxn<Item> StartWith(OpKind op, ClientState state, bool marked, bool held)
        {
            if (marked) _inv.Custom[Key] = SaveMarker.Encode(new HashSet<ulong> { Req });
            if (held) _inv.List.Add(new Item(Axe));
            var txn = NewTxn();
            txn.Start(new[] { Rec(op, state), Rec(op, state, world: 1) }); // another world's record is ignored
            _io.Drain();
            return txn;
        }

        // op, state on disk, reqId in the marker, item in the inventory -> items after, in the marker after, messages sent
        [Theory]
        [InlineData(OpKind.Put, ClientState.Accepted, false, true, 0, true, "Query,Hello")]   // the server kept it: the item goes
        [InlineData(OpKind.Put, ClientState.Sending, false, true, 0, true, "Query,Hello")]    // sent, maybe kept: taken back, asked
        [InlineData(OpKind.Put, ClientState.Sending, true, false, 0, true, "Query,Hello")]    // removed and sent: asked
        [InlineData(OpKind.Put, ClientState.Returned, true, false, 1, false, "Hello")]        // refused after removal: re-added
        [InlineData(OpKind.Put, ClientState.Returned, false, true, 1, false, "Forget,Hello")] // refused, never removed
        [InlineData(OpKind.Put, ClientState.Pruning, true, false, 0, false, "Hello")]         // the marker entry is finally dropped
        [InlineData(OpKind.Take, ClientState.Received, false, false, 0, false, "Confirm,Hello")] // not added until confirmed
        [InlineData(OpKind.Take, ClientState.Received, true, true, 1, false, "Ack,Hello")]    // added before the crash: acked, pruned
        public void Start_reconciles_each_record_with_the_marker_and_the_inventory(OpKind op, ClientState state, bool marked, bool held,
            int items, bool markedAfter, string sent)
        {
            // For example, the row Put/Returned/marked/not held ends with the axe back (1 item),
            // the marker cleared and only Hello sent. ForeignRecords is 1 because of the world-1
            // record StartWith always adds.
            var txn = StartWith(op, state, marked, held);
            Assert.Equal(items, _inv.List.Count);
            Assert.Equal(markedAfter, _inv.Marked());
            Assert.Equal(sent, Sent());
            Assert.Equal(1, txn.Stats.ForeignRecords);
        }

        [Theory]
        [InlineData(OutcomeState.Accepted, 0, ClientState.Pruning)]
        [InlineData(OutcomeState.Rejected, 1, ClientState.Returned)]
        public void A_queried_deposit_is_settled_by_the_servers_answer(OutcomeState answer, int items, ClientState after)
        {
            // Start queries a Sending put whose item is gone and whose id is in the marker. On
            // Accepted the item stays gone and the record moves to Pruning. On Rejected the axe is
            // re-added and the record moves to Returned. Either way Req leaves the marker.
            var txn = StartWith(OpKind.Put, ClientState.Sending, marked: true, held: false);
            txn.OnMessage(new QueryRespMsg { Results = new[] { new QueryResult { ReqId = Req, State = answer, ItemId = 9 } } });
            _io.Drain();
            Assert.Equal(items, _inv.List.Count);
            Assert.False(_inv.Marked());
            Assert.Equal(after, txn.Records[Req].State);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_received_grant_is_added_only_once_the_server_confirms_it(bool ok)
        {
            // A Received take is added only on Ok, which also marks Req and sends an Ack. On
            // failure the record disappears from Records.
            var txn = StartWith(OpKind.Take, ClientState.Received, marked: false, held: false);
            txn.OnMessage(new ConfirmRespMsg { Results = new[] { new ConfirmResult { ReqId = Req, Ok = ok } } });
            _io.Drain();
            Assert.Equal(ok ? 1 : 0, _inv.List.Count);
            Assert.Equal(ok, _inv.Marked());
            Assert.Equal(ok, _sent.Last() is AckMsg);
            Assert.Equal(ok, txn.Records.ContainsKey(Req)); // a rolled-back take is tombstoned
        }

        [Fact]
        public void A_deposit_is_journaled_before_the_item_leaves_and_a_refusal_puts_it_back()
        {
            // Starts from a Forgotten record with the axe held. The Clear drops whatever Start
            // sent, so the checks below see only this deposit's messages.
            var txn = StartWith(OpKind.Put, ClientState.Forgotten, marked: false, held: true);
            _sent.Clear();
            // Put returns one request id per item and carries token 77.
            var ids = txn.Put(new[] { _inv.List[0] }, new PieceRef(1, 2), 77);
            Assert.Single(_inv.List); // not yet durable: nothing moved, nothing sent
            Assert.Empty(_sent);

            // Only once the append is durable is the item removed, its id added to the marker, and
            // a PutMsg sent with the request id and token.
            _io.Drain();
            Assert.Empty(_inv.List);
            Assert.Contains(ids[0], SaveMarker.Decode(_inv.GetCustom(Key)));
            var put = Assert.IsType<PutMsg>(Assert.Single(_sent));
            Assert.Equal((ids[0], 77UL), (put.Entries[0].ReqId, put.Token));

            // A result with a reason is a refusal. After the drain the axe is back and the marker
            // no longer lists the request.
            txn.OnMessage(new PutResultMsg { Results = new[] { new PutResult { ReqId = ids[0], Reason = "$hoard_refuse_full" } } });
            _io.Drain();
            Assert.Single(_inv.List);
            Assert.Empty(SaveMarker.Decode(_inv.GetCustom(Key)));
        }

        [Fact]
        public void Another_worlds_accepted_deposits_still_carried_are_removed_once()
        {
            // Marker key for world 1, separate from this world's Key.
            const string other = "helix.hoard.1";
            _inv.List.Add(new Item(Axe));
            var records = new[] { Rec(OpKind.Put, ClientState.Accepted, world: 1) };

            // Returns how many items were removed. The first call finds the accepted deposit's axe
            // and records the request under other. The second call sees it already marked and
            // removes nothing, so the new identical axe stays.
            Assert.Equal(1, ClientTxn<Item>.SettleOtherWorld(records, Player, 1, other, _inv, ClientTxn<Item>.ByteEqual));
            Assert.Empty(_inv.List);
            Assert.True(_inv.Marked(other));
            _inv.List.Add(new Item(Axe)); // an identical item picked up later stays
            Assert.Equal(0, ClientTxn<Item>.SettleOtherWorld(records, Player, 1, other, _inv, ClientTxn<Item>.ByteEqual));
            Assert.Single(_inv.List);
        }

        /// <summary>
        /// Request 1 appears twice (Sending at seq 1, Accepted at seq 3), and request 2 is a take
        /// with an empty blob. This gives Fold a superseded record and the framing a zero-length
        /// blob.
        /// </summary>
        static JRecord[] Three() => new[]
        {
            new JRecord { Seq = 1, ReqId = 1, PlayerId = Player, WorldUid = World, Op = OpKind.Put, State = ClientState.Sending, Time = 11, Blob = Axe },
            new JRecord { Seq = 2, ReqId = 2, PlayerId = Player, WorldUid = World, Op = OpKind.Take, State = ClientState.Received, ItemId = 7, Blob = new byte[0] },
            new JRecord { Seq = 3, ReqId = 1, PlayerId = Player, WorldUid = World, Op = OpKind.Put, State = ClientState.Accepted, ItemId = 8, Blob = Axe },
        };

        /// <summary>
        /// Flattens every field, the blob as base64, so a round trip compares as a single string.
        /// </summary>
        static string Text(IEnumerable<JRecord> rs) => string.Join(" | ", rs.Select(r =>
            $"{r.Seq} {r.ReqId} {r.PlayerId} {r.WorldUid} {r.Op} {r.State} {r.Time} {r.ItemId} {Convert.ToBase64String(r.Blob)}"));

        [Fact]
        public void The_journal_file_reads_back_and_a_torn_tail_ends_it_at_the_last_whole_record()
        {
            // With nothing damaged, Parse returns the same records and valid covers the whole
            // file.
            var file = ClientJournal.Frames(Three());
            Assert.Equal(Text(Three()), Text(ClientJournal.Parse(file, out int valid, out _)));
            Assert.Equal(file.Length, valid);

            // Cutting three bytes damages only the last frame. Parse keeps the first two records,
            // valid ends exactly where framing those two alone would end, and problem is
            // non-empty.
            var torn = file.Take(file.Length - 3).ToArray();
            var read = ClientJournal.Parse(torn, out valid, out string problem);
            Assert.Equal(Text(Three().Take(2)), Text(read));
            Assert.Equal(ClientJournal.Frames(Three().Take(2)).Length, valid);
            Assert.NotEqual("", problem);
        }

        [Fact]
        public void Salvage_steps_over_a_damaged_record_to_the_next_whole_one()
        {
            var file = ClientJournal.Frames(Three());
            // The first frame's length is the offset where the second frame starts, so flipping
            // the byte 12 bytes further corrupts only the second record.
            int second = ClientJournal.Frame(Three()[0]).Length;
            file[second + 12] ^= 0xFF;

            // Salvage skips the damaged middle record, still reads the third, reports the tail at
            // the file end, and counts one bad record.
            var read = ClientJournal.Salvage(file, out int tail, out int bad, out _);
            Assert.Equal(Text(new[] { Three()[0], Three()[2] }), Text(read));
            Assert.Equal((file.Length, 1), (tail, bad));
        }

        [Fact]
        public void Folding_keeps_each_requests_latest_record_and_drops_forgotten_ones()
        {
            var rs = Three().ToList();
            // The Forgotten record at seq 4 supersedes request 2's Received record, and Fold drops
            // it. Request 1 keeps its seq-3 Accepted record, so exactly one live entry remains.
            rs.Add(new JRecord { Seq = 4, ReqId = 2, PlayerId = Player, WorldUid = World, Op = OpKind.Take, State = ClientState.Forgotten });
            var live = ClientJournal.Fold(rs, Player, World, out _);
            Assert.Equal(ClientState.Accepted, Assert.Single(live).Value.State);
        }
    }
}
