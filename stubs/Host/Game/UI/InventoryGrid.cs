// Stand-in for the game's InventoryGrid: the cell grid that shows one Inventory in the inventory
// screen. Cells (InventoryElement clones of m_elementPrefab) are rebuilt under m_gridRoot when the
// grid's size changes and refreshed on every UpdateInventory; a click on a cell is handed to
// InventoryGui.OnSelectedItem through m_onSelected. Nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    /// <summary>What a click on a cell means: pick up, split the stack, move to the other inventory, drop.</summary>
    public enum Modifier { Select, Split, Move, Drop }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;

    /// <summary>Called with (grid, item or null, cell, modifier) when a cell is clicked.</summary>
    public System.Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private int m_width;
    private int m_height;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows <paramref name="inventory"/>: rebuilds the cells when the size changed, then fills each
    /// cell from the item in it (icon, tooltip, used flag).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        int w = inventory.GetWidth(), h = inventory.GetHeight();
        bool lost = false;
        foreach (InventoryElement e in m_elements) if (e == null) { lost = true; break; }
        if (w != m_width || h != m_height || lost || m_elements.Count != w * h) Rebuild(w, h);

        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_used = item != null;
            if (e.m_icon != null)
            {
                e.m_icon.enabled = item != null;
                e.m_icon.sprite = item != null ? item.GetIcon() : null;
                // The dragged stack shows faded where it lies.
                e.m_icon.color = item != null && item == dragItem ? new Color(1f, 1f, 1f, 0.6f) : Color.white;
            }
            if (e.m_tooltip == null) continue;
            if (item != null) e.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
            else e.m_tooltip.Set("", "");
        }
    }

    /// <summary>One cell per slot, row by row, m_elementSpace apart from the root's top-left corner.</summary>
    private void Rebuild(int w, int h)
    {
        foreach (InventoryElement e in m_elements) if (e != null) Destroy(e.gameObject);
        m_elements.Clear();
        m_width = w;
        m_height = h;
        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w * m_elementSpace);
        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h * m_elementSpace);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, m_gridRoot, false);
                go.name = "slot_" + x + "_" + y;
                go.SetActive(true);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var e = go.GetComponent<InventoryElement>();
                e.Position = new Vector2i(x, y);
                m_elements.Add(e);
            }
    }

    /// <summary>Drops <paramref name="amount"/> of a dragged item from <paramref name="fromInventory"/> into the cell
    /// <paramref name="pos"/> of this grid's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    /// <summary>Stand-in only (a click on a cell): hands the cell and the item in it to m_onSelected.</summary>
    public void Click(Vector2i pos, Modifier mod = Modifier.Select)
    {
        ItemDrop.ItemData item = m_inventory != null ? m_inventory.GetItemAt(pos.x, pos.y) : null;
        m_onSelected?.Invoke(this, item, pos, mod);
    }
}
