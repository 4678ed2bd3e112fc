// Stand-in for the game's InventoryGui: the inventory screen (player grid, open container panel,
// crafting and info panels, drag-and-drop, stack split, crafting/upgrading). Stand-in only:
// InventoryGui.Create(canvasRoot) builds its object tree; Craft(...) stands for the craft button.
// Nothing is drawn: panels are RectTransforms with plausible sizes on a 1920x1080 canvas.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Show and Hide switch the root on and off and track one open container, which is marked in use
/// while it is held; Update calls them from input and refreshes both grids every frame. Both grids
/// report clicks to OnSelectedItem. It finishes a drag through InventoryGrid.DropItem, starts a
/// drag, moves a stack between inventories, or opens the split dialog, whose OK calls back into
/// SetupDragItem. A drag lives in three fields that SetupDragItem(null, ...) resets together, and
/// it ends as soon as its item leaves its inventory. Craft sets the recipe fields only for the
/// length of DoCrafting, which checks every requirement before it consumes any.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGuiSplitDialog m_splitDialog;
    public UIGroupHandler m_inventoryGroup;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public GameObject m_dragItemPrefab;

    public InventoryGrid ContainerGrid => m_containerGrid;

    private bool m_visible;
    private int m_activeGroup = 1;
    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private Recipe m_craftRecipe;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    /// <summary>Opens the screen, with <paramref name="container"/>'s panel when it is not null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (Player.m_localPlayer == null) return;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        if (container != null && m_currentContainer != container)
        {
            m_currentContainer = container;
            container.SetInUse(true);
        }
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        m_inventoryGroup.SetActive(true);
        SetActiveGroup(activeGroup, false);
    }

    /// <summary>Closes the screen: the open container is released and any drag or split ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_splitDialog.Close();
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void CloseContainer()
    {
        if (m_currentContainer is null) return;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    /// <summary>Every frame: opens on "Inventory"; while open closes on Escape/"Inventory"/"JoyButtonB", moves the
    /// gamepad focus on the tab buttons and refreshes both grids.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible)
        {
            if (player != null && ZInput.GetButtonDown("Inventory")) Show(null);
            return;
        }
        if (player == null || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonB"))
        {
            Hide();
            return;
        }
        if (m_currentContainer is not null && m_currentContainer == null) CloseContainer();   // destroyed under us
        if (ZInput.GetButtonDown("JoyTabLeft")) SetActiveGroup(NextGroup(-1), true);
        if (ZInput.GetButtonDown("JoyTabRight")) SetActiveGroup(NextGroup(1), true);
        m_inventoryGroup.SetActive(!m_splitDialog.IsActive);

        if (m_dragItem != null && (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem))) SetupDragItem(null, null, 1);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer();
    }

    private void UpdateContainer()
    {
        if (m_currentContainer == null)
        {
            m_container.gameObject.SetActive(false);
            return;
        }
        m_container.gameObject.SetActive(true);
        Inventory inv = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inv, null, m_dragItem);
        m_containerName.text = Localization.instance != null ? Localization.instance.Localize(m_currentContainer.m_name) : m_currentContainer.m_name;
        m_containerWeight.text = Mathf.CeilToInt(inv.GetTotalWeight()).ToString();
    }

    private int NextGroup(int step)
    {
        for (int i = m_activeGroup + step; i >= 0 && i < m_uiGroups.Length; i += step)
            if (m_uiGroups[i] != null && m_uiGroups[i].gameObject.activeInHierarchy) return i;
        return m_activeGroup;
    }

    /// <summary>Gives the gamepad focus to group <paramref name="index"/> (0 container, 1 player, 2 crafting, 3 info).</summary>
    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int i = 0; i < m_uiGroups.Length; i++) m_uiGroups[i].SetActive(i == m_activeGroup);
    }

    /// <summary>A click on a cell of either grid. With a drag going the dragged stack is dropped there; otherwise
    /// Move sends the item to the other inventory (with a container open), Split opens the split dialog, and a plain
    /// click picks the stack up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Inventory playerInv = player.GetInventory();
        if (m_dragGo != null)
        {
            if (m_dragItem == null || m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
            if (m_dragInventory == playerInv && grid.GetInventory() != playerInv && player.IsItemEquiped(m_dragItem)) player.UnequipItem(m_dragItem);
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        Inventory from = grid.GetInventory();
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (m_currentContainer == null) return;
                Inventory chest = m_currentContainer.GetInventory();
                if (from == playerInv)
                {
                    if (player.IsItemEquiped(item)) player.UnequipItem(item);
                    chest.MoveItemToThis(playerInv, item);
                }
                else playerInv.MoveItemToThis(from, item);
                break;
            case InventoryGrid.Modifier.Split:
                if (item.m_stack > 1) m_splitDialog.Open(item, from);
                else SetupDragItem(item, from, 1);
                break;
            case InventoryGrid.Modifier.Drop:
                break;   // dropping to the ground is not modelled
            default:
                SetupDragItem(item, from, item.m_stack);
                break;
        }
    }

    /// <summary>The split dialog's OK: drag that part of the stack.</summary>
    public void OnSplitOk(ItemDrop.ItemData item, Inventory inventory, int amount) => SetupDragItem(item, inventory, amount);

    /// <summary>Starts dragging <paramref name="amount"/> of <paramref name="item"/>; a null item ends the drag.</summary>
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
        m_dragItem = null;
        m_dragInventory = null;
        m_dragAmount = 1;
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, transform, false);
        m_dragGo.name = "drag_item";
        m_dragGo.SetActive(true);
        m_dragGo.GetComponent<Image>().sprite = item.GetIcon();
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        Inventory from = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems())) player.GetInventory().MoveItemToThis(from, item);
    }

    /// <summary>Place stacks: every unequipped stack of an item the container already holds goes into it.</summary>
    private void OnStackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        Inventory to = m_currentContainer.GetInventory(), from = player.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            if (!item.m_equipped && to.CountItems(item.m_shared.m_name) > 0) to.MoveItemToThis(from, item);
    }

    /// <summary>Stand-in only (the craft button): crafts <paramref name="recipe"/>, or upgrades
    /// <paramref name="upgradeItem"/> by it when one is given.</summary>
    public void Craft(Player player, Recipe recipe, ItemDrop.ItemData upgradeItem = null)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
        try { DoCrafting(player); }
        finally { m_craftRecipe = null; m_craftUpgradeItem = null; }
    }

    /// <summary>Crafts m_craftRecipe, or upgrades m_craftUpgradeItem one quality: all resources must be there; they
    /// are consumed, and the upgraded clone takes the old item's cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (recipe == null || recipe.m_item == null || player == null) return;
        Inventory inv = player.GetInventory();
        if (upgrade != null && (!inv.ContainsItem(upgrade) || upgrade.m_quality >= upgrade.m_shared.m_maxQuality)) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            int need = req?.m_resItem != null ? req.GetAmount(quality) : 0;
            if (need > 0 && inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
        }
        player.ConsumeResources(recipe.m_resources, quality);

        if (upgrade != null)
        {
            ItemDrop.ItemData made = upgrade.Clone();
            made.m_quality = quality;
            made.m_durability = made.GetMaxDurability(quality);
            Vector2i pos = upgrade.m_gridPos;
            if (player.IsItemEquiped(upgrade)) player.UnequipItem(upgrade);
            inv.RemoveItem(upgrade);
            if (!inv.AddItem(made, pos)) inv.AddItem(made);
        }
        else
        {
            ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
            made.m_dropPrefab = recipe.m_item.gameObject;
            made.m_stack = recipe.m_amount;
            made.m_quality = 1;
            made.m_durability = made.GetMaxDurability(1);
            inv.AddItem(made);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // ---- the object tree ------------------------------------------------------------------------

    /// <summary>Stand-in only: builds the inventory screen under <paramref name="canvasRoot"/> (a 1920x1080 canvas
    /// rect), hidden, and makes it the instance.</summary>
    public static InventoryGui Create(Transform canvasRoot)
    {
        RectTransform self = Stretch(canvasRoot, "InventoryGui");
        var gui = self.gameObject.AddComponent<InventoryGui>();
        instance = gui;

        // Templates: cloned, never shown themselves.
        RectTransform prefabs = Stretch(self, "prefabs");
        prefabs.gameObject.SetActive(false);
        RectTransform tip = Rect(prefabs, "InventoryTooltip", 0f, 0f, 0f, 0f);
        RectTransform box = Rect(tip, "Bkg", 0f, 0f, 300f, 200f);
        Fill(box, new Color(0.1f, 0.08f, 0.06f, 0.95f));
        Text(box, "Topic", "", 10f, 10f, 280f, 30f, 20f);
        Text(box, "Text", "", 10f, 44f, 280f, 146f, 16f);

        RectTransform slot = Rect(prefabs, "InventoryElement", 0f, 0f, 64f, 64f);
        Fill(slot, new Color(0f, 0f, 0f, 0.5f));
        RectTransform icon = Stretch(slot, "icon");
        var element = slot.gameObject.AddComponent<InventoryElement>();
        element.m_icon = icon.gameObject.AddComponent<Image>();
        element.m_icon.preserveAspect = true;
        element.m_tooltip = slot.gameObject.AddComponent<UITooltip>();
        element.m_tooltip.m_tooltipPrefab = tip.gameObject;

        RectTransform drag = Rect(prefabs, "drag_item", 0f, 0f, 64f, 64f);
        drag.gameObject.AddComponent<Image>().raycastTarget = false;
        gui.m_dragItemPrefab = drag.gameObject;

        // The screen: info | player | crafting across the top, the container panel under the player.
        RectTransform root = Stretch(self, "root");
        gui.m_inventoryRoot = root;
        gui.m_inventoryGroup = root.gameObject.AddComponent<UIGroupHandler>();

        gui.m_info = Panel(root, "Info", 10f, 80f, 320f, 320f);
        gui.m_player = Panel(root, "Player", 340f, 80f, 590f, 320f);
        gui.m_playerGrid = Grid(gui.m_player, "PlayerGrid", 15f, 30f, slot.gameObject);
        gui.m_crafting = Panel(root, "Crafting", 940f, 80f, 560f, 320f);

        RectTransform chest = Rect(root, "Container", 340f, 410f, 570f, 340f);
        gui.m_container = chest;
        Fill(Stretch(chest, "Bkg"), new Color(0f, 0f, 0f, 0.85f));
        Fill(Stretch(chest, "Darken"), new Color(0f, 0f, 0f, 0.3f));
        RectTransform frame = Stretch(chest, "selected_frame");
        Fill(Stretch(frame, "selected"), new Color(1f, 0.8f, 0.3f, 0.6f));
        Fill(Stretch(frame, "selected_glow"), new Color(1f, 0.8f, 0.3f, 0.2f));
        gui.m_containerName = Text(chest, "container_name", "", 14f, 8f, 300f, 36f, 24f);
        RectTransform weight = Rect(chest, "Weight", 450f, 8f, 106f, 36f);
        Fill(weight, new Color(0f, 0f, 0f, 0.4f));
        gui.m_containerWeight = Text(weight, "weight_text", "0", 36f, 0f, 70f, 36f, 18f);
        gui.m_takeAllButton = MakeButton(chest, "TakeAll", "$inventory_takeall", 0f, 346f, "JoyButtonY");
        gui.m_stackAllButton = MakeButton(chest, "StackAll", "$inventory_stackall", 190f, 346f, "JoyButtonX");
        gui.m_containerGrid = Grid(chest, "ContainerGrid", 5f, 46f, slot.gameObject);
        gui.m_containerGrid.gameObject.AddComponent<RectMask2D>();
        RectTransform bar = Rect(chest, "ContainerScroll", 554f, 46f, 12f, 280f);
        Fill(bar, new Color(0.3f, 0.3f, 0.3f, 0.8f));
        gui.m_containerGrid.m_scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        var chestGroup = chest.gameObject.AddComponent<UIGroupHandler>();
        chest.gameObject.SetActive(false);
        gui.m_takeAllButton.onClick.AddListener(gui.OnTakeAll);
        gui.m_stackAllButton.onClick.AddListener(gui.OnStackAll);

        RectTransform split = Rect(root, "SplitDialog", 760f, 440f, 400f, 200f);
        Fill(split, new Color(0f, 0f, 0f, 0.9f));
        gui.m_splitDialog = split.gameObject.AddComponent<InventoryGuiSplitDialog>();
        gui.m_splitDialog.m_gui = gui;
        split.gameObject.SetActive(false);

        gui.m_uiGroups = new[] { chestGroup, gui.m_player.GetComponent<UIGroupHandler>(),
            gui.m_crafting.GetComponent<UIGroupHandler>(), gui.m_info.GetComponent<UIGroupHandler>() };
        gui.m_playerGrid.m_onSelected = gui.OnSelectedItem;
        gui.m_containerGrid.m_onSelected = gui.OnSelectedItem;
        root.gameObject.SetActive(false);
        return gui;
    }

    /// <summary>A panel: a rect with a background and its own gamepad group.</summary>
    private static RectTransform Panel(Transform parent, string name, float x, float y, float w, float h)
    {
        RectTransform rt = Rect(parent, name, x, y, w, h);
        Fill(Stretch(rt, "Bkg"), new Color(0f, 0f, 0f, 0.85f));
        rt.gameObject.AddComponent<UIGroupHandler>();
        return rt;
    }

    /// <summary>An 8x4 grid viewport (560x280) with its top-left "Root" that holds the cells.</summary>
    private static InventoryGrid Grid(Transform parent, string name, float x, float y, GameObject elementPrefab)
    {
        RectTransform rt = Rect(parent, name, x, y, 560f, 280f);
        var grid = rt.gameObject.AddComponent<InventoryGrid>();
        grid.m_elementPrefab = elementPrefab;
        grid.m_gridRoot = Rect(rt, "Root", 0f, 0f, 560f, 280f);
        grid.m_tooltipAnchor = rt;
        return grid;
    }

    private static Button MakeButton(Transform parent, string name, string label, float x, float y, string padKey)
    {
        RectTransform rt = Rect(parent, name, x, y, 180f, 40f);
        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = Fill(rt, new Color(0.16f, 0.14f, 0.12f, 0.85f));
        TMP_Text text = Text(rt, "Text", label, 0f, 0f, 180f, 40f, 18f);
        text.alignment = TextAlignmentOptions.Center;
        text.gameObject.AddComponent<Localize>();
        rt.gameObject.AddComponent<UIGamePad>().m_zinputKey = padKey;
        Text(Rect(rt, "gamepad_hint", 148f, 6f, 28f, 28f), "key", "", 0f, 0f, 28f, 28f, 16f);
        return button;
    }

    /// <summary>A rect anchored and pivoted at its parent's top-left, (x, y) down-right from there.</summary>
    private static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    private static RectTransform Stretch(Transform parent, string name)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
        return rt;
    }

    private static Image Fill(RectTransform rt, Color color)
    {
        var img = rt.gameObject.AddComponent<Image>();
        img.color = color;
        return img;
    }

    private static TMP_Text Text(Transform parent, string name, string text, float x, float y, float w, float h, float size)
    {
        TMP_Text t = Rect(parent, name, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        t.fontSize = size;
        t.text = text;
        return t;
    }
}
