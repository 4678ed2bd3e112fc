using System;

namespace Hoard.Pure
{
    /// <summary>One recorded step of a client request: what it was, where it stands and the item bytes it carries.</summary>
    public sealed class JRecord
    {
        public long Seq;
        public ulong ReqId;
        public long PlayerId;
        public long WorldUid;
        public OpKind Op;
        public ClientState State;
        public long Time;
        public ulong ItemId;
        public byte[] Blob = Array.Empty<byte>();

        /// <summary>The same request in a later state; the item ID is kept unless a new one is given.</summary>
        public JRecord Next(ClientState state, long seq, long time, ulong itemId = 0)
        {
            // The new record shares the same Blob array; it is not copied. An itemId of 0 keeps
            // the current item ID.
            return new JRecord { Seq = seq, ReqId = ReqId, PlayerId = PlayerId, WorldUid = WorldUid, Op = Op, State = state, Time = time, ItemId = itemId != 0 ? itemId : ItemId, Blob = Blob };
        }

        public bool IsPut { get { return Op == OpKind.Put; } }
        /// <summary>
        /// A restore hands an item to a player just as a take does, so both count as grants.
        /// </summary>
        public bool IsGrant { get { return Op == OpKind.Take || Op == OpKind.Restore; } }

        public override string ToString()
        {
            // ReqId prints in hex, as the console commands read request IDs.
            return string.Format("{0} {1:x} {2} item {3} (#{4})", Op, ReqId, State, ItemId, Seq);
        }
    }
}
