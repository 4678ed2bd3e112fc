// Stand-in for the game's creatures and players: Character (name, boss key, health, on-screen messages),
// Humanoid (an inventory and equipment slots), Player (the local player: id and name from its ZDO, custom
// data, build requirements, resource payment, piece placement and removal), the
// MessageHud that shows messages, and the Hoverable / Interactable interfaces of things a player looks at.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something that shows a hover text when looked at.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>Something a player can use (E) or use an item on.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>The on-screen message area. Keeps every shown (localized) line and raises <see cref="Shown"/>.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Raised with each shown message's localized text (stand-in only).</summary>
    public static event Action<string> Shown;

    /// <summary>Every message shown, localized, oldest first (stand-in only).</summary>
    public readonly List<string> m_lines = new List<string>();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 0) shown += " x" + amount;
        m_lines.Add(shown);
        Shown?.Invoke(shown);
    }
}

/// <summary>A creature or player.</summary>
public class Character : MonoBehaviour
{
    public string m_name = "";
    /// <summary>The global key set when this creature (a boss) is defeated.</summary>
    public string m_defeatSetGlobalKey = "";
    public float m_health = 100f;

    [NonSerialized] protected ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public virtual bool IsDead() => m_health <= 0f;

    public float GetHealth() => m_health;

    /// <summary>Shows a message to this character (only players show anything).</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) { }
}

/// <summary>A character with an inventory and equipment.</summary>
public class Humanoid : Character
{
    [NonSerialized] protected Inventory m_inventory;

    [NonSerialized] protected ItemDrop.ItemData m_rightItem;
    [NonSerialized] protected ItemDrop.ItemData m_leftItem;
    [NonSerialized] protected ItemDrop.ItemData m_chestItem;
    [NonSerialized] protected ItemDrop.ItemData m_legItem;
    [NonSerialized] protected ItemDrop.ItemData m_helmetItem;
    [NonSerialized] protected ItemDrop.ItemData m_shoulderItem;
    [NonSerialized] protected ItemDrop.ItemData m_utilityItem;
    [NonSerialized] protected ItemDrop.ItemData m_trinketItem;
    [NonSerialized] protected ItemDrop.ItemData m_ammoItem;
    /// <summary>Hand items put away (e.g. while swimming).</summary>
    [NonSerialized] private ItemDrop.ItemData m_hiddenRightItem;
    [NonSerialized] private ItemDrop.ItemData m_hiddenLeftItem;

    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem
            || item == m_hiddenRightItem || item == m_hiddenLeftItem;
    }

    /// <summary>Equips an inventory item in its slot, taking off what was there (both hands for two-handed).</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || m_inventory == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
            default: return false;
        }
        m_hiddenRightItem = m_hiddenLeftItem = null;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    private static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
}

/// <summary>A player. The local one is <see cref="m_localPlayer"/>.</summary>
public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    [NonSerialized] private long m_playerID;
    [NonSerialized] private string m_playerName = "";
    [NonSerialized] private CraftingStation m_currentStation;
    [NonSerialized] private Piece m_buildPiece;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Sets the player's identity, stored in its ZDO where others read it.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    public long GetPlayerID() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;

    public string GetPlayerName() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;

    /// <summary>Shows the message on the HUD when this is the local player.</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon, priority);
    }

    /// <summary>Whether the piece can be built here: enabled, its station in range (CanBuild and CanAlmostBuild),
    /// and every resource in the inventory (CanBuild).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return true;
        if (!piece.m_enabled) return false;
        if (piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        if (mode == RequirementMode.CanAlmostBuild) return true;
        foreach (Piece.Requirement req in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (req?.m_resItem == null) continue;
            int need = req.GetAmount(0);
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    /// <summary>Takes the resources out of the inventory: per requirement its amount at the quality level
    /// (<see cref="Piece.Requirement.GetAmount"/>) times <paramref name="multiplier"/>.</summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements ?? new Piece.Requirement[0])
        {
            if (req?.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>The crafting station the player is using (set by <see cref="SetCraftingStation"/>).</summary>
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    /// <summary>The piece selected for building.</summary>
    public Piece GetSelectedPiece() => m_buildPiece;

    /// <summary>Drops a queued equip action for the item (the stand-in equips at once, so none is ever queued).</summary>
    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    /// <summary>Builds the selected piece the way placing does: ward access (a refusal says "$msg_privatezone"), requirements (a refusal says
    /// "$msg_missingrequirement"), payment, then the networked object with this player as its creator.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        m_buildPiece = piece;
        if (piece == null || ZNetScene.instance == null) return null;
        if (!PrivateArea.CheckAccess(position, 0f, true, false)) return null;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return null;
        }
        ConsumeResources(piece.m_resources, 0);
        GameObject go = ZNetScene.instance.Create(piece.gameObject, position, rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        PrivateArea ward = go.GetComponent<PrivateArea>();
        if (ward != null)
        {
            // A new ward belongs to its builder and starts switched on.
            ward.Setup(GetPlayerID(), GetPlayerName());
            ward.SetEnabled(true);
        }
        return go;
    }

    /// <summary>Deconstructs a piece the way the hammer does: ward access, the piece's own CanBeRemoved (a refusal
    /// says "$msg_cantremovenow"), then WearNTear.Remove (the remove RPC).</summary>
    public bool RemovePiece(Piece piece)
    {
        if (piece == null) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else if (ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}
