using System;

namespace Hoard.Pure
{
    /// <summary>A piece's network identity: the ZDO id as user id + id.</summary>
    public readonly struct PieceRef : IEquatable<PieceRef>
    {
        public readonly long UserId;
        public readonly uint Id;
        public PieceRef(long userId, uint id) { UserId = userId; Id = id; }
        /// <summary>
        /// True for default(PieceRef).
        /// </summary>
        public bool IsNone => UserId == 0 && Id == 0;
        public bool Equals(PieceRef other) { return UserId == other.UserId && Id == other.Id; }
        public override bool Equals(object obj) { return obj is PieceRef r && Equals(r); }
        /// <summary>
        /// Equality needs both fields. Id is cast to int and XORed after scaling UserId's hash by
        /// 397.
        /// </summary>
        public override int GetHashCode() { return UserId.GetHashCode() * 397 ^ (int)Id; }
        public override string ToString() { return UserId + ":" + Id; }
    }

    /// <summary>The wire vocabulary between client and server.</summary>
    public abstract class Msg
    {
        public abstract MsgType Type { get; }
    }

    /// <summary>Opens a vault. Carries what the client has cached for it.</summary>
    public sealed class OpenMsg : Msg
    {
        public PieceRef Vault;
        public int CachedEpoch;
        public ulong CachedToken;
        /// <summary>
        /// -1 is the default, so an Open built without these fields claims nothing cached.
        /// </summary>
        public long CachedRev = -1; // the client's record rev: -1 none
        public long CachedStoreId = -1; // the client's record store id: -1 none
        /// <summary>
        /// Echoed back as OpenSeq on IndexMsg, IndexDeltaMsg and OpenRefusedMsg.
        /// </summary>
        public uint Seq;            // the open's sequence number, echoed back (may = 0)
        public override MsgType Type => MsgType.Open;
    }

    /// <summary>Walked away or UI closed. Never held at the gate: its queued Opens are
    /// dropped instead.</summary>
    public sealed class CloseMsg : Msg
    {
        public override MsgType Type => MsgType.Close;
    }

    /// <summary>Asks for the details of the listed item ids.</summary>
    public sealed class DetailMsg : Msg
    {
        /// <summary>
        /// The array fields default to Array.Empty, so a message built without assigning them never
        /// carries a null array.
        /// </summary>
        public ulong[] ItemIds = Array.Empty<ulong>();
        public override MsgType Type => MsgType.Detail;
    }

    /// <summary>Takes one item out of a vault.</summary>
    public sealed class TakeMsg : Msg
    {
        /// <summary>
        /// HoldGate uses ReqId to detect repeats, and 0 turns that detection off for this message.
        /// </summary>
        public ulong ReqId, ItemId;
        public PieceRef Vault;
        public ulong Token;
        public override MsgType Type => MsgType.Take;
    }

    public sealed class PutEntry
    {
        /// <summary>
        /// PutMsg has no ReqId of its own, so HoldGate never treats a Put as a Duplicate. Each
        /// entry carries its own id instead.
        /// </summary>
        public ulong ReqId;
        public byte[] Blob = Array.Empty<byte>();
        public byte[] HintRow = Array.Empty<byte>();
    }

    /// <summary>One envelope, many items: a whole deposit moves in one message, answered as
    /// a batch.</summary>
    public sealed class PutMsg : Msg
    {
        public PieceRef Vault;
        public ulong Token;
        public PutEntry[] Entries = Array.Empty<PutEntry>();
        public override MsgType Type => MsgType.Put;
    }

    public sealed class AckMsg : Msg
    {
        public ulong[] ReqIds = Array.Empty<ulong>();
        public override MsgType Type => MsgType.Ack;
    }

    public sealed class QueryMsg : Msg
    {
        public override MsgType Type => MsgType.Query;
        public ulong[] ReqIds = Array.Empty<ulong>();
    }

    public sealed class ConfirmMsg : Msg
    {
        public override MsgType Type => MsgType.Confirm;
        public ulong[] ReqIds = Array.Empty<ulong>();
    }

    public sealed class ForgetMsg : Msg
    {
        public override MsgType Type => MsgType.Forget;
        public ulong[] ReqIds = Array.Empty<ulong>();
    }

    public sealed class UpgradeMsg : Msg
    {
        public ulong ReqId;
        public int FromTier;   // expected current tier
        public PieceRef Vault;
        public ulong Token;
        public override MsgType Type => MsgType.Upgrade;
    }

    /// <summary>Handshake, sent by the client after login. Carries nothing.</summary>
    public sealed class HelloMsg : Msg
    {
        public override MsgType Type => MsgType.Hello;
    }

