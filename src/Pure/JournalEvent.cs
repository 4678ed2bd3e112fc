namespace Hoard.Pure
{
    /// <summary>
    /// One line of the journal. A mutable class on purpose: the authority builds a batch's events field
    /// by field and copies the finished array. The fields ARE the journal line: changing one is a
    /// save-format change.
    /// </summary>
    public sealed class JournalEvent
    {
        /// <summary>The authority's sequence number, gap-free, starting at 1 (0 means not yet flushed).</summary>
        public long Seq;

        /// <summary>
        /// Selects which of the fields below carry meaning; StoreModel.Apply throws on a kind it
        /// does not know.
        /// </summary>
        public EventKind Kind;

        /// <summary>Unix seconds, stamped by the authority.</summary>
        public long Time;

        /// <summary>
        /// Together with ReqId this forms the OutcomeKey that the line's outcome record is stored
        /// under.
        /// </summary>
        public long PlayerId;

        /// <summary>The authority-assigned request ID; unique per player.</summary>
        public ulong ReqId;

        /// <summary>Put, Take, Restore: the item's ID. Tier: unused (0).</summary>
        public ulong ItemId;

        /// <summary>
        /// Only a Reject line's Op is copied into its outcome; the other kinds record a fixed
        /// OpKind.
        /// </summary>
        public OpKind Op;

        /// <summary>Put, Restore: the serialized item bytes. Take: null (the item is already stored at the
        /// authority).</summary>
        public byte[] Blob;

        /// <summary>Put: the packed row the detail panel shows. Other kinds: null.</summary>
        public byte[] HintRow;

        /// <summary>Tier events only: the new absolute tier.</summary>
        public int Tier;

        /// <summary>The store the event concerns: Put, Take, Tier, Restore, Reject. In a BIND line, the
        /// store being bound/rebound. 0 = the shared store.</summary>
        public uint StoreId;

        /// <summary>Bind: how the line binds the store.</summary>
        public BindKind BindKind;

        /// <summary>Bind: the store's new binding.</summary>
        public StoreBinding Binding;

        /// <summary>Bind: the ward piece's position for a ward binding. Unused otherwise.</summary>
        public float WardX, WardY, WardZ;

        /// <summary>Bind: the owner's player ID.</summary>
        public long Owner;

        /// <summary>Bind: the owner's name as seen when bound — DISPLAY-ONLY (never identity).</summary>
        public string OwnerName = "";

        public ulong PrevTag;

        /// <summary>The acting player's name (Put: recorded as the item's AddedByName).</summary>
        public string PlayerName = "";

        /// <summary>Reject: why the attempt was refused.</summary>
        public string Reason = "";

        public override string ToString()
        {
            // The shared store (0) is left out of the text, so only other stores appear.
            string store = StoreId == 0 ? "" : " store " + StoreId;
            string what = Kind == EventKind.Tier ? " tier " + Tier
                : Kind == EventKind.Bind ? string.Format(" {0} {1} owner {2}", BindKind, Binding, Owner) : "";
            // ReqId is printed in hex, the same form OutcomeKey.ToString uses, so the two can be
            // matched in logs.
            return string.Format("#{0} {1} player {2} req {3:x} item {4}{5}{6}", Seq, Kind, PlayerId, ReqId, ItemId, store, what);
        }
    }
}
