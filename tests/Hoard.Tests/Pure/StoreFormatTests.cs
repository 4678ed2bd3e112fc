/*
 * Round-trips StoreFormat. A model built by applying journal events is captured, encoded as a
 * snapshot, decoded and turned back into a model. Single events are encoded as one journal line
 * carrying their batch end and decoded field by field. The journal header reads back its world id
 * and previous value, and any edit to it is refused.
 */
using System.Text;
using Hoard.Pure;
using Xunit;

namespace Hoard.Tests.Pure
{
    /// <summary>The snapshot and journal formats read back what was written.</summary>
    public class StoreFormatTests
    {
        /// <summary>
        /// The position matches WardX, WardY and WardZ in the bind events, and 5 matches their
        /// owner, so decoded bindings compare equal.
        /// </summary>
        static readonly WardKey Ward = WardKey.From(11, 5, 10.25f, 2f, -3.5f);

        static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

        /// <summary>A model with a ward store, items with and without a hint row, a granted take
        /// (blob held), a rejection, and a tier.</summary>
        static StoreModel Model()
        {
            var m = new StoreModel();
            long seq = 0;
            // Events get a Seq counting up from 1 and a Time derived from it before the model
            // applies them.
            void Apply(JournalEvent e) { e.Seq = ++seq; e.Time = 1_700_000_000_000 + seq; m.Apply(e); }
            Apply(new JournalEvent { Kind = EventKind.Bind, BindKind = BindKind.New, StoreId = 3, Binding = StoreBinding.ForWard(Ward),
                WardX = 10.25f, WardY = 2f, WardZ = -3.5f, Owner = 5, OwnerName = "Bo", PlayerId = 5 });
            // Only item 1 has a hint row and a StoreId of 3. The other puts leave both unset.
            Apply(new JournalEvent { Kind = EventKind.Put, PlayerId = 5, PlayerName = "Bo", ReqId = 1, ItemId = 1, Blob = B("axe"), HintRow = B("hint"), StoreId = 3 });
            Apply(new JournalEvent { Kind = EventKind.Put, PlayerId = 6, ReqId = 2, ItemId = 2, Blob = B("bow") });
            Apply(new JournalEvent { Kind = EventKind.Put, PlayerId = 6, ReqId = 3, ItemId = 3, Blob = B("cap") });
            // Taking item 3 removes it but records a granted outcome that holds its blob.
            Apply(new JournalEvent { Kind = EventKind.Take, PlayerId = 6, ReqId = 4, ItemId = 3 });
            Apply(new JournalEvent { Kind = EventKind.Reject, Op = OpKind.Put, PlayerId = 6, ReqId = 5, Reason = "$hoard_refuse_full", StoreId = 3 });
            Apply(new JournalEvent { Kind = EventKind.Tier, PlayerId = 5, ReqId = 6, Tier = 2, StoreId = 3 });
            return m;
        }

        [Fact]
        public void A_snapshot_decodes_to_the_model_it_was_captured_from()
        {
            // Capture is given 77 and 7, which the decode checks as WorldUid and LastJournalSeq.
            // The 123 is not checked back.
            var bytes = StoreFormat.EncodeSnapshot(StoreFormat.Capture(Model(), 77, 7, 123));

            Assert.True(StoreFormat.TryDecodeSnapshot(bytes, out var data, out var error), error);
            Assert.Equal(77, data.WorldUid);
            Assert.Equal(7, data.LastJournalSeq);
            var m = StoreFormat.ToModel(data);
            var s = m.Store(3);
            Assert.Equal(StoreBinding.ForWard(Ward), s.Binding);
            Assert.Same(s, m.StoreFor(StoreBinding.ForWard(Ward)));
            // Tier 2 comes from the Tier event, and ItemCount is 1 because only item 1 was put
            // into store 3.
            Assert.Equal((5L, "Bo", 2, 1, -3.5f), (s.Owner, s.OwnerName, s.Tier, s.ItemCount, s.WardZ));
            Assert.Equal(s.HistoryTotal, s.History.Count);
            Assert.Equal("hint", Encoding.UTF8.GetString(m.Items[1].HintRow));
            Assert.Null(m.Items[2].HintRow);
            Assert.Equal((3u, 5L, "Bo"), (m.Items[1].StoreId, m.Items[1].AddedBy, m.Items[1].AddedByName));
            Assert.False(m.Items.ContainsKey(3));
            var grant = m.GetOutcome(6, 4);
            Assert.Equal((OpKind.Take, OutcomeState.Granted, "cap"), (grant.Op, grant.State, Encoding.UTF8.GetString(grant.Blob)));
            Assert.Equal("$hoard_refuse_full", m.GetOutcome(6, 5).Reason);
            // NextItemId stays past the highest id ever used even though item 3 is gone.
            Assert.Equal(4UL, m.NextItemId);
            // and every byte survives a second pass
            Assert.Equal(bytes, StoreFormat.EncodeSnapshot(StoreFormat.Capture(m, 77, 7, 123)));
        }

