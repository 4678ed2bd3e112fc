using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// What the server decided for one message: replies owed now, the journal events to
    /// write, and the replies owed once those events are durable or once they failed. A
    /// HoldBatch above 0 decides nothing: the message waits behind that pending batch.
    /// </summary>
    public sealed class TxnDecision
    {
        public List<Msg> Immediate = new List<Msg>();
        public List<JournalEvent> Events = new List<JournalEvent>();
        public List<Msg> OnDurable = new List<Msg>();
        public List<Msg> OnFailed = new List<Msg>();
        public long HoldBatch;

        public static TxnDecision Hold(long batch) => new TxnDecision { HoldBatch = batch };

        /// <summary>
        /// Sends every Immediate reply, then, when there are events, submits them in order:
        /// once durable every OnDurable reply goes and <paramref name="onDurable"/> runs; if
        /// the write fails every OnFailed reply goes and <paramref name="onFailed"/> runs.
        /// With no events nothing is submitted and neither callback runs.
        /// </summary>
        public void Dispatch(Action<Msg> reply, Action<IReadOnlyList<JournalEvent>, Action, Action<string>> submit,
            Action onDurable, Action<string> onFailed)
        {
            foreach (Msg m in Immediate) reply(m);
            if (Events.Count == 0) return;
            submit(Events,
                () => { foreach (Msg m in OnDurable) reply(m); onDurable?.Invoke(); },
                reason => { foreach (Msg m in OnFailed) reply(m); onFailed?.Invoke(reason); });
        }
    }

    /// <summary>
    /// The store a request at a vault goes to: the resolved choice, or a refusal made before
    /// any choice (Choice null, StoreId -1).
    /// </summary>
    public sealed class StoreTarget
    {
        public StoreChoice.Choice Choice;
        /// <summary>-1 = no store bound yet.</summary>
        public long StoreId = -1;
        public ulong Token;
        public long PendingBatch;
        /// <summary>The refusal token, null when the request may go on.</summary>
        public string Refused;

        public static StoreTarget For(StoreChoice.Choice c)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            return new StoreTarget { Choice = c, StoreId = c.StoreId, Token = c.Token, PendingBatch = c.PendingBatch, Refused = c.Refused };
        }

        public static StoreTarget Refuse(string reason) => new StoreTarget { Refused = reason };
    }

    /// <summary>An admin's reattach of one store to a ward or a player.</summary>
    public sealed class AdminBindRequest
    {
        public uint StoreId;
        public StoreBinding Target;
        public string TargetName = "";
        public float WardX, WardY, WardZ;
        /// <summary>The store changes hands to the target's owner.</summary>
        public bool Transfer;
        /// <summary>Moves a ward store even while its ward stands and is on.</summary>
        public bool Force;
        /// <summary>The state of the ward the store leaves (ViewServer sets it).</summary>
        public WardState SourceState;
    }

    /// <summary>The live-world checks an upgrade needs (ServerHandler.Checks).</summary>
    public interface IUpgradeChecks
    {
        WardState StateOf(WardKey key);
        WardSettings Settings { get; }
        TierTable Tiers { get; }
        bool HasGlobalKey(string key);
        /// <summary>The first cost naming an item this game doesn't have, null if none.</summary>
        string UnknownItem(IReadOnlyList<Cost> costs);
    }

    /// <summary>The live-world checks of every request, for one requester (ServerHandler.Checks).</summary>
    public interface ITxnChecks : IUpgradeChecks
    {
        StoreTarget Target(PieceRef vault);
        Verdict Admit(PutEntry entry);
        /// <summary>Why this item can't be taken, null when it can.</summary>
        string Takeable(StoredItem item);
        int SlotsFor(int tier);
        int MaxEntries { get; }
    }

    /// <summary>What the view protocol needs of the server it runs in (ServerHandler.Host).</summary>
    public interface IViewHost
    {
        ITxnChecks ChecksFor(Requester who);
        StoreSlice Slice(uint store, int epoch, long fromRev);
        int SlotsFor(int tier);
        void Submit(IReadOnlyList<JournalEvent> events, Action onDurable, Action<string> onFailed);
        void Send(long uid, Msg msg);
        void SendStores(long uid, StoresTable table);
        bool IsConnected(long uid);
        IEnumerable<long> ReadyPeers();
        void Decided(Requester who, Msg msg, TxnDecision d);
        void Durable(Requester who, TxnDecision d);
        void Failed(Requester who, Msg msg, TxnDecision d, string reason);
        void Log(StoreLog level, string text);
    }
}
