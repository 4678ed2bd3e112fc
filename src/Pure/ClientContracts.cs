using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>The local character's inventory as the client transactions see it (Net/LocalCharacter).</summary>
    public interface IClientInventory<TItem> where TItem : class
    {
        /// <summary>A live player whose inventory can change now.</summary>
        bool Alive { get; }
        /// <summary>A player object exists (perhaps dead or loading).</summary>
        bool Present { get; }
        int FreeSlots { get; }
        IEnumerable<TItem> Items { get; }
        bool Contains(TItem item);
        bool IsEquipped(TItem item);
        byte[] Blob(TItem item);
        byte[] HintRow(TItem item);
        bool Remove(TItem item);
        AddOutcome Add(byte[] blob, out TItem added);
        /// <summary>Watch this item, so a copy the game makes of it can be found again.</summary>
        void Follow(TItem item);
        TItem FindSuccessor(TItem gone);
        TItem FindReloaded(TItem old);
        int CountLike(byte[] blob);
        /// <summary>A value kept in the character file, null when absent.</summary>
        string GetCustom(string key);
        /// <summary>Null removes the key.</summary>
        void SetCustom(string key, string value);
    }

    /// <summary>The client journal's file side (Net/ClientWriter.WriterJournal).</summary>
    public interface IClientJournalIO
    {
        void Append(IReadOnlyList<JRecord> records, Action onDurable, Action<string> onFailed);
        /// <summary>Rewrites the journal to hold only these records.</summary>
        void Compact(IReadOnlyList<JRecord> live);
    }

    /// <summary>What the crafting-boxes mod can see and pull from (AcbInventoryView, Compat/AcbBridge.GameView).</summary>
    public interface IAcbView
    {
        bool Pulling { get; }
        bool LeaveOne { get; }
        IReadOnlyList<IAcbBox> Boxes { get; }
        bool Unseen { get; }
        int Inventory(string name);
        int InventoryAll(string name);
        bool CanPull(string boxPrefab, string itemPrefab);
    }

    /// <summary>One container the crafting-boxes mod pulls from (Compat/AcbBridge.Box).</summary>
    public interface IAcbBox
    {
        string Prefab { get; }
        bool Deferred { get; }
        int Count(string name);
        int? CountAll(string name);
    }

    /// <summary>One drop onto or out of a Rune Cache, as ShelfRules.Drop judges it.</summary>
    public struct DropInput
    {
        public DropSide Side;
        public ShelfItem Dragged;
        public int Amount;
        public ShelfCell Pos;
        public ShelfItem? Occupant;
        public ShelfMode Mode;
        public bool DraggedOwned;
        public bool OccupantOwned;
    }
}
