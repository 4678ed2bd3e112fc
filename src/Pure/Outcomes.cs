using System;

namespace Hoard.Pure
{
    /// <summary>
    /// What the contest and the per-player throttle key on: the player's stable playerID plus the
    /// authority-assigned request ID.
    /// </summary>
    public readonly struct OutcomeKey : IEquatable<OutcomeKey>
    {
        public readonly long PlayerId;
        public readonly ulong ReqId;
        public OutcomeKey(long playerId, ulong reqId) { PlayerId = playerId; ReqId = reqId; }

        public bool Equals(OutcomeKey other) { return PlayerId == other.PlayerId && ReqId == other.ReqId; }
        /// <summary>
        /// The boxed comparison goes through the typed Equals, so dictionary lookups and object
        /// equality agree.
        /// </summary>
        public override bool Equals(object obj) { return obj is OutcomeKey && Equals((OutcomeKey)obj); }
        /// <summary>
        /// Multiplication binds tighter than XOR, so PlayerId is scaled before mixing and both
        /// fields reach the hash. Equal keys always hash equal.
        /// </summary>
        public override int GetHashCode() { return PlayerId.GetHashCode() * 397 ^ ReqId.GetHashCode(); }
        public override string ToString() { return string.Format("{0}/{1:x}", PlayerId, ReqId); }
    }

    /// <summary>
    /// The per-player contest record, keyed by (playerID, reqID).
    /// </summary>
    public sealed class Outcome
    {
        public long PlayerId;
        public ulong ReqId;
        public OpKind Op;
        public OutcomeState State;

        /// <summary>The item the operation concerned, or 0.</summary>
        public ulong ItemId;

        /// <summary>
        /// A granted TAKE's or RESTORE's bytes, held until the player's ack arrives.
        /// </summary>
        public byte[] Blob;

        /// <summary>
        /// Set when the record is written, and replaced by the ack's time when a Granted record
        /// becomes Delivered.
        /// </summary>
        public long Time;
        /// <summary>
        /// The seq of the line that last wrote this record. StoreModel.DropOldest evicts the lowest
        /// seq first.
        /// </summary>
        public long Seq;
        public string Reason = "";
        /// <summary>The store the operation concerned. 0 where none/shared.</summary>
        public uint StoreId;
    }
}
