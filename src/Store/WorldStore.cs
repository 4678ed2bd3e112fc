/*
 * Wraps a StoreCore for one loaded world. Open stacks a FaultFileSystem over a DiskFileSystem,
 * builds the options and paths, and opens the core. The resulting instance forwards nearly every
 * query and command to the core. Index turns the core's change lists into a wire-ready slice, and
 * VerifyWithGame checks a stored blob against the game's item database. StoreFeature sets and
 * clears Instance around world load and shutdown.
 */
using System;
using System.Collections.Generic;
using Hoard.EpicLoot;
using Hoard.Items;
using Hoard.Pure;

namespace Hoard.Store
{
    /// <summary>
    /// The game-side store instance: one per loaded world. The rules live in
    /// <see cref="StoreCore"/>; this adapter supplies the real disk, the real item sink and the
    /// config, and is the only store code that knows a world exists.
    /// </summary>
    internal sealed class WorldStore : IStoreView
    {
        public static WorldStore Instance { get; internal set; }

        internal readonly StoreCore Core;
        internal readonly FaultFileSystem Faults;
        internal readonly string Root;
        internal readonly string WorldName;
        internal readonly long WorldUid;

        private WorldStore(StoreCore core, FaultFileSystem faults, string root, string name, long uid)
        { Core = core; Faults = faults; Root = root; WorldName = name; WorldUid = uid; }

        internal static WorldStore Open(string root, string worldName, long worldUid)
        {
            FaultFileSystem faults = new FaultFileSystem(new DiskFileSystem());
            // The config values are wrapped in delegates, so the core reads the current value each
            // time, falling back to the defaults when a config entry is null.
            StoreOptions opt = new StoreOptions
            {
                DebounceSeconds = () => Cfg.SnapshotDebounceSeconds != null ? Cfg.SnapshotDebounceSeconds.Value : 2.0,
                SnapshotCopies = () => Cfg.SnapshotCopies != null ? Cfg.SnapshotCopies.Value : 10,
                JournalMaxBytes = () => (long)(Cfg.JournalMaxMB != null ? Cfg.JournalMaxMB.Value : 16) << 20,
                BuildRow = RowBuilder.Build,
                VerifyItem = VerifyWithGame,
                Log = (level, msg) =>
                {
                    // Any level other than Debug, Info or Warn is logged as an error.
                    switch (level) { case StoreLog.Debug: Log.Debug("store", msg); break; case StoreLog.Info: Log.Info("store", msg); break; case StoreLog.Warn: Log.Warn("store", msg); break; default: Log.Error("store", msg); break; }
                },
                Threaded = true,
            };
            StorePaths paths = new StorePaths(root, worldName, ".hoard", ".hoard.journal", ".hoardx");
            StoreCore core = StoreCore.Open(faults, paths, worldUid, opt);
            return new WorldStore(core, faults, root, worldName, worldUid);
        }

        // ── IStoreView: every method delegates, so the adapter holds no rule ─────────────
        public StoreModel Committed { get { return Core.Committed; } }
        public PendingTable Pending { get { return Core.Pending; } }
        public ulong AllocateItemId() { return Core.AllocateItemId(); }
        public uint AllocateStoreId() { return Core.AllocateStoreId(); }
        public OutcomeState StateOf(long playerId, ulong reqId) { return Core.StateOf(playerId, reqId); }
        public int UsedSlots(uint storeId) { return Core.UsedSlots(storeId); }
        /// <summary>
        /// Read from the committed model rather than the core.
        /// </summary>
        public int TierOf(uint storeId) { return Committed.TierOf(storeId); }
        public StoreLookup? StoreFor(StoreBinding b) { return Core.StoreFor(b); }
        public long Rev { get { return Committed.Rev; } }
        public int RowsEpoch { get { return Core.RowsEpoch; } }
        public string ReadOnly { get { return Core.ReadOnly; } }
        public void Submit(IReadOnlyList<JournalEvent> events, Action onDurable, Action<string> onFailed)
        { Core.Submit(events, onDurable, onFailed); }