        /// <summary>
        /// The values include tabs, newlines, semicolons, equals signs, backslashes, non-ASCII text
        /// and the bytes 0 and 255, so the encoder's escaping is tested. The first row's batch end
        /// is greater than its Seq.
        /// </summary>
        public static TheoryData<JournalEvent, long> Lines => new TheoryData<JournalEvent, long>
        {
            { new JournalEvent { Seq = 4, Time = 1_700_000_000_123, Kind = EventKind.Put, PlayerId = -9, PlayerName = "A\tB\nC;d=e",
                ReqId = 0xDEADBEEF, ItemId = 12, Blob = new byte[] { 0, 1, 255 }, HintRow = new byte[] { 7 }, StoreId = 3 }, 6 },
            { new JournalEvent { Seq = 5, Time = 1, Kind = EventKind.Reject, Op = OpKind.Put, PlayerId = 9, ReqId = 2,
                Reason = "$hoard_refuse_bad; x=y\\z" }, 5 },
            { new JournalEvent { Seq = 6, Time = 2, Kind = EventKind.Tier, PlayerId = 9, ReqId = 3, Tier = 4, StoreId = 2 }, 6 },
            { new JournalEvent { Seq = 7, Time = 3, Kind = EventKind.Bind, BindKind = BindKind.Claim, StoreId = 8, Binding = StoreBinding.ForWard(Ward),
                WardX = 10.25f, WardY = 2f, WardZ = -3.5f, Owner = 5, OwnerName = "Bø", PrevTag = 0xABCDEF, PlayerId = 5, ReqId = 4 }, 7 },
            { new JournalEvent { Seq = 8, Time = 4, Kind = EventKind.Bind, BindKind = BindKind.New, StoreId = 9, Binding = StoreBinding.ForPlayer(5), Owner = 5 }, 8 },
        };

        [Theory]
        [MemberData(nameof(Lines))]
        public void A_journal_line_decodes_to_the_event_it_was_encoded_from(JournalEvent e, long batchEnd)
        {
            string line = StoreFormat.EncodeLine(e, batchEnd);
            Assert.EndsWith("\n", line);
            // There is exactly one newline, at the end, so a line never spans two journal lines.
            Assert.Equal(1, line.Split('\n').Length - 1);

            // The decoder takes the line without its newline and returns the batch end separately.
            Assert.True(StoreFormat.TryDecodeLine(line.TrimEnd('\n'), out var d, out long end, out var error), error);
            Assert.Equal(batchEnd, end);
            Assert.Equal((e.Seq, e.Time, e.Kind, e.PlayerId, e.PlayerName, e.ReqId, e.ItemId), (d.Seq, d.Time, d.Kind, d.PlayerId, d.PlayerName, d.ReqId, d.ItemId));
            Assert.Equal(e.Blob, d.Blob);
            Assert.Equal(e.HintRow, d.HintRow);
            Assert.Equal((e.Op, e.Reason, e.Tier, e.StoreId), (d.Op, d.Reason, d.Tier, d.StoreId));
            Assert.Equal((e.BindKind, e.Binding, e.WardX, e.WardY, e.WardZ, e.Owner, e.OwnerName, e.PrevTag),
                         (d.BindKind, d.Binding, d.WardX, d.WardY, d.WardZ, d.Owner, d.OwnerName, d.PrevTag));
        }

        [Fact]
        public void A_journal_header_reads_back_and_a_damaged_one_is_refused()
        {
            string h = StoreFormat.EncodeHeader(-77, 123).TrimEnd('\n');
            // A header written now reads back as version 2 and not newer.
            Assert.True(StoreFormat.TryDecodeHeader(h, out long world, out long prev, out _, out bool newer, out int version));
            Assert.Equal((-77L, 123L, false, 2), (world, prev, newer, version));

            // Editing the previous-value field fails the check, and newer stays false, so the
            // header counts as damaged and not as written by a newer version.
            Assert.False(StoreFormat.TryDecodeHeader(h.Replace("\t123\t", "\t124\t"), out _, out _, out _, out newer));
            Assert.False(newer);
        }
    }
}
