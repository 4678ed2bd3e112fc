// Stand-in for the game's Container: a chest piece whose Inventory lives in its ZDO ("items" bytes). It
// loads the inventory on wake and whenever another session changed the saved bytes, saves it on every change,
// marks itself in use while open, opens the inventory window on use, and drops its items when removed.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A chest.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    /// <summary>Shown while open / closed (a lid).</summary>
    public GameObject m_open;
    public GameObject m_closed;

    [NonSerialized] private Inventory m_inventory;
    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Piece m_piece;
    [NonSerialized] private bool m_inUse;
    [NonSerialized] private bool m_loading;
    /// <summary>The ZDO data revision this copy of the inventory matches.</summary>
    [NonSerialized] private uint m_lastRevision = uint.MaxValue;
    [NonSerialized] private byte[] m_lastData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
        SetLid(false);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        // Another write happened (another session, or another key of this ZDO): reload only when the saved
        // inventory bytes differ from this copy.
        if (zdo.DataRevision != m_lastRevision)
        {
            byte[] data = zdo.GetByteArray(ZDOVars.s_items);
            if (!SameBytes(data, m_lastData)) Load();
            else m_lastRevision = zdo.DataRevision;
        }
        bool open = zdo.GetInt(ZDOVars.s_inUse) == 1;
        SetLid(open);
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !open && m_inventory.NrOfItems() == 0 && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Whether this session owns the chest's ZDO.</summary>
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

    /// <summary>Marks the chest open (in the ZDO, written only on a change).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_inUse = inUse;
        ZDO zdo = m_nview.GetZDO();
        int value = inUse ? 1 : 0;
        if (zdo.GetInt(ZDOVars.s_inUse) != value) zdo.Set(ZDOVars.s_inUse, value);
        SetLid(inUse);
    }

    /// <summary>A chest can be deconstructed (its items drop) unless another player has it open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_inUse || !IsInUse();

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string state = m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return m_name + state + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    }

    /// <summary>Opens the chest in the inventory window, when the player may (ward, privacy, not in use).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inventory == null) return false;
        Player player = character as Player;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (m_privacy == PrivacySetting.Private && m_piece != null && player != null && m_piece.GetCreator() != 0L
            && m_piece.GetCreator() != player.GetPlayerID())
        {
            character.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        if (IsInUse() && !m_inUse)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        if (player == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Drops every item into the world next to the chest and empties it.</summary>
    public void DropAllItems()
    {
        if (m_inventory == null) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        Save();
    }

    private void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        byte[] data = pkg.GetArray();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, data);
        m_lastData = data;
        m_lastRevision = zdo.DataRevision;
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        m_loading = true;
        try
        {
            if (data != null && data.Length > 0) m_inventory.Load(new ZPackage(data));
            else m_inventory.RemoveAll();
        }
        finally { m_loading = false; }
        m_lastData = data;
        m_lastRevision = zdo.DataRevision;
    }

    private void SetLid(bool open)
    {
        if (m_open != null && m_open.activeSelf != open) m_open.SetActive(open);
        if (m_closed != null && m_closed.activeSelf == open) m_closed.SetActive(!open);
    }

    private static bool SameBytes(byte[] a, byte[] b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}
