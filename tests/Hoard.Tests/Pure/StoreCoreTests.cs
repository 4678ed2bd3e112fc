/*
 * Exercises StoreCore end to end on an in-memory file system. Events are submitted in batches,
 * written by StoreWriter in its non-threaded mode, and reopening rebuilds state from the snapshot
 * plus the journal. Nothing is written or answered until Pump runs the writer and then Poll, so
 * every commit and snapshot is followed by a pump. Tests damage files directly through _disk.Files
 * and reopen to check recovery, or use FaultFileSystem to make appends and truncates fail. The
 * fixed Stamp keeps the names of set-aside files predictable.
 */
using System.Collections.Generic;
using System.Text;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>The store opened, written, snapshotted, recovered and listed (StoreCore + Recovery
    /// + StoreWriter in its non-threaded mode, on an in-memory disk).</summary>
    public class StoreCoreTests
    {
        const long World = 4242;
        const string Stamp = "20260101-000000";
        readonly MemFs _disk = new MemFs();
        readonly StorePaths _paths = new StorePaths("/w", "world");
        /// <summary>
        /// Source of ReqId for Put, so each deposit in a test has a distinct request id.
        /// </summary>
        long _req;

        /// <summary>
        /// Opening pumps once because the load repair is queued on the writer and would otherwise
        /// stay unwritten. 16 &lt;&lt; 20 is a 16 MiB journal limit, and a limit of 1 forces
        /// rotation.
        /// </summary>
        StoreCore Open(IFileSystem fs = null, long journalMax = 16 << 20)
        {
            var o = new StoreOptions { Threaded = false, Stamp = () => Stamp, NowMs = () => 1_700_000_000_000, Clock = () => 0, JournalMaxBytes = () => journalMax };
            var core = StoreCore.Open(fs ?? _disk, _paths, World, o);
            Pump(core); // the load repair
            return core;
        }

        /// <summary>
        /// The order matters: PumpAll performs the writes, then Poll runs the callbacks that depend
        /// on them.
        /// </summary>
        static void Pump(StoreCore core) { core.Writer.PumpAll(); core.Poll(); }

        /// <summary>Submits one batch and returns "ok" or the failure reason (null: unanswered).</summary>
        static string Commit(StoreCore core, params JournalEvent[] events)
        {
            // The answer stays null if neither callback has run by the end of the pump.
            string answer = null;
            core.Submit(events, () => answer = "ok", r => answer = r);
            Pump(core);
            return answer;
        }

        /// <summary>
        /// The item id is allocated when the event is built, so an event that is never committed
        /// still uses up an id.
        /// </summary>
        JournalEvent Put(StoreCore core, string blob) => new JournalEvent
        {
            Kind = EventKind.Put, PlayerId = 7, PlayerName = "Ann", ReqId = (ulong)++_req,
            ItemId = core.AllocateItemId(), Blob = Encoding.UTF8.GetBytes(blob),
        };

        static JournalEvent Take(ulong item, ulong req) => new JournalEvent { Kind = EventKind.Take, PlayerId = 7, ReqId = req, ItemId = item };

        /// <summary>
        /// Sorting makes the comparison independent of the order of the item dictionary.
        /// </summary>
        static List<string> Blobs(StoreCore core)
        {
            var l = new List<string>();
            foreach (var it in core.Committed.Items.Values) l.Add(Encoding.UTF8.GetString(it.Blob));
            l.Sort();
            return l;
        }

        [Fact]
        public void Reopen_loads_the_snapshot_then_replays_the_journal_after_it()
        {
            var core = Open();
            var a = Put(core, "axe");
            Assert.Equal("ok", Commit(core, a));
            core.Close(false); // the shutdown snapshot covers the axe

            core = Open();
            Assert.Equal(new[] { "axe" }, Blobs(core));
            // The source shows the state came from the main snapshot and not from a fallback.
            Assert.Equal(".hoard", core.Loaded.Source);
            Assert.Equal("ok", Commit(core, Put(core, "bow")));
            Assert.Equal("ok", Commit(core, Take(a.ItemId, 99)));
            // no Close: a crash; only the journal holds the bow and the take

            core = Open();
            Assert.Equal(new[] { "bow" }, Blobs(core));
            // Two lines are replayed, the bow put and the take, both written after the shutdown
            // snapshot.
            Assert.Equal(2, core.Loaded.Replayed);
            // The take's outcome is kept by player id and request id and still holds the blob of
            // the taken item.
            var grant = core.Committed.GetOutcome(7, 99);
            Assert.Equal(OutcomeState.Granted, grant.State);
            Assert.Equal("axe", Encoding.UTF8.GetString(grant.Blob));
            // ids keep rising past everything seen
            Assert.True(core.AllocateItemId() > a.ItemId + 1);
        }

        [Theory]
        [InlineData(false)] // a line cut off mid-write
        [InlineData(true)]  // the first line of a two-line batch whose second line never landed
        public void A_torn_journal_tail_is_cut_and_the_store_opens_with_the_good_lines(bool cutBatch)
        {
            var core = Open();
            Assert.Equal("ok", Commit(core, Put(core, "axe")));
            var lost = Put(core, "bow");
            // The event is never submitted, so Seq and Time are set by hand, with Seq following
            // the last committed one.
            lost.Seq = core.Committed.LastSeq + 1;
            lost.Time = 1;
            // With cutBatch, the line claims its batch ends one seq later, at a line that never
            // follows. Otherwise only half of the line is written.
            string line = StoreFormat.EncodeLine(lost, cutBatch ? lost.Seq + 1 : lost.Seq);
            var tail = Encoding.UTF8.GetBytes(cutBatch ? line : line.Substring(0, line.Length / 2));
            // This is the journal length before the torn bytes, which the repair must restore.
            long good = _disk.Length(_paths.Journal);
            _disk.OpenAppend(_paths.Journal).Append(tail);

            core = Open();
            Assert.Equal(new[] { "axe" }, Blobs(core));
            Assert.Equal(1, core.Loaded.TornLines);
            Assert.Equal(good, _disk.Length(_paths.Journal)); // the repair cut the tail off
            Assert.Null(core.ReadOnly);
            Assert.Equal("ok", Commit(core, Put(core, "cap"))); // and it still writes
            // A further reopen shows that the cut journal and the new put both persist.
            Assert.Equal(new[] { "axe", "cap" }, Blobs(Open()));
        }

        [Fact]
        public void A_damaged_journal_line_inside_the_log_is_skipped_and_kept_in_a_bad_copy()
        {
            var core = Open();
            Assert.Equal("ok", Commit(core, Put(core, "axe")));
            Assert.Equal("ok", Commit(core, Put(core, "bow")));
            var bytes = _disk.Files[_paths.Journal];
            // The first newline ends the header, so the next byte starts the first event line.
            int secondLine = System.Array.IndexOf(bytes, (byte)'\n') + 1;
            bytes[secondLine] ^= 0x01; // the axe line's seq digit

            core = Open();
            // Only the damaged line is dropped, and the bow line after it still replays.
            Assert.Equal(new[] { "bow" }, Blobs(core));
            Assert.Equal(1, core.Loaded.BadLines);
            Assert.True(_disk.Exists(StorePaths.Aside(_paths.Journal, "bad", Stamp)));
        }

        [Fact]
        public void A_damaged_snapshot_is_set_aside_and_the_old_one_plus_the_journal_is_loaded()
        {
            var core = Open();
            Assert.Equal("ok", Commit(core, Put(core, "axe")));
            // This snapshot covers only the axe. After Close writes another, it is the one the
            // existing comment calls .old.
            core.Snapshot("test", null);
            Pump(core);
            Assert.Equal("ok", Commit(core, Put(core, "bow")));
            core.Close(false); // .hoard covers both, .old only the axe
            // Flipping the byte at offset 20 damages the main snapshot so that it fails to load.
            _disk.Files[_paths.Snapshot][20] ^= 0xFF;

            core = Open();
            Assert.Equal(".old", core.Loaded.Source);
            // The bow is restored by replaying the journal on top of the older snapshot.
            Assert.Equal(new[] { "axe", "bow" }, Blobs(core));
            Assert.True(_disk.Exists(StorePaths.Aside(_paths.Snapshot, "corrupt", Stamp)));
            Assert.False(_disk.Exists(_paths.Snapshot));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_store_written_by_a_newer_version_is_not_opened_and_not_touched(bool snapshot)
        {
            var core = Open();
            Assert.Equal("ok", Commit(core, Put(core, "axe")));
            core.Close(false);
            if (snapshot) _disk.Files[_paths.Snapshot][6] = 3; // schema 3
            else
            {
                // The header's version field 2, written between tabs, is swapped for 3, and the
                // rest of the journal is kept.
                var header = StoreFormat.EncodeHeader(World, 0).Replace("\t2\t", "\t3\t");
                var rest = Encoding.UTF8.GetString(_disk.Files[_paths.Journal]);
                _disk.Files[_paths.Journal] = Encoding.UTF8.GetBytes(header + rest.Substring(rest.IndexOf('\n') + 1));
            }
            // The copy keeps the original array references, so Assert.Same proves no file was
            // rewritten, replaced, created or removed.
            var before = new Dictionary<string, byte[]>(_disk.Files);

            Assert.Throws<StoreTooNewException>(() => Open());
            Assert.Equal(before.Keys, _disk.Files.Keys);
            foreach (var kv in before) Assert.Same(kv.Value, _disk.Files[kv.Key]);
        }

        [Fact]
        public void A_batch_that_does_not_fit_or_fails_to_write_is_answered_with_a_storage_error_and_stores_nothing()
        {
            var fs = new FaultFileSystem(_disk);
            var core = Open(fs);
            Assert.Equal("ok", Commit(core, Put(core, "axe")));
            Assert.Equal(StoreCore.RefuseStorage, Commit(core, Take(12345, 50))); // an item that isn't stored
            long before = _disk.Length(_paths.Journal);

            // The next append fails, and the journal length afterwards shows the partial write was
            // truncated back.
            fs.Arm(FaultOp.Append);
            Assert.Equal(StoreCore.RefuseStorage, Commit(core, Put(core, "bow")));
            Assert.Equal(before, _disk.Length(_paths.Journal)); // the torn half was cut back
            Assert.Null(core.ReadOnly);
            // The failure doesn't last, so the store keeps accepting batches once the armed fault
            // has fired.
            Assert.Equal("ok", Commit(core, Put(core, "cap")));
            Assert.Equal(new[] { "axe", "cap" }, Blobs(Open()));
        }

        [Fact]
        public void A_failed_write_that_cannot_be_cut_back_goes_read_only_and_is_answered_once_a_snapshot_voids_it()
        {
            var fs = new FaultFileSystem(_disk);
            var core = Open(fs);
            fs.Arm(FaultOp.Append);
            // With both the append and the truncate failing, the journal can't be restored, so the
            // batch is held and the store turns read-only.
            fs.Arm(FaultOp.Truncate);
            string answer = null;
            core.Submit(new[] { Put(core, "bow") }, () => answer = "ok", r => answer = r);
            core.Writer.PumpAll();
            core.Poll(); // the write failed and the cut failed: held, unanswered
            Assert.Null(answer);
            Assert.NotNull(core.ReadOnly);
            Assert.Equal(1, core.HeldBatches);

            // The next pump writes the snapshot that voids the held batch, and only then is it
            // answered with the storage error.
            Pump(core); // the voiding snapshot lands
            Assert.Equal(StoreCore.RefuseStorage, answer);
            Assert.Equal(StoreCore.RefuseStorage, Commit(core, Put(core, "cap"))); // read-only refuses
            // Neither put reached disk, so a reopen finds nothing.
            Assert.Empty(Blobs(Open()));
        }

        [Fact]
        public void Index_changes_give_what_a_listing_missed_or_the_whole_store_when_they_cannot_tell()
        {
            var core = Open();
            var a = Put(core, "axe");
            Assert.Equal("ok", Commit(core, a));
            // This revision is taken after the axe only, as a listing would have seen it.
            long seen = core.Committed.Rev;
            var b = Put(core, "bow");
            var c = Put(core, "cap");
            Assert.Equal("ok", Commit(core, b, c));
            Assert.Equal("ok", Commit(core, Take(c.ItemId, 90))); // came and went: never reported
            Assert.Equal("ok", Commit(core, Take(a.ItemId, 91)));
            var added = new List<ulong>();
            var removed = new List<ulong>();

            // False means an incremental answer: the cap was added and taken after seen, so only
            // the bow is added and only the axe removed. Each call refills the two lists rather
            // than appending.
            Assert.False(core.IndexChanges(0, core.RowsEpoch, seen, added, removed));
            Assert.Equal((b.ItemId, a.ItemId), (Assert.Single(added), Assert.Single(removed)));
            // A different epoch can't be compared, so the whole store is returned, with every
            // current item added and nothing removed.
            Assert.True(core.IndexChanges(0, core.RowsEpoch ^ 1, seen, added, removed)); // a listing from another boot
            Assert.Equal(new[] { b.ItemId }, added);
            Assert.Empty(removed);
            // A revision beyond the current one also forces a full answer.
            Assert.True(core.IndexChanges(0, core.RowsEpoch, core.Committed.Rev + 1, added, removed));
        }

        [Fact]
        public void Rotated_journal_segments_replay_in_order_and_are_deleted_once_every_snapshot_covers_them()
        {
            var core = Open(journalMax: 1); // every batch rotates the journal
            Assert.Equal("ok", Commit(core, Put(core, "axe")));
            Assert.Equal("ok", Commit(core, Put(core, "bow")));
            // Segments are numbered from 1, and no live journal remains after the last rotation.
            Assert.True(_disk.Exists(_paths.Segment(1)) && _disk.Exists(_paths.Segment(2)) && !_disk.Exists(_paths.Journal));

            core = Open(journalMax: 1);
            Assert.Equal(new[] { "axe", "bow" }, Blobs(core));
            // Two snapshots are written, each pumped before the next.
            for (int i = 0; i < 2; i++) { core.Snapshot("test", null); Pump(core); }
            Assert.True(_disk.Exists(_paths.Segment(1))); // .old2 doesn't cover it yet
            // After a third snapshot, every kept snapshot covers segment 1, so it is deleted.
            core.Snapshot("test", null);
            Pump(core);
            Assert.False(_disk.Exists(_paths.Segment(1)));
            Assert.True(_disk.Exists(_paths.Segment(2))); // the newest rotated segment stays
            Assert.Equal(new[] { "axe", "bow" }, Blobs(Open()));
        }
    }
}