        /// <summary>
        /// Rows changed since the client's cached state: additions carry whole Rows, removals are ids,
        /// an epoch mismatch or unknown store is a full replacement.
        /// </summary>
        public IndexSlice Index(uint storeId, int epoch, long fromRev)
        {
            List<ulong> added = new List<ulong>(), removed = new List<ulong>();
            // The core fills both lists and reports whether the client must replace its whole
            // cached state.
            bool full = Core.IndexChanges(storeId, epoch, fromRev, added, removed);
            StoreInfo s = Committed.Store(storeId);
            IndexSlice slice = new IndexSlice
            {
                Full = full, Epoch = Core.RowsEpoch, FromRev = full ? 0 : fromRev, ToRev = Rev,
                Tier = TierOf(storeId), StoreId = storeId, HistoryTotal = s != null ? s.HistoryTotal : 0,
            };
            // Ids for which RowOf returns null are skipped, so Added can hold fewer rows than the
            // core listed.
            foreach (ulong id in added) { Row r = Core.RowOf(id); if (r != null) slice.Added.Add(r); }
            // Removals only make sense against a cached state, so a full slice carries none.
            if (!full) slice.Removed.AddRange(removed);
            return slice;
        }

        public List<KeyValuePair<ulong, byte[]>> Blobs(uint storeId, IEnumerable<ulong> ids)
        { return Core.Blobs(storeId, ids); }

        public List<HistoryEntry> History(uint storeId, int max) { return Core.History(storeId, max); }

        public List<StoreInfo> Stores() { return Core.Stores(); }

        public void Stats(Action<string> done) { Core.Stats(done); }

        public void JournalLines(string filter, Action<List<string>> done, Action<string> failed) { Core.JournalLines(filter, done, failed); }

        public void JournalRecords(string filter, Action<List<JournalEvent>> done, Action<string> failed) { Core.JournalRecords(filter, done, failed); }

        public void Export(Action<string> done, Action<string> failed) { Core.Export(done, failed); }

        public void Verify(Action<string> done) { Core.Verify(done); }

        // ── lifecycle driven by StoreFeature ─────────────────────────────────
        internal void Poll() { Core.Poll(); }
        /// <summary>
        /// Takes a snapshot through the core, passing null as its second argument.
        /// </summary>
        internal SnapshotJob SnapshotNow(string reason) { return Core.Snapshot(reason, null); }
        internal void WorldSaved() { Core.WorldSaved(); }
        internal void Close(bool copy) { Core.Close(copy); }

        private static KeyValuePair<VerifyKind, string> VerifyWithGame(byte[] blob, ParsedItem p)
        {
            // Reported as a Problem rather than Unknown, because without the database no item can
            // be judged yet.
            if (ObjectDB.instance == null) return new KeyValuePair<VerifyKind, string>(VerifyKind.Problem, "the item database isn't loaded yet");
            // A zero hash counts as unknown, just like a hash that has no prefab in this game.
            if (p.PrefabHash == 0 || ObjectDB.instance.GetItemPrefab(p.PrefabHash) == null)
                return new KeyValuePair<VerifyKind, string>(VerifyKind.Unknown, "prefab hash " + p.PrefabHash + " is not in this game (its mod was removed?)");
            // A blob whose prefab is known is still only Ok if the game can actually load it.
            return ItemCodec.FromBlob(blob) != null
                ? new KeyValuePair<VerifyKind, string>(VerifyKind.Ok, "")
                : new KeyValuePair<VerifyKind, string>(VerifyKind.Problem, "the game couldn't load it");
        }
    }

    /// <summary>An index slice ready for the wire: rows to apply, ids to drop, how far it reaches.</summary>
    internal sealed class IndexSlice
    {
        public bool Full;
        public int Epoch;
        public long FromRev, ToRev;
        public int Tier;
        public uint StoreId;
        public long HistoryTotal;
        public List<Row> Added = new List<Row>();
        public List<ulong> Removed = new List<ulong>();
    }
}
