/*
 * Adapts the local player's inventory to the client transaction's inventory interface. Members
 * that touch the player read Player.m_localPlayer afresh, and return false, zero, empty or null
 * when there is no player or inventory. Items cross as blobs through ItemCodec, and removal
 * unequips first. Successor and reload lookups find an item again when the game holds it as
 * another instance. Custom values live in the player's m_customData.
 */
using System;
using System.Collections.Generic;
using Hoard.Compat;
using Hoard.EpicLoot;
using Hoard.Items;
using Hoard.Pure;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace Hoard.Net
{
    /// <summary>The live player's inventory, for the client transaction, on the main thread.</summary>
    internal sealed class LocalCharacter : IClientInventory<ItemData>
    {
        /// <summary>
        /// Read on each access, since the local player can change or become null, for example on
        /// death or logout.
        /// </summary>
        private static Player P { get { return Player.m_localPlayer; } }

        public bool Alive
        {
            get { Player p = P; return p != null && !p.IsDead() && p.GetInventory() != null; }
        }

        public int FreeSlots
        {
            // Goes through FreeCells, which may count fewer cells than the game's empty-slot
            // count.
            get { Inventory inv = P?.GetInventory(); return inv != null ? FreeCells.Count(inv) : 0; }
        }

        public IEnumerable<ItemData> Items
        {
            get { IEnumerable<ItemData> all = P?.GetInventory()?.GetAllItems(); return all != null ? all : Array.Empty<ItemDrop.ItemData>(); }
        }

        public bool Contains(ItemData item)
        {
            return P?.GetInventory()?.ContainsItem(item) == true;
        }

        public bool IsEquipped(ItemData item)
        {
            return item.m_equipped;
        }

        public byte[] Blob(ItemData item)
        {
            // An item that fails to encode gives an empty blob instead of throwing.
            try { return ItemCodec.ToBlob(item); }
            catch (Exception) { return Array.Empty<byte>(); }
        }

        public byte[] HintRow(ItemData item)
        {
            return ServerHandler.RowEncoder(new[] { ElBridge.ComputeRow(item) });
        }

        public bool Remove(ItemData item)
        {
            Player p = P;
            Inventory inv = p?.GetInventory();
            if (p == null || inv == null || !inv.ContainsItem(item)) return false;
            // The item is unequipped before it is removed; the result is whatever RemoveItem
            // returns.
            p.UnequipItem(item, false);
            return inv.RemoveItem(item);
        }

        public bool Present
        {
            get { Player p = P; return p != null && p.GetInventory() != null; }
        }

        public AddOutcome Add(byte[] blob, out ItemData added)
        {
            added = null;
            Inventory inv = P?.GetInventory();
            // Returns NoRoom without any empty cell, before the blob is decoded.
            if (inv == null || !inv.HaveEmptySlot()) return AddOutcome.NoRoom;
            ItemData made;
            try { made = ItemCodec.FromBlob(blob); }
            catch (Exception) { made = null; }
            if (made == null) return AddOutcome.Unbuildable;
            // When the added item is not held as itself, the one instance that was not there before (if exactly one) is taken as the added one.
            List<ItemData> beforeAll = new List<ItemData>(inv.GetAllItems());
            bool fit = inv.AddItem(made);
            if (inv.ContainsItem(made)) added = made;
            else
            {
                ItemData fresh = null; int freshCount = 0;
                // Compares by reference against the snapshot. If the item merged into an existing
                // stack, nothing is new, freshCount is 0 and added stays null. If two instances
                // are new, added also stays null.
                foreach (ItemData it in inv.GetAllItems()) { bool had = false; foreach (ItemData old in beforeAll) if (ReferenceEquals(old, it)) { had = true; break; } if (!had) { fresh = it; freshCount++; } }
                if (freshCount == 1) added = fresh;
            }
            // added may already be set when AddItem reports no fit, so callers can get an instance
            // together with NoRoom.
            if (!fit) return AddOutcome.NoRoom;
            return AddOutcome.Added;
        }

        public void Follow(ItemData item)
        {
            ItemSuccessors.Map.Follow(item);
        }

        public ItemData FindSuccessor(ItemData gone)
        {
            Inventory inv = P?.GetInventory();
            // Passes ContainsItem as the test, so only successors still carried are returned.
            return inv != null ? ItemSuccessors.Map.Find(gone, inv.ContainsItem) : null;
        }

        /// <summary>A different instance of the same prefab and quality at the cell the old item held, else null.</summary>
        public ItemData FindReloaded(ItemData old)
        {
            Inventory inv = P?.GetInventory();
            if (inv == null || old == null) return null;
            // Uses the old item's last grid cell, which the game can fill with a new instance of
            // the same item.
            ItemData there = inv.GetItemAt(old.m_gridPos.x, old.m_gridPos.y);
            if (there == null || ReferenceEquals(there, old)) return null;
            if (there.m_quality != old.m_quality) return null;
            if (there.m_dropPrefab == null || old.m_dropPrefab == null || there.m_dropPrefab.name != old.m_dropPrefab.name) return null;
            return there;
        }

        /// <summary>How much of what this character carries is the wanted item (prefab and quality).</summary>
        public int CountLike(byte[] blob)
        {
            Inventory inv = P?.GetInventory();
            ParsedItem wanted;
            string ignore;
            // Returns 0 for a blob that doesn't parse or that carries a zero prefab hash.
            if (inv == null || !ItemBlob.TryParse(blob, out wanted, out ignore) || wanted.PrefabHash == 0) return 0;
            int sum = 0;
            foreach (ItemData it in inv.GetAllItems())
                if (it.m_dropPrefab != null && it.m_quality == wanted.Quality && StringExtensionMethods.GetStableHashCode(it.m_dropPrefab.name) == wanted.PrefabHash) sum += it.m_stack;
            return sum;
        }

        public string GetCustom(string key)
        {
            Player p = P;
            string v;
            return p != null && p.m_customData.TryGetValue(key, out v) ? v : null;
        }

        public void SetCustom(string key, string value)
        {
            Player p = P;
            if (p == null) return;
            // A null value deletes the key, so GetCustom returns null afterwards.
            if (value == null) p.m_customData.Remove(key);
            else p.m_customData[key] = value;
        }
    }
}
