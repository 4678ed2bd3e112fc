// Stand-in for the game's small inventory-screen behaviours: InventoryElement (one grid cell),
// UITooltip (the hover tooltip's data), UIGroupHandler (a gamepad focus group), UIGamePad (a
// gamepad hint marker) and InventoryGuiSplitDialog (the stack-split dialog). Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

/// <summary>One cell of an InventoryGrid.</summary>
public class InventoryElement : MonoBehaviour
{
    /// <summary>The cell's grid position.</summary>
    public Vector2i Position;
    public Image m_icon;
    public UITooltip m_tooltip;
    /// <summary>True while an item sits in the cell.</summary>
    public bool m_used;
}

/// <summary>What the hover tooltip of a widget shows (topic and text, both localized when shown).</summary>
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

/// <summary>A gamepad focus group; InventoryGui activates one of its groups at a time.</summary>
public class UIGroupHandler : MonoBehaviour
{
    public bool m_active;

    public bool IsActive => m_active && isActiveAndEnabled;

    public void SetActive(bool active) { m_active = active; }
}

/// <summary>Marks a widget that a gamepad button triggers (its hint children are named "gamepad_hint*").</summary>
public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
}

/// <summary>The dialog that splits a stack before dragging part of it.</summary>
public class InventoryGuiSplitDialog : MonoBehaviour
{
    public InventoryGui m_gui;
    public ItemDrop.ItemData m_item;
    public Inventory m_inventory;
    public int m_amount = 1;

    public bool IsActive => gameObject.activeInHierarchy;

    /// <summary>Opens for a stack, proposing half of it.</summary>
    public void Open(ItemDrop.ItemData item, Inventory inventory)
    {
        m_item = item;
        m_inventory = inventory;
        m_amount = Mathf.Max(1, item.m_stack / 2);
        gameObject.SetActive(true);
    }

    /// <summary>Stand-in only (the OK button): starts dragging <paramref name="amount"/> of the stack.</summary>
    public void Confirm(int amount)
    {
        ItemDrop.ItemData item = m_item;
        Inventory inventory = m_inventory;
        Close();
        if (item != null && m_gui != null) m_gui.OnSplitOk(item, inventory, Mathf.Clamp(amount, 1, item.m_stack));
    }

    public void Close()
    {
        m_item = null;
        m_inventory = null;
        gameObject.SetActive(false);
    }
}