    /// <summary>Claims a store for the client's index, validated by its token.</summary>
    public sealed class ClaimMsg : Msg
    {
        public ulong ReqId;
        public PieceRef Vault;
        public ulong Token;
        /// <summary>
        /// A uint here, while OpenMsg and IndexMsg carry store ids as long with -1 for none.
        /// </summary>
        public uint StoreId;
        public override MsgType Type => MsgType.Claim;
    }

    /// <summary>Asks for the distinct item keys of one store.</summary>
    public sealed class HistoryMsg : Msg
    {
        public PieceRef Vault;
        public ulong Token;
        public override MsgType Type => MsgType.History;
    }

    /// <summary>A vault's full index: epoch, revision, tier, capacity and item rows.</summary>
    public sealed class IndexMsg : Msg
    {
        public int Epoch;
        public long Rev;
        public int Tier;
        public int Capacity;
        public byte[] Rows = Array.Empty<byte>();
        public ulong Token;
        public ViewKind Kind;
        public bool WardOff;
        public long HistoryTotal;
        public PieceRef Vault;
        /// <summary>
        /// -1 is the default for no store, as on OpenMsg.CachedStoreId.
        /// </summary>
        public long StoreId = -1;
        public string OwnerName = "";
        /// <summary>
        /// 0 is a valid sequence here, so it cannot serve as a "no reply address" marker.
        /// </summary>
        public uint OpenSeq;       // the sequence number of the Open this answers (may = 0)
        /// <summary>The claimable stores of the view. Empty on other view kinds.</summary>
        public ClaimableStore[] Claimable = Array.Empty<ClaimableStore>();
        public override MsgType Type => MsgType.Index;
    }

    /// <summary>One claimable store: its identity, totals, last activity, position and ward state.</summary>
    public sealed class ClaimableStore
    {
        public uint StoreId;
        public int Items, Tier;
        public long LastActivity;
        public float X, Z;
        public WardState State;
    }

    /// <summary>The index changes between FromRev and ToRev.</summary>
    public sealed class IndexDeltaMsg : Msg
    {
        public int Epoch;
        public long FromRev, ToRev;
        public int Tier;
        public int Capacity;
        public byte[] Added = Array.Empty<byte>();
        public ulong[] Removed = Array.Empty<ulong>();
        public ulong Token;
        public long HistoryTotal;
        public ViewKind Kind;
        public bool WardOff;
        public PieceRef Vault;
        public long StoreId = -1;
        public string OwnerName = "";
        /// <summary>
        /// Carries the same reply address as IndexMsg.OpenSeq, so the client can match a delta to
        /// its Open.
        /// </summary>
        public uint OpenSeq; // the reply address, as on IndexMsg (may = 0).
        public override MsgType Type => MsgType.IndexDelta;
    }

    public sealed class OpenRefusedMsg : Msg
    {
        public PieceRef Vault;
        public uint OpenSeq; // the sequence number of the refused Open
        public override MsgType Type => MsgType.OpenRefused;
        public string Reason = "";
    }

    public sealed class DetailItem
    {
        public ulong ItemId;
        public byte[] Blob = Array.Empty<byte>();
    }

    public sealed class DetailRespMsg : Msg
    {
        public DetailItem[] Items = Array.Empty<DetailItem>();
        public override MsgType Type => MsgType.DetailResp;
    }

    /// <summary>A granted request, with the item id and blob.</summary>
    public sealed class GrantedMsg : Msg
    {
        public ulong ReqId;
        /// <summary>
        /// Defaults to Take when the sender leaves it unset.
        /// </summary>
        public OpKind Op = OpKind.Take;
        public ulong ItemId;
        public override MsgType Type => MsgType.Granted;
        public byte[] Blob = Array.Empty<byte>();
    }

    /// <summary>A refused request, with its reason.</summary>
    public sealed class RefusedMsg : Msg
    {
        public ulong ReqId;
        public string Reason = "";
        public override MsgType Type => MsgType.Refused;
    }

    /// <summary>The result of one deposited entry.</summary>
    public sealed class PutResult
    {
        public ulong ReqId;
        public String Reason = "";
        /// <summary>
        /// A result is matched to its entry by ReqId, so each entry in one PutMsg needs a distinct
        /// id.
        /// </summary>
        public bool Accepted; public ulong ItemId;
    }

    public sealed class PutResultMsg : Msg
    {
        public PutResult[] Results = Array.Empty<PutResult>();
        public override MsgType Type => MsgType.PutResult;
    }

    /// <summary>The state of one queried request.</summary>
    public sealed class QueryResult
    {
        public ulong ReqId;
        public OpKind Op;
        public OutcomeState State;
        public ulong ItemId;
        public string Reason = "";
    }
}
