using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// What the server transactions read of the store: the committed model, the batches
    /// still being written, and the id counters (StoreState, StoreCore, WorldStore).
    /// </summary>
    public interface IStoreView
    {
        StoreModel Committed { get; }
        PendingTable Pending { get; }
        ulong AllocateItemId();
        uint AllocateStoreId();
        OutcomeState StateOf(long playerId, ulong reqId);
        int UsedSlots(uint storeId);
    }

    /// <summary>
    /// One world snapshot as StoreFormat writes and reads it; the layout is in the
    /// StoreFormat class comment.
    /// </summary>
    public sealed class SnapshotData
    {
        /// <summary>The schema the file was read in (0 for one about to be written).</summary>
        public ushort Schema;
        public long WorldUid;
        public ulong NextItemId;
        public uint NextStoreId;
        public long Rev;
        public long LastJournalSeq;
        public long WrittenAt;
        public List<StoreInfo> Stores = new List<StoreInfo>();
        public List<StoredItem> Items = new List<StoredItem>();
        public List<Outcome> Outcomes = new List<Outcome>();
    }

    /// <summary>The journal writer's counters, from one moment.</summary>
    public sealed class WriterStats
    {
        public long ActiveBytes;
        public int RotatedSegments;
        public long RotatedBytes;
        public long LastWrittenSeq;
        public long Syncs;
        public long BytesAppended;
        /// <summary>Why the writer went read-only; null while it writes.</summary>
        public string ReadOnly;
    }

    /// <summary>IEEE CRC-32 (reflected; "123456789" gives 0xCBF43926), as every file carries it.</summary>
    public static class Crc32
    {
        public static uint Compute(byte[] data) => ClientJournal.Crc32(data, 0, data.Length);
        public static uint Compute(byte[] data, int offset, int count) => ClientJournal.Crc32(data, offset, count);
    }
}
