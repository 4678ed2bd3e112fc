using System;

namespace Hoard.Pure
{
    // Values marked PERSISTED are written to the world snapshot, the server journal, the client
    // journal, a character file or the wire: their numbers are fixed here once and never reused.

    /// <summary>The type byte leading every frame (wire). Same number on every peer; 0 is no type.</summary>
    public enum MsgType : byte
    {
        Hello = 1, Open = 2, Close = 3, Detail = 4, Take = 5, Put = 6, Ack = 7, Query = 8,
        Confirm = 9, Forget = 10, Upgrade = 11, Claim = 12, History = 13, Index = 14,
        IndexDelta = 15, OpenRefused = 16, DetailResp = 17, Granted = 18, Refused = 19,
        PutResult = 20, QueryResp = 21, ConfirmResp = 22, UpgradeResp = 23, ClaimResp = 24,
        HistoryResp = 25,
    }

    /// <summary>
    /// The index into Row.Stats (PERSISTED by index in RowCodec rows). Below Row.StatCount and
    /// below 64 (bit masks). The names make the "$hoard_stat_" tokens.
    /// </summary>
    public enum Stat : byte
    {
        DamageTotal = 0, Blunt = 1, Slash = 2, Pierce = 3, Fire = 4, Frost = 5, Lightning = 6,
        Poison = 7, Spirit = 8, Armor = 9, BlockPower = 10, BlockForce = 11, Parry = 12,
        MaxDurability = 13, Weight = 14, Movement = 15,
    }

    public enum StatCmp : byte { AtLeast, AtMost }

    /// <summary>Picker order and the Type sort key. Names make the "$hoard_group_" tokens.</summary>
    public enum TypeGroup : byte { Weapons, Shields, Armor, Tools, Other }

    /// <summary>Kept by name in the prefs file.</summary>
    public enum SortKey : byte { Newest, Name, Rarity, Type, Biome, MainStat, Enchantments, Quality, Stat, Gain }

    /// <summary>All is the mode of a fresh spec and of a cleared one.</summary>
    public enum EnchantMode : byte { All, Any }

    /// <summary>The list's sortable columns, in header order (an index into UiLogic.ColumnSorts).</summary>
    public enum UiColumn : byte { Name, Type, MainStat, Enchantments, Quality }

    public enum WindowTab { Items, History }

    public enum ClaimBarState { Hidden, Ready, Busy }

    /// <summary>Sent/Held took the items; Skipped = refused locally; Empty = nothing held.</summary>
    public enum PutStart { Sent, Held, Skipped, Empty }

    public enum TakeStart { Sent, NotReady, AlreadyTaking, NoRoom }

    /// <summary>Unbuildable: the blob didn't decode (retry later).</summary>
    public enum AddOutcome { Added, NoRoom, Unbuildable }

    public enum EquipSlot { None, Weapon, Shield, Helmet, Chest, Legs, Shoulder, Utility, Trinket, Torch, Tool }

    public enum ViewShift { Same, First, Filled, Other }

    /// <summary>What a Hoard opens (wire).</summary>
    public enum ViewKind : byte { NoWard = 0, Shared = 1, Personal = 2, Ward = 3 }

    /// <summary>A ward's standing for its store (wire).</summary>
    public enum WardState : byte { Live = 0, Off = 1, Orphan = 2 }

    /// <summary>Who may open a ward store while the ward is off; the default is the stricter.</summary>
    public enum OffWardAccess { OwnerOnly, Anyone }

    /// <summary>What a Hoard outside every ward opens: Vanilla = the shared store 0, else a personal store.</summary>
    public enum UnwardedHoards { None, Vanilla }

    /// <summary>
    /// A request's kind. PERSISTED: snapshot outcomes, client journal, wire (and "op=" by name).
    /// None (0) = no request.
    /// </summary>
    public enum OpKind : byte { None = 0, Put = 1, Take = 2, Upgrade = 3, Restore = 4, Claim = 5 }

    /// <summary>A request's settled state on the server. PERSISTED: snapshot and wire. 0 = no record.</summary>
    public enum OutcomeState : byte { Unknown = 0, Pending = 1, Accepted = 2, Rejected = 3, Granted = 4, Delivered = 5 }

    /// <summary>
    /// A client request's lifecycle step. PERSISTED in the client journal (version 1); 0 is no
    /// state, so a zeroed record fails the IsDefined check.
    /// </summary>
    public enum ClientState : byte
    {
        Sending = 1, Accepted = 2, Returned = 3, Received = 4, Applied = 5, Pruning = 6,
        Released = 7, Forgotten = 8,
    }

    /// <summary>A journal event's kind, kept by name (PUT, TAKE...). 0 is unknown.</summary>
    public enum EventKind : byte { Put = 1, Take = 2, Ack = 3, Tier = 4, Restore = 5, Forget = 6, Reject = 7, Bind = 8 }

    /// <summary>A BIND's kind, kept by name ("bk=new/claim/reattach"). 0 is unknown.</summary>
    public enum BindKind : byte { New = 1, Claim = 2, Reattach = 3 }

    /// <summary>What a store is bound to. PERSISTED: snapshot byte and the Tag hash of a player binding.</summary>
    public enum BindingKind : byte { None = 0, Shared = 1, Ward = 2, Player = 3 }

    /// <summary>A history row's kind. PERSISTED in the snapshot; must be 1..7 (StoreFormat.ReadHistory).</summary>
    public enum HistoryKind : byte { Deposit = 1, Take = 2, Restore = 3, Upgrade = 4, Created = 5, Claimed = 6, Reattached = 7 }

    /// <summary>A log level.</summary>
    public enum StoreLog { Debug, Info, Warn, Error }

    public enum VerifyKind { Ok, Unknown, Problem }

    /// <summary>The file operations a test can make fail.</summary>
    public enum FaultOp { Read, WriteAll, Rename, Delete, Open, Append, Sync, Truncate }

    public enum HoldResult { Decided, Held, Queued, Duplicate, Overflow }

    /// <summary>An admin command; None = it didn't parse. The lower-case name is the command word.</summary>
    public enum AdminVerb : byte { None, Help, Stats, Export, Verify, Journal, Restore, Stores, Reattach }

    public enum StepKind { Place, TopUp }

    public enum ShelfClass { Loose, Shelf, Foreign }

    /// <summary>"Muc" is the multi-user-chest mod.</summary>
    public enum ShelfMode { Owner, NonOwnerMuc, NonOwnerNoMuc }

    public enum DropSide { InsideCache, IntoCache, OutOfCache }

    /// <summary>The EpicLoot members the bridge binds; the name is the fallback label.</summary>
    public enum ElBind
    {
        SacrificeCheck, RowApi, Rarity, MagicItem, Damage, BlockPower, BlockForce, Parry, Movement,
        ItemType, BiomeTier, SpiritBonus,
    }
}

namespace Hoard
{
    /// <summary>How much the plug-in logs (a config entry: the names appear in the .cfg file).</summary>
    public enum LogDetail { Off, Info, Debug }
}
