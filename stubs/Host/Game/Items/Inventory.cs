// Stand-in for the game's Inventory: a named w x h grid of item stacks (a player's bag or a chest) with
// adding (stacking onto equal stacks first, then the first free cell), moving between inventories, removing,
// counting, and the versioned byte format a character save and a chest's ZDO carry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    /// <summary>Version written by <see cref="Save"/>; from 108 on the item count is a ushort, before an int.</summary>
    public const int CurrentVersion = 109;

    /// <summary>Raised after every change (a Container saves itself on it).</summary>
    public Action m_onChanged;

    private readonly string m_name;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    // ---- adding ----

    /// <summary>Adds the whole stack: first onto equal stacks with room, the rest as itself in the first free cell.
    /// Both steps go through the private positioned AddItem.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (item.m_shared.m_maxStackSize > 1)
            foreach (ItemDrop.ItemData other in m_inventory.ToArray())
            {
                if (item.m_stack <= 0) break;
                int room = other.m_shared.m_maxStackSize - other.m_stack;
                if (room > 0 && !ReferenceEquals(other, item) && CanStack(other, item))
                    AddItem(item, Math.Min(room, item.m_stack), other.m_gridPos.x, other.m_gridPos.y, true);
            }
        if (item.m_stack <= 0) return true;
        Vector2i free = FindEmptySlot();
        if (free.x < 0) return false;
        return AddItem(item, item.m_stack, free.x, free.y, true);
    }

    /// <summary>Adds the whole stack at one cell (empty, or an equal stack with room).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        return AddItem(item, item.m_stack, pos.x, pos.y, false);
    }

    /// <summary>Makes a stack of the named item prefab and adds it (as <see cref="AddItem(ItemDrop.ItemData)"/>);
    /// returns the item, or null when the prefab is unknown or nothing fitted.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, int worldLevel = 0)
    {
        ItemDrop.ItemData item = NewItem(name);
        if (item == null) return null;
        item.m_stack = Math.Min(Math.Max(1, stack), item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = worldLevel;
        return AddItem(item) ? item : null;
    }

    /// <summary>Adds up to <paramref name="amount"/> of the item at (x, y): tops up an equal stack there, or places
    /// the item itself (the whole stack) or a split-off part in the empty cell. The moved amount leaves
    /// <c>item.m_stack</c> except when the item itself is placed. True when all of it went in.</summary>
    private bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck)
    {
        if (item == null || amount <= 0) return false;
        amount = Math.Min(amount, item.m_stack);
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height)) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (ReferenceEquals(at, item) || !CanStack(at, item)) return false;
            int take = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (take <= 0) return false;
            at.m_stack += take;
            item.m_stack -= take;
            Changed(true, false);
            return take == amount;
        }
        if (amount >= item.m_stack && !m_inventory.Contains(item))
        {
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_equipped = false;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
            item.m_stack -= amount;
        }
        Changed(true, false);
        return true;
    }

    /// <summary>Whether the whole <paramref name="stack"/> (default: the item's) would fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (!ReferenceEquals(other, item) && CanStack(other, item))
                room += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
        return room >= stack;
    }

    // ---- moving ----

    /// <summary>Moves the whole stack here, wherever it fits (as <see cref="AddItem(ItemDrop.ItemData)"/>).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (item == null || fromInventory == this) return;
        AddItem(item);
        if (ContainsItem(item) || item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed(false, false);
    }

    /// <summary>Moves <paramref name="amount"/> of the item to cell (x, y) of this inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || fromInventory == null) return false;
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        if (fromInventory == this)
        {
            ItemDrop.ItemData at = GetItemAt(x, y);
            if (ReferenceEquals(at, item)) return true;
            if (at == null && amount == item.m_stack)
            {
                item.m_gridPos = new Vector2i(x, y);
                Changed(false, false);
                return true;
            }
        }
        bool all = AddItem(item, amount, x, y, false);
        if (fromInventory != this && ContainsItem(item)) fromInventory.m_inventory.Remove(item);
        else if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed(false, false);
        return all;
    }

    // ---- removing ----

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    /// <summary>Removes <paramref name="amount"/> of the items with this shared name (any quality when -1),
    /// smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        var matching = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        matching.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matching)
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(false, false);
    }

    // ---- queries ----

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    /// <summary>Total stack of the items with this shared name; quality -1 means any; with
    /// <paramref name="matchWorldLevel"/> only items made at the current world level or above count.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                n += item.m_stack;
        return n;
    }

    /// <summary>The live list (callers that change the inventory while iterating copy it first).</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        var list = new List<ItemDrop.ItemData>(m_inventory);
        list.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        return list;
    }

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) w += item.GetWeight();
        return w;
    }

    /// <summary>The first free cell, row by row from the top; (-1, -1) when full.</summary>
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Equal stacks merge: same item (shared name), quality and world level.</summary>
    private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
        && a.m_worldLevel == b.m_worldLevel;

    private static ItemDrop.ItemData NewItem(string prefabName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>Signals a change. <paramref name="addedCheatedItem"/> marks the world as touched by a cheated item.</summary>
    private void Changed(bool itemAdded, bool addedCheatedItem)
    {
        if (addedCheatedItem) Achievements.SetCheated();
        m_onChanged?.Invoke();
    }

    // ---- bytes ----

    /// <summary>Writes the version, the item count (a ushort from version 108 on) and each item that has a prefab.</summary>
    public void Save(ZPackage pkg)
    {
        List<ItemDrop.ItemData> items = m_inventory.FindAll(i => i.m_dropPrefab != null);
        pkg.Write(CurrentVersion);
        pkg.Write((ushort)items.Count);
        foreach (ItemDrop.ItemData item in items) WriteItem(pkg, item);
    }

    /// <summary>Replaces the contents with what <see cref="Save"/> wrote. An item whose prefab is unknown here
    /// (its mod is missing) is skipped.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = version >= 108 ? pkg.ReadUShort() : pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = ReadItem(pkg);
            if (item != null) m_inventory.Add(item);
        }
        Changed(false, false);
    }

    /// <summary>One item's bytes: durability (float bits), cell, world level, a flags byte saying which of the
    /// following are present (picked up 1, equipped 2, quality 4, stack 8, variant 16, crafter 32, prefab hash 64,
    /// custom data 128), those fields, then the cheated byte.</summary>
    internal static void WriteItem(ZPackage pkg, ItemDrop.ItemData item)
    {
        Dictionary<string, string> data = item.m_customData ?? new Dictionary<string, string>();
        int hash = item.m_dropPrefab.name.GetStableHashCode();
        int flags = (item.m_pickedUp ? 1 : 0) | (item.m_equipped ? 2 : 0) | (item.m_quality != 1 ? 4 : 0)
            | (item.m_stack != 1 ? 8 : 0) | (item.m_variant != 0 ? 16 : 0) | (item.m_crafterID != 0 ? 32 : 0)
            | (hash != 0 ? 64 : 0) | (data.Count > 0 ? 128 : 0);
        pkg.Write(BitConverter.SingleToInt32Bits(item.m_durability));
        pkg.Write((byte)item.m_gridPos.x);
        pkg.Write((byte)item.m_gridPos.y);
        pkg.Write((byte)item.m_worldLevel);
        pkg.Write((byte)flags);
        if ((flags & 4) != 0) pkg.Write((ushort)item.m_quality);
        if ((flags & 8) != 0) pkg.Write((ushort)item.m_stack);
        if ((flags & 16) != 0) pkg.Write(item.m_variant);
        if ((flags & 32) != 0) { pkg.Write(item.m_crafterID); pkg.Write(item.m_crafterName ?? ""); }
        if ((flags & 64) != 0) pkg.Write(hash);
        if ((flags & 128) != 0)
        {
            if (data.Count < 128) pkg.Write((byte)data.Count);
            else { pkg.Write((byte)(data.Count >> 8 | 128)); pkg.Write((byte)data.Count); }
            foreach (KeyValuePair<string, string> kv in data) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
        }
        pkg.Write((byte)(item.m_cheated ? 1 : 0));
    }

    /// <summary>Reads what <see cref="WriteItem"/> wrote; null (bytes consumed) when the prefab is unknown.</summary>
    internal static ItemDrop.ItemData ReadItem(ZPackage pkg)
    {
        float durability = BitConverter.Int32BitsToSingle(pkg.ReadInt());
        var pos = new Vector2i(pkg.ReadByte(), pkg.ReadByte());
        int worldLevel = pkg.ReadByte();
        int flags = pkg.ReadByte();
        int quality = (flags & 4) != 0 ? pkg.ReadUShort() : 1;
        int stack = (flags & 8) != 0 ? pkg.ReadUShort() : 1;
        int variant = (flags & 16) != 0 ? pkg.ReadInt() : 0;
        long crafterID = 0;
        string crafterName = "";
        if ((flags & 32) != 0) { crafterID = pkg.ReadLong(); crafterName = pkg.ReadString(); }
        int hash = (flags & 64) != 0 ? pkg.ReadInt() : 0;
        var data = new Dictionary<string, string>();
        if ((flags & 128) != 0)
        {
            int n = pkg.ReadByte();
            if ((n & 128) != 0) n = (n & 127) << 8 | pkg.ReadByte();
            for (; n > 0; n--) data[pkg.ReadString()] = pkg.ReadString();
        }
        bool cheated = (pkg.ReadByte() & 1) != 0;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop.ItemData item = prefab != null ? NewItem(prefab.name) : null;
        if (item == null) return null;
        item.m_stack = stack;
        item.m_durability = durability;
        item.m_gridPos = pos;
        item.m_equipped = (flags & 2) != 0;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = data;
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = (flags & 1) != 0;
        item.m_cheated = cheated;
        return item;
    }

    public override string ToString() => m_name + " " + m_width + "x" + m_height + " (" + m_inventory.Count + " items)";
}
