/*
 * Builds and drives a vault window that sits beside the game's inventory panel, cloned from the
 * vanilla container panel. It lists the rows that ClientSession reports, and lets the player take,
 * deposit, sort, filter, claim stores and read history, by mouse or gamepad. Build strips the
 * clone and Init lays out the widgets. Open resets per-session state, and then Update (Tick) and
 * LateUpdate (MaybeRelayout) run each frame until Close. Most changes only set a dirty flag, and
 * Rebuild turns the flag into a new row set. Caches such as row models, item details and
 * client-corrected rows are keyed by item id and pruned to the server's current rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Hoard.EpicLoot;
using Hoard.Items;
using Hoard.Net;
using Hoard.Pure;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hoard.UI
{
    /// <summary>
    /// The Hoard window, built from a clone of the vanilla container panel: its title, buttons and scrollbar are
    /// reused, and the rest of the panel is stripped. The list and its controls are laid out underneath.
    /// </summary>
    internal sealed class WindowView : MonoBehaviour, IRowHost, IFilterHost, IPointerDownHandler
    {
        /// <summary>
        /// Window size in canvas units, the inner padding, and the gap kept from other panels.
        /// Every Place call in the layout uses offsets measured from the window's top-left corner
        /// inside this 860 by 600 box.
        /// </summary>
        private const float W = 860f, H = 600f, Pad = 14f, Margin = 10f;

        /// <summary>
        /// Column widths for name, type, main stat, enchantments and upgrade. They add up to 816,
        /// which is exactly the inner list width used in PlaceList, so ApplyColumns can give the
        /// width of any hidden column to the name column without changing the total.
        /// </summary>
        private static readonly float[] BaseWidths = { 300f, 150f, 100f, 170f, 96f };
        /// <summary>
        /// Localization tokens for the header labels, indexed the same way as BaseWidths and the
        /// UiColumn values.
        /// </summary>
        private static readonly string[] HeaderTokens =
        {
            "$hoard_ui_col_name", "$hoard_ui_col_type", "$hoard_ui_col_main", "$hoard_ui_col_ench", "$hoard_ui_col_upg"
        };
        /// <summary>
        /// Item ids that have already had their server row compared with a locally computed row.
        /// The set is static, so an item is checked at most once for the lifetime of the process,
        /// not once per opening.
        /// </summary>
        private static readonly HashSet<ulong> DriftChecked = new HashSet<ulong>();

        private readonly Button[] _headers = new Button[5];
        /// <summary>
        /// A bit mask of which bands surround the list (tabs, ward note, footer, claim count). The
        /// start value of -1 matches no real mask, so the first UpdateView always calls PlaceList.
        /// </summary>
        private int _bandKey = -1;
        private List<ClaimableStore> _claimList = new List<ClaimableStore>();
        /// <summary>
        /// The history total and the time of the last history request. Tick compares the total with
        /// the view's to decide whether to ask again. The start time of -100 lets the first
        /// unforced request pass the one-second throttle.
        /// </summary>
        private long _historyAskedTotal = -1;
        private float _historyAskedAt = -100f;

        private InventoryGui _gui;
        private RectTransform _rt;
        private UiKit _kit;
        private TMP_Text _title, _used, _upgradeLine;
        private Button _upgrade, _depositAll;
        private FilterBar _filters;
        private RectTransform _headerRow;
        private RectTransform _viewport;
        private Scrollbar _scroll;
        private RowList _rows;
        private TMP_Text _empty, _status, _count;
        private GameObject _focusFrame;
        private Popup _popup;
        private EnchantPicker _picker;
        private CompareTooltip _tips;
        private Image _ghost;
        private GameObject _tooltipPrefab;
        private Button _tabItems, _tabHistory;
        private TMP_Text _wardNote, _footer;
        private RectTransform _itemsPage;
        private ClaimBar _claims;
        private HistoryTab _history;
        private WindowTab _tab;
        private bool _tabsShown;
        /// <summary>
        /// The claimable list last read from the session. It is compared by reference, so the claim
        /// order is recomputed only when the session hands over a new list.
        /// </summary>
        private IReadOnlyList<ClaimableStore> _claimSource;
        private ClaimBarState _claimState;
        /// <summary>
        /// The view token that the shown history belongs to. Zero means nothing has arrived for the
        /// current view, and RenderHistory then marks the history as stale.
        /// </summary>
        private ulong _historyFor;
        /// <summary>
        /// Null until the tabs are first styled, so the first RenderTabs always applies a style.
        /// </summary>
        private WindowTab? _styledTab;

        internal readonly QuerySpec Spec = new QuerySpec();
        private UiPrefs _prefs = new UiPrefs();
        /// <summary>
        /// long.MinValue means no player's preferences have been loaded yet. Open compares player
        /// ids against it, and SavePrefs skips saving while it is still set.
        /// </summary>
        private long _prefsPlayer = long.MinValue;
        private Availability _avail = new Availability();
        /// <summary>
        /// Every row in server order, with client-corrected rows in place of drifted server rows.
        /// _shown is the filtered and sorted subset that the list actually draws.
        /// </summary>
        private readonly List<Row> _all = new List<Row>();
        private List<Row> _shown = new List<Row>();
        /// <summary>
        /// The raw server rows keyed by item id. Prune keeps the other id-keyed caches limited to
        /// these keys.
        /// </summary>
        private readonly Dictionary<ulong, Row> _serverRows = new Dictionary<ulong, Row>();
        private readonly Dictionary<ulong, RowModel> _models = new Dictionary<ulong, RowModel>();
        /// <summary>
        /// Rows rebuilt with locally computed stats after a drift check. Rebuild uses them in place
        /// of the server's row for the same id.
        /// </summary>
        private readonly Dictionary<ulong, Row> _clientRows = new Dictionary<ulong, Row>();
        /// <summary>
        /// Item details fetched for tooltips, kept so the same item is not requested twice.
        /// </summary>
        private readonly Dictionary<ulong, ItemDrop.ItemData> _items = new Dictionary<ulong, ItemDrop.ItemData>();
        private readonly Dictionary<string, string> _effectNames = new Dictionary<string, string>();
        /// <summary>
        /// Per-view state that must be dropped when the view changes: the selected item id, the
        /// pressed and dragged item ids, the claim selection, and the view token and store id.
        /// </summary>
        private readonly ViewTies _ties = new ViewTies();
        private QueryContext _ctx;
        /// <summary>
        /// Set by any change that affects the rows. Tick calls Rebuild at most once per frame while
        /// it is set.
        /// </summary>
        private bool _dirty;
        internal bool IsShown { get; private set; }
        internal bool ListFocused { get; private set; }
        /// <summary>
        /// True from opening until the session reports a positive capacity. While true, an empty
        /// list shows the loading text instead of the empty text.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// The row index under the mouse, or -1. _hoverSince records when it last changed and
        /// drives the tooltip delay.
        /// </summary>
        private int _hover = -1;
        public Availability Avail => _avail;
        private float _hoverSince;
        /// <summary>
        /// _tipId is the item whose tooltip is showing, or 0. Setting it to 0 forces UpdateTooltip
        /// to show the tooltip again. _askedId is the item whose detail request is still
        /// outstanding.
        /// </summary>
        private ulong _tipId, _askedId;
        /// <summary>
        /// Set when a row press was used to drop a held inventory item, so the click and drag that
        /// follow the same press are ignored.
        /// </summary>
        private bool _suppressClick;
        /// <summary>
        /// The last frame on which input stays blocked after the blocking cause has gone.
        /// </summary>
        private int _holdUntilFrame;
        private bool _blocking;
        /// <summary>
        /// The unscaled time of the next half-second header refresh in Tick.
        /// </summary>
        private float _nextSlow;
        /// <summary>
        /// Gives the gamepad one chance, in the first GamepadStep after opening, to focus the list
        /// without a tab press.
        /// </summary>
        private bool _focusOnOpen;
        public GameObject TooltipPrefab => _tooltipPrefab;

        /// <summary>
        /// The last placement result and the anchored position it produced. Relayout compares new
        /// results with _placed to skip work that would change nothing.
        /// </summary>
        private UiPlacement _placed;
        private bool _hasPlaced;
        private Vector2 _placedPos;
        /// <summary>
        /// The player panel's anchored position at the last Relayout. While the panels animate, the
        /// window is moved by how far the player panel has shifted since then.
        /// </summary>
        private Vector2 _playerRest;
        private int _openFrame;
        private float _openTime;
        /// <summary>
        /// The frame on which the panels were first seen at rest, or -1 while they are moving or
        /// the window has just opened.
        /// </summary>
        private int _settledFrame = -1;
        /// <summary>
        /// The panel positions from the previous PanelsAtRest call. _haveLast is false until one
        /// sample has been taken, so the first call can never report the panels as held.
        /// </summary>
        private bool _haveLast;
        private Vector2 _lastPlayer, _lastCrafting, _lastInfo;
        private readonly List<UiBox> _obstacles = new List<UiBox>();
        /// <summary>
        /// Reused buffers for GetWorldCorners and for collecting boxes in Extent, to avoid
        /// allocating on every layout pass.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        private readonly List<UiBox> _scratch = new List<UiBox>();
        private Animator _anim;
        private CanvasGroup _fade;
        /// <summary>
        /// The next frame on which MaybeRelayout measures again, once the panels have been at rest
        /// for more than 30 frames.
        /// </summary>
        private int _nextMeasureFrame;

        // - 1. Building - cloning the vanilla container panel -------------------------------------

        /// <summary>Throws on failure.</summary>
        internal static WindowView Build(InventoryGui gui)
        {
            // The clone is made under the crafting panel's parent, so the window shares a
            // coordinate space with the panels that Relayout measures. The source is deactivated
            // only for the Instantiate call, and the finally block turns it back on even when
            // cloning throws.
            var containerObj = gui.m_container.gameObject;
            var parent = gui.m_crafting.parent;
            bool wasActive = containerObj.activeSelf;
            if (wasActive) containerObj.SetActive(false);   // an inactive prefab clones inert; the clone stays off below
            GameObject root;
            try { root = UnityEngine.Object.Instantiate(containerObj, parent, false); }
            finally { if (wasActive) containerObj.SetActive(true); }

            root.name = "hoard_window";
            // Siblings that come later in the hierarchy draw later, so index + 1 puts the window
            // just above the crafting panel.
            root.transform.SetSiblingIndex(gui.m_crafting.GetSiblingIndex() + 1); // above what the window lies on

            // Each vanilla part is located in the clone by its position in the source hierarchy. A
            // part that is missing or whose reference is null becomes null here, and the later
            // code falls back to widgets of its own.
            var title = Twin(containerObj.transform, root.transform, gui.m_containerName != null ? gui.m_containerName.transform : null);
            var takeAll = Twin(containerObj.transform, root.transform, gui.m_takeAllButton != null ? gui.m_takeAllButton.transform : null);
            var stackAll = Twin(containerObj.transform, root.transform, gui.m_stackAllButton != null ? gui.m_stackAllButton.transform : null);
            var bar = Twin(containerObj.transform, root.transform, gui.ContainerGrid != null && gui.ContainerGrid.m_scrollbar != null ? gui.ContainerGrid.m_scrollbar.transform : null);

            if (title == null || title.GetComponent<TMP_Text>() == null)
                throw new InvalidOperationException("the container panel's title text wasn't found");

            // Stripping runs before the component is added, so Init's lookups (Find for
            // "selected_frame", GetComponent for the buttons) only ever see what survives.
            Strip(root, new[] { title, takeAll, stackAll, bar });

            var ui = root.AddComponent<WindowView>();
            ui.Init(gui, root, title.GetComponent<TMP_Text>(),
                takeAll != null ? takeAll.GetComponent<Button>() : null,
                stackAll != null ? stackAll.GetComponent<Button>() : null,
                bar != null ? bar.GetComponent<Scrollbar>() : null);
            Log.Info("ui", "Hoard window built from the vanilla container panel (buttons " + (takeAll != null && stackAll != null ? "ok" : "flat") +
                ", scrollbar " + (bar != null ? "ok" : "own") + ", tooltips " + (ui._tooltipPrefab != null ? "ok" : "off") + ")");
            return ui;
        }

        /// <summary>The transform that corresponds inside the clone, by sibling-index path; null when it doesn't exist.</summary>
        private static Transform Twin(Transform srcRoot, Transform cloneRoot, Transform original)
        {
            // Records the sibling index at each level from the original up to srcRoot, then
            // replays the indices from the top down in the clone. For example, child 2 of child 0
            // of the root gives the path [2, 0], which is walked as GetChild(0) then GetChild(2).
            // A transform outside srcRoot reaches null and returns null, and an index past the
            // clone's child count also returns null.
            if (original == null) return null;
            var path = new List<int>();
            for (var t = original; t != srcRoot; t = t.parent)
            {
                if (t == null) return null;
                path.Add(t.GetSiblingIndex());
            }
            var node = cloneRoot;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (path[i] >= node.childCount) return null;
                node = node.GetChild(path[i]);
            }
            return node;
        }

        /// <summary>Keeps the kept transforms (with their ancestors), the background and the selection frame. Everything
        /// else - the root's other behaviours, vanilla groups, tooltips, grids, other buttons and gamepad hints - is gone.</summary>
        private static void Strip(GameObject root, Transform[] keep)
        {
            // The retained set holds each kept transform and all its ancestors below the root, so
            // a kept button nested in a group keeps that group as well. Null entries in keep add
            // nothing.
            var retained = new HashSet<Transform>();
            foreach (var k in keep)
                for (var t = k; t != null && t != root.transform; t = t.parent)
                    retained.Add(t);

            var doomed = new List<GameObject>();
            // Only the root's direct children are examined here. Deeper unwanted parts are handled
            // by the component sweeps below.
            foreach (Transform t in root.transform)
            {
                if (retained.Contains(t)) continue;
                if (t.name == "Bkg" || t.name == "Darken" || t.name == "selected_frame") continue;
                doomed.Add(t.gameObject);
            }
            // DestroyImmediate is used throughout because Object.Destroy is deferred to the end of
            // the frame. With deferred destruction, the sweeps below and Init's lookups in this
            // same frame would still find the removed objects.
            foreach (var d in doomed) UnityEngine.Object.DestroyImmediate(d);

            // Every behaviour on the root itself goes except Graphics, so the cloned panel
            // background still draws while the vanilla panel logic is removed.
            foreach (var mb in root.GetComponents<MonoBehaviour>())
                if (!(mb is Graphic)) UnityEngine.Object.DestroyImmediate(mb);

            foreach (var g in root.GetComponentsInChildren<UIGroupHandler>(true)) UnityEngine.Object.DestroyImmediate(g);
            foreach (var g in root.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.DestroyImmediate(g);
            foreach (var t in root.GetComponentsInChildren<UITooltip>(true)) UnityEngine.Object.DestroyImmediate(t);
            foreach (var l in root.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.DestroyImmediate(l);
            foreach (var g in root.GetComponentsInChildren<InventoryGrid>(true)) UnityEngine.Object.DestroyImmediate(g.gameObject);
            // A button survives only if its own transform is one of the kept ones. A button that
            // is merely a descendant of a kept transform is destroyed.
            foreach (var b in root.GetComponentsInChildren<Button>(true))
            {
                bool keepIt = false;
                foreach (var k in keep) if (k != null && b.transform == k) keepIt = true;
                if (!keepIt) UnityEngine.Object.DestroyImmediate(b.gameObject);
            }
            // Hint objects are gathered into a list first and destroyed afterwards, so no object
            // is destroyed while the transforms are still being scanned.
            var marks = new List<GameObject>();
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("gamepad_hint", StringComparison.Ordinal)) marks.Add(t.gameObject);
            foreach (var m in marks) UnityEngine.Object.DestroyImmediate(m);
        }

        private void Init(InventoryGui gui, GameObject root, TMP_Text title, Button takeAll, Button stackAll, Scrollbar scroll)
        {
            // The Animator is taken from the inventory GUI, not from the window, because
            // PanelsAtRest waits on the inventory's opening animation.
            _gui = gui;
            _anim = gui.GetComponent<Animator>();
            _rt = root.transform as RectTransform;
            _fade = root.GetComponent<CanvasGroup>();
            // The canvas group is what SetShown uses to hide the window while keeping it active.
            // The clone may already have one, so one is added only when missing.
            if (_fade == null) _fade = root.AddComponent<CanvasGroup>();
            _fade.interactable = true;
            // Anchoring and pivoting at the parent's top-left corner makes anchoredPosition an
            // offset from that corner, which is the form Relayout writes.
            _rt.anchorMax = _rt.anchorMin = new Vector2(0f, 1f);
            _rt.pivot = new Vector2(0f, 1f);
            _rt.sizeDelta = new Vector2(W, H);

            // widget templates: two sleeping clones of the vanilla prefabs, parked in the window's own subtree
            GameObject buttonTemplate = takeAll != null ? UnityEngine.Object.Instantiate(takeAll.gameObject, _rt, false) : null;
            if (buttonTemplate != null) { buttonTemplate.name = "button_template"; buttonTemplate.SetActive(false); }
            var textTemplate = UnityEngine.Object.Instantiate(title.gameObject, _rt, false);
            textTemplate.name = "text_template";
            textTemplate.SetActive(false);
            _kit = new UiKit(textTemplate.GetComponent<TMP_Text>(), buttonTemplate);

            // The cloned backdrops stop receiving raycasts, so pointer hits fall through to the
            // transparent catcher. As the first sibling, the catcher is drawn and hit-tested
            // beneath every other child, so a press on empty window space lands on it.
            foreach (string n in new[] { "Darken", "Bkg", "selected_frame" })
            {
                var found = _rt.Find(n);
                if (found != null) foreach (var g in found.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            }
            var catcher = UiKit.Image(_rt, "catcher", new Color(0, 0, 0, 0), true);
            UiKit.Stretch((RectTransform)catcher.transform, 0f, 0f, 0f, 0f);
            catcher.transform.SetAsFirstSibling();

            // the chosen row's brackets: only the first child stays
            var sel = _rt.Find("selected_frame");
            // The vanilla frame reappears as the gamepad focus marker. Only its first child stays
            // active, and Tick shows it only while the pad has focus on the list.
            if (sel != null)
            {
                _focusFrame = sel.gameObject;
                for (int i = 0; i < sel.childCount; i++) if (i > 0) sel.GetChild(i).gameObject.SetActive(false);
                _focusFrame.SetActive(false);
            }

            _tooltipPrefab = FindTooltipPrefab(gui);

            var origin = gui.transform;
            _popup = new Popup(_kit, origin);
            _picker = new EnchantPicker(_kit, origin);
            _tips = new CompareTooltip(_tooltipPrefab, origin);
            // Filtering and sorting by name go through Model, so queries use the same cached,
            // localized text that the rows display.
            _ctx = new QueryContext
            {
                Name = r => Model(r).Name,
                BaseName = r => Model(r).BaseName,
                EffectName = EffectName,
            };

            // header ------------------------------------------------------------------------------
            _title = title;
            // Auto-sizing lets a long owner or tier title shrink from 24 down to 15 points before
            // the ellipsis cuts it off at the fixed 300-unit width.
            _title.enableAutoSizing = true;
            _title.fontSizeMin = 15f;
            _title.fontSizeMax = 24f;
            _title.fontSize = 24f;
            _title.alignment = TextAlignmentOptions.MidlineLeft;
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            _title.overflowMode = TextOverflowModes.Ellipsis;
            _title.richText = false;
            _title.raycastTarget = false;
            UiKit.Place(_title, Pad, Margin, 300f, 36f);

            _used = _kit.Text(_rt, "used", 17f, TextAlignmentOptions.MidlineLeft, UiKit.Beige);
            UiKit.Place(_used, 320f, Margin, 160f, 36f);

            // When the vanilla button was found it is reused as is. Otherwise a flat button is
            // made with an empty handler, and Rewire replaces that handler right away.
            _upgrade = takeAll ?? _kit.Button(_rt, "upgrade", "", 17f, () => { }, false);
            Rewire(_upgrade, "upgrade", UiKit.L("$hoard_ui_upgrade"), OnUpgrade);
            UiKit.Place(_upgrade, 474f, 8f, 140f, 38f);

            _depositAll = stackAll ?? _kit.Button(_rt, "depositall", "", 17f, () => { }, false);
            Rewire(_depositAll, "depositall", UiKit.L("$hoard_ui_depositall"), OnDepositAll);
            UiKit.Place(_depositAll, 622f, 8f, 224f, 38f);

            _upgradeLine = _kit.Text(_rt, "upgradeline", Pad, TextAlignmentOptions.MidlineLeft, UiKit.Muted);
            UiKit.Place(_upgradeLine, Pad, 48f, 832f, 22f);

            _tabItems = _kit.Button(_rt, "tab_items", UiKit.L("$hoard_ui_tab_items"), 15f, () => SetTab(WindowTab.Items), false);
            _tabHistory = _kit.Button(_rt, "tab_history", UiKit.L("$hoard_ui_tab_history"), 15f, () => SetTab(WindowTab.History), false);

            _wardNote = _kit.Text(_rt, "wardnote", Pad, TextAlignmentOptions.MidlineLeft, UiKit.Warn);
            _wardNote.richText = false;
            _wardNote.enableAutoSizing = true; _wardNote.fontSizeMin = 11f; _wardNote.fontSizeMax = 14f;

            _claims = new ClaimBar(_kit, _rt, ClaimStore);

            _itemsPage = UiKit.NewRect(_rt, "items");
            _filters = new FilterBar(_kit, this, Spec, _itemsPage, Pad, 0f, 832f);

            // header cells
            _headerRow = UiKit.NewRect(_itemsPage, "headers");
            // The lambda captures col rather than i. A for-loop variable is shared across
            // iterations, so capturing i would make every header report the final index.
            for (int i = 0; i < BaseWidths.Length; i++)
            {
                var col = (UiColumn)i;
                var b = _kit.Button(_headerRow, "h" + i, UiKit.L(HeaderTokens[i]), 15f, () => OnHeader(col), false);
                UiKit.Tint(b, new Color(0, 0, 0, 0.35f));
                var lt = UiKit.Label(b);
                if (lt != null)
                {
                    lt.alignment = TextAlignmentOptions.MidlineLeft;
                    UiKit.Stretch((RectTransform)lt.transform, 6f, 1f, 2f, 1f);
                }
                _headers[i] = b;
            }

            // the list ------------------------------------------------------------------------
            _viewport = UiKit.NewRect(_itemsPage, "list");
            var vimg = _viewport.gameObject.AddComponent<Image>();
            vimg.color = new Color(0, 0, 0, 0.25f);
            vimg.raycastTarget = true;
            _viewport.gameObject.AddComponent<RectMask2D>();

            // the vanilla scrollbar moves beside the list
            if (scroll != null) scroll.transform.SetParent(_itemsPage, false);
            _scroll = scroll != null ? scroll : Popup.MakeScrollbar(_itemsPage);

            _rows = new RowList(_kit, this, _viewport, _scroll);

            _empty = _kit.Text(_viewport, "empty", 16f, TextAlignmentOptions.Center, UiKit.Muted);
            _empty.textWrappingMode = TextWrappingModes.Normal;

            _history = new HistoryTab(_kit, _rt);

            // footer
            _footer = _kit.Text(_rt, "footer", Pad, TextAlignmentOptions.MidlineLeft, UiKit.Beige);

            _status = _kit.Text(_rt, "status", Pad, TextAlignmentOptions.MidlineLeft, UiKit.Muted);

            _count = _kit.Text(_rt, "count", Pad, TextAlignmentOptions.MidlineRight, UiKit.Muted);

            // The initial layout and column widths are set before the window is deactivated. Open
            // then only needs to re-place when the player's drawer preference differs.
            PlaceList();
            ApplyColumns();
            gameObject.SetActive(false);
        }

        /// <summary>Reuses a button as ours: renamed, activated, its listeners replaced by a guarded one, and its label restyled.</summary>
        private static void Rewire(Button b, string name, string label, Action onClick)
        {
            // Assigning a new ButtonClickedEvent discards every listener, including those set in
            // the prefab's inspector, which RemoveAllListeners would leave in place. The only
            // handler left is the guarded action.
            b.gameObject.name = name;
            b.gameObject.SetActive(true);
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() => UiKit.Guard(name, onClick));
            var t = UiKit.Label(b);
            if (t != null)
            {
                t.enableAutoSizing = false;
                t.fontSize = 17f;
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.overflowMode = TextOverflowModes.Ellipsis;
                t.text = label;
            }
        }

        /// <summary>
        /// The tooltip prefab is read from the UITooltip on the player grid's slot prefab. Any
        /// failure along that chain turns hover tooltips off instead of stopping the build.
        /// </summary>
        private static GameObject FindTooltipPrefab(InventoryGui gui)
        {
            try
            {
                var slot = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
                var tip = slot != null ? slot.GetComponentInChildren<UITooltip>(true) : null;
                return tip != null ? tip.m_tooltipPrefab : null;
            }
            catch (Exception e)
            {
                Log.Warn("ui", "the item tooltip prefab wasn't found (" + Log.Innermost(e) + "); hover tooltips are off");
                return null;
            }
        }

        /// <summary>Where the list sits under the header plus the extra bands the current state needs.</summary>
        private void PlaceList()
        {
            // The header takes 74 units. Showing the tabs or the ward note adds a 30-unit band,
            // and claims add their bar height plus 6. With no bands and the drawer closed, the
            // page spans from 74 to 566 (492 units). The header row then sits 36 into the page and
            // the list starts at 64, so the list would be 428 units tall before it is rounded.
            float headerH = 74f;
            bool noted = _wardNote.text.Length > 0;
            if (_tabsShown | noted)
            {
                float noteX = Pad;
                if (_tabsShown)
                {
                    UiKit.Place(_tabItems, Pad, headerH, 104f, 26f);
                    UiKit.Place(_tabHistory, 122f, headerH, 104f, 26f);
                    noteX = 238f;
                }
                UiKit.Place(_wardNote, noteX, headerH, 846f - noteX, 26f);
                headerH += 30f;
            }
            _wardNote.gameObject.SetActive(noted);

            int nclaims = _claims.Count;
            if (nclaims > 0)
            {
                _claims.Place(Pad, headerH, 832f, nclaims);
                headerH += ClaimBar.Height(nclaims) + 6f;
            }

            // The footer line, when present, takes the 20 units above 566, and the page ends
            // there. The status line and count always sit below at 570.
            float footerTop = 566f;
            bool hasFooter = _footer.text.Length > 0;
            if (hasFooter) { UiKit.Place(_footer, Pad, 548f, 832f, 20f); footerTop -= 20f; }
            _footer.gameObject.SetActive(hasFooter);

            UiKit.Place(_itemsPage, 0f, headerH, W, footerTop - headerH);

            float innerTopFromPage = 36f + (_filters.DrawerOpen ? 76f : 0f);
            float innerLeft = Pad;
            float innerWidth = 816f;

            UiKit.Place(_headerRow, innerLeft, innerTopFromPage, innerWidth, 26f);
            float listTop = innerTopFromPage + 28f;
            float listH = (footerTop - headerH) - listTop;
            // The list height is rounded down to a whole number of rows, with a minimum of one
            // row, so no partial row shows at the bottom.
            listH = Mathf.Max(RowList.RowHeight, Mathf.Floor(listH / RowList.RowHeight) * RowList.RowHeight);
            UiKit.Place(_viewport, innerLeft, listTop, innerWidth, listH);

            if (_scroll != null)
                UiKit.Place((RectTransform)_scroll.transform, innerLeft + innerWidth + 4f, listTop, 12f, listH);

            UiKit.Place(_empty, 20f, 20f, innerWidth - 40f, 60f);
            _history.Place(Pad, headerH, W - 28f, footerTop - headerH);

            UiKit.Place(_status, Pad, 570f, 662f, 22f);
            UiKit.Place(_count, 680f, 570f, 166f, 22f);

            // The row list is refreshed with the flag set, since its viewport size may just have
            // changed.
            _rows.List.Refresh(true);
        }

        // - 2. Open / close -----------------------------------------------------------------------

        internal void Open(Player player)
        {
            // Sort order and drawer state are stored per player id and reloaded only when a
            // different character opens the window. Reopening with the same character keeps
            // whatever sort is in memory.
            var id = player.GetPlayerID();
            if (id != _prefsPlayer)
            {
                _prefsPlayer = id;
                _prefs = SortMemory.Load(id);
                Spec.Sort = _prefs.Sort;
                Spec.Reverse = _prefs.Reverse;
                _filters.RestoreDrawer(_prefs.DrawerOpen);
                PlaceList();
            }

            IsShown = true;
            // Cached row models are dropped on every opening, so each row's text is rebuilt from
            // the current session.
            _models.Clear();
            _history.ForgetLooks();
            // loading until the server has reported a capacity
            _loading = ClientSession.Capacity <= 0;
            _hover = -1; _tipId = 0; _askedId = 0;
            // Per-view ties start on the session's current view, and the tab, band key, selection
            // and hover are reset, so nothing from the previous opening carries over.
            _ties.Reset(ClientSession.View.Token, ClientSession.View.StoreId);
            _historyFor = 0;
            _historyAskedTotal = -1;
            _tab = WindowTab.Items;
            _bandKey = -1;
            ApplyTab();
            _history.List.ScrollTo(0, false);
            SetSelected(-1);
            _rows.Hovered = -1;
            ListFocused = false;
            _focusOnOpen = true;

            // The window is made active but given alpha 0. MaybeRelayout makes it visible only
            // after the panels stop moving and it has been placed.
            SetShown(false);              // hidden until the panels have been measured
            gameObject.SetActive(true);
            _gui.Show(null, 1);
            ZInput.ResetButtonStatus("Use");
            ZInput.ResetButtonStatus("JoyUse");
            _openFrame = Time.frameCount;
            _openTime = Time.unscaledTime;
            _haveLast = false;
            _settledFrame = -1;
            ElUi.ResetColors();
            _dirty = true;
            // Rebuild runs right away instead of waiting for Tick, so the first visible frame
            // already shows the rows or the loading text.
            Rebuild();
            RefreshHeader();
            Log.Debug("ui", "Hoard window open");
        }

        internal void Close(bool hideInventory)
        {
            // The early return makes repeated calls harmless. Tick, the exception handlers and
            // outside callers can all close the window.
            if (!IsShown) return;
            IsShown = false;

            // Input is released and popups are closed before the object is deactivated.
            // Preferences are saved while the filter drawer state can still be read.
            ReleaseInput();
            _popup.Close();
            _picker.Close();
            _tips.Hide();
            HideGhost();
            _ties.Drag = 0; _ties.Press = 0;
            if (ListFocused) Unfocus(false);
            SavePrefs();
            gameObject.SetActive(false);

            // The session is closed only if it is still open, so a close that the session itself
            // started does not close it again.
            if (ClientSession.IsOpen) ClientSession.Close();

            if (hideInventory && _gui != null && InventoryGui.IsVisible()) _gui.Hide();
            Log.Debug("ui", "Hoard window closed");
        }

        /// <summary>
        /// Deactivating or destroying the object lifts any input block held by the window, even
        /// when Close was not the path taken.
        /// </summary>
        private void OnDisable() { ReleaseInput(); }

        private void OnDestroy()
        {
            ReleaseInput();
            IsShown = false;
        }

        private void SavePrefs()
        {
            // Nothing is written when no player's preferences were loaded, or when sort, direction
            // and drawer state all equal the last saved values.
            if (_prefsPlayer == long.MinValue) return;
            var now = new UiPrefs { Sort = Spec.Sort, Reverse = Spec.Reverse, DrawerOpen = _filters.DrawerOpen };
            if (now.Sort == _prefs.Sort && now.Reverse == _prefs.Reverse && now.DrawerOpen == _prefs.DrawerOpen) return;
            _prefs = now;
            SortMemory.Save(_prefsPlayer, now);
        }

        // - 3. Layout: alongside the inventory, or below the player column -----------------------

        /// <summary>Recomputes the placement; <paramref name="force"/> bypasses the moved-at-all throttle.</summary>
        internal void Relayout(bool force = false)
        {
            // All boxes are expressed in the parent's local space, the same space as the parent
            // rect used as the available area.
            var par = (RectTransform)_rt.parent;
            var r = par.rect;
            var space = new UiBox(r.xMin, r.yMin, r.xMax, r.yMax);

            _playerRest = _gui.m_player.anchoredPosition;
            // The player panel is measured as the union of its visible pieces. Only when that
            // union isn't Valid is its whole rectangle used instead.
            var player = Extent(_gui.m_player, par);
            if (!player.Valid) player = Box(_gui.m_player, par);
            var chest = Box(_gui.m_container, par);

            _obstacles.Clear();
            if (_gui.m_crafting != null) Collect(_gui.m_crafting, par, _obstacles);
            if (_gui.m_info != null) Collect(_gui.m_info, par, _obstacles);

            // The configured UI scale is clamped to 0.5 to 2 before it is passed to the placement
            // logic, which returns a side (beside or below), a scale and the top-left corner.
            float factor = Mathf.Clamp(Cfg.UiScale.Value, 0.5f, 2f);
            var p = UiLogic.PlaceWindow(W, H, factor, space, player, chest, _obstacles, Margin, 8f);
            // When the new placement doesn't differ, the window goes back to its placed position.
            // This undoes the offset that MaybeRelayout added to follow the panel while it moved.
            if (!force && _hasPlaced && !p.Differs(_placed))
            {
                _rt.anchoredPosition = _placedPos;    // The same place; only the player panel's rest moved.
                return;
            }

            // The bitwise | evaluates both sides, so a side change or a forced call logs, but only
            // once a placement exists.
            if (_hasPlaced && (p.Beside != _placed.Beside) | force)
                Log.Debug("ui", $"window placed {(p.Beside ? "beside" : "below")} the inventory at scale " +
                    $"{p.Scale:0.00} (player {player}, {_obstacles.Count} obstacle(s))");

            _placed = p;
            _hasPlaced = true;
            _rt.anchorMax = _rt.anchorMin = new Vector2(0f, 1f);
            _rt.pivot = new Vector2(0f, 1f);
            // p is given in the parent's local space, while anchoredPosition is relative to the
            // parent's top-left corner. For example, with a parent rect starting at xMin -960 and
            // yMax 540 and a placement at Left -500, Top 300, the position becomes (460, -240).
            _rt.anchoredPosition = _placedPos = new Vector2(p.Left - r.xMin, p.Top - r.yMax);
            _rt.sizeDelta = new Vector2(W, H);
            _rt.localScale = new Vector3(p.Scale, p.Scale, 1f);
            // Clearing the tooltip id makes UpdateTooltip show the tooltip again at the new
            // position and scale.
            _tipId = 0;
        }

        /// <summary>While the inventory panels move, a placed window follows the player panel and an unplaced one stays hidden.
        /// Once the panels rest the window is measured and placed, then re-measured every 10 frames.</summary>
        private void MaybeRelayout()
        {
            // This runs in LateUpdate, after the inventory has moved its panels for the frame.
            // Each call also samples the panel positions through PanelsAtRest.
            int frame = Time.frameCount;
            if (!PanelsAtRest())
            {
                _settledFrame = -1;
                if (_hasPlaced)
                    _rt.anchoredPosition = _placedPos + (_gui.m_player.anchoredPosition - _playerRest);
                SetShown(_hasPlaced);
                return;
            }
            // After the panels have settled at frame 100, the window is measured on frames 100 to
            // 130. From frame 131, measuring happens only when the frame reaches
            // _nextMeasureFrame, which gives frames 140, 150 and so on.
            if (_settledFrame < 0)
            {
                _settledFrame = frame;
                _nextMeasureFrame = frame; // at once
                Log.Debug("ui", $"inventory panels at rest {frame - _openFrame} frame(s) after opening");
            }
            if (frame - _settledFrame > 30 && frame < _nextMeasureFrame)
                return;             // after 30 settled frames, measure only every 10 frames
            _nextMeasureFrame = frame + 10;
            Relayout();
            SetShown(true);
        }

        /// <summary>True once the panels have held their positions for a frame and the animator (if any is running) has
        /// finished; always true two seconds after opening.</summary>
        private bool PanelsAtRest()
        {
            // The positions are always recorded before any early return, so the next call compares
            // against this frame's values.
            Vector2 p = _gui.m_player.anchoredPosition;
            Vector2 c = _gui.m_crafting != null ? _gui.m_crafting.anchoredPosition : new Vector2();
            Vector2 i = _gui.m_info != null ? _gui.m_info.anchoredPosition : new Vector2();
            bool held = _haveLast && p == _lastPlayer && c == _lastCrafting && i == _lastInfo;
            _lastPlayer = p; _lastCrafting = c; _lastInfo = i; _haveLast = true;

            // After two seconds the panels count as at rest, whatever the positions or the
            // animator report, so the window cannot stay hidden indefinitely.
            if (Time.unscaledTime - _openTime > 2f) return true;
            if (!held) return false;
            if (_anim == null || !_anim.isActiveAndEnabled) return true;
            // The animator has finished when layer 0 is not blending between states and its
            // current state's normalized time has reached 1.
            return !_anim.IsInTransition(0) && _anim.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f;
        }

        /// <summary>Shows or hides the window through its canvas group's alpha and raycast blocking.</summary>
        private void SetShown(bool on)
        {
            // Alpha is used rather than SetActive because an inactive object gets no Update or
            // LateUpdate calls, and the window must keep ticking to measure the panels while
            // hidden. Turning off raycast blocking also lets clicks pass through the hidden
            // window.
            float a = on ? 1f : 0f;
            if (_fade.alpha == a) return;
            _fade.alpha = a;
            _fade.blocksRaycasts = on;
        }

        /// <summary>A rectangle's bounds in the local coordinates of <paramref name="space"/>.</summary>
        private UiBox Box(RectTransform rt, RectTransform space)
        {
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so indices 0
            // and 2 are opposite corners. Taking the min and max of each axis keeps the box
            // ordered even when a transform flips an axis.
            rt.GetWorldCorners(_corners);
            var lo = space.InverseTransformPoint(_corners[0]);
            var hi = space.InverseTransformPoint(_corners[2]);
            return new UiBox(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y), Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
        }

        /// <summary>
        /// Unions the boxes of all visible pieces under the root, starting from an empty UiBox.
        /// </summary>
        private UiBox Extent(RectTransform root, RectTransform space)
        {
            _scratch.Clear();
            Collect(root, space, _scratch);
            var box = new UiBox();
            foreach (var b in _scratch) box = box.Union(b);
            return box;
        }

        /// <summary>Every visible rectangle under <paramref name="t"/> - the panel reads as a frame of separate bars.</summary>
        private void Collect(Transform t, RectTransform space, List<UiBox> into)
        {
            // Inactive subtrees, dimming and frame overlays, the container panel and any object
            // named with the hoard_ prefix are skipped. The prefix covers the window itself and
            // the drag ghost, so the window never treats itself as an obstacle.
            if (!t.gameObject.activeInHierarchy) return;
            string n = t.name;
            if (n == "Darken" || n == "selected_frame" || n.StartsWith("hoard_", StringComparison.Ordinal)) return;
            // the container panel is skipped: it is not an obstacle to the window
            if (_gui.m_container != null && t == _gui.m_container.transform) return;

            if (t is RectTransform rt)
            {
                // A masked node counts as one box and its children are not visited, since they are
                // clipped to it. A Graphic whose alpha is 0.02 or less is not counted, but its
                // children still are.
                bool masked = t.GetComponent<RectMask2D>() != null || t.GetComponent<Mask>() != null;
                var g = t.GetComponent<Graphic>();
                if (masked || (g != null && g.enabled && g.color.a > 0.02f))
                {
                    var box = Box(rt, space);
                    if (box.Valid) into.Add(box);
                }
                if (masked) return;
            }
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), space, into);
        }

        // - 4. The update cycle ------------------------------------------------------------------

        private void Update()
        {
            // Any exception in the frame's work closes the window without hiding the inventory,
            // instead of throwing again on every frame.
            if (!IsShown) return;
            try { Tick(); }
            catch (Exception e)
            {
                Log.Warn("ui", $"the Hoard window threw {Log.Innermost(e)}; closing it");
                Close(false);
            }
        }

        /// <summary>
        /// The same guard for the layout pass. _gui is checked here as well, because MaybeRelayout
        /// reads the inventory panels directly.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsShown || _gui == null) return;
            try { MaybeRelayout(); }
            catch (Exception e)
            {
                Log.Warn("ui", $"the Hoard window threw {Log.Innermost(e)}; closing it");
                Close(false);
            }
        }

        private void Tick()
        {
            // The window closes itself whenever the inventory is hidden, a vanilla container
            // opens, the vault object is gone or invalid, or the player has moved beyond the
            // access range.
            if (_gui == null || Player.m_localPlayer == null || !InventoryGui.IsVisible()) { Close(false); return; }
            if (_gui.IsContainerOpen()) { Close(false); return; }

            var vault = ClientSession.Vault;
            if (vault == null || !vault || !vault.IsValid() ||
                Vector3.Distance(Player.m_localPlayer.transform.position, vault.transform.position) > Cfg.AccessRange.Value)
            { Close(false); return; }

            // The header, which also updates the tabs, ward note, footer and claim bar through
            // UpdateView, refreshes every half second instead of every frame.
            if (Time.unscaledTime >= _nextSlow) { _nextSlow = Time.unscaledTime + 0.5f; RefreshHeader(); }
            if (_dirty) Rebuild();
            if (_tab == WindowTab.History && ClientSession.View.HistoryTotal != _historyAskedTotal) AskHistory(false);

            _popup.Tick();
            _picker.Tick();
            // The list, history and claim bar are ticked only while no popup or picker is open.
            if (!_popup.IsOpen && !_picker.IsOpen) { _rows.List.Tick(3); _history.Tick(); _claims.Tick(); }

            UpdateInput();
            UpdateHover();
            UpdateTooltip();
            UpdateStatus();

            // The focus brackets show only while the gamepad is exclusive and the list has focus.
            // SetActive is called only when that state changes.
            if (_focusFrame != null)
            {
                bool pad = ListFocused && ZInput.IsExclusiveGamepadActive();
                if (_focusFrame.activeSelf != pad) _focusFrame.SetActive(pad);
            }
        }

        internal void MarkDirty() { _dirty = true; }

        /// <summary>The session's view changed: what was tied to the old view is dropped, and the header and the history
        /// are refreshed.</summary>
        internal void OnViewChanged()
        {
            // Does nothing while the window is closed, because Open resets the ties to the current
            // view anyway.
            if (!IsShown) return;

            var view = ClientSession.View;
            // Show reports how the new view relates to the old one. A different view also cancels
            // an inventory drag in progress and tells the player. Any change other than Same drops
            // the tied selection, ghost and tooltip.
            var shift = _ties.Show(view.Token, view.StoreId);
            if (shift != ViewShift.Same) DropTied(shift == ViewShift.Other);
            if (shift == ViewShift.Other) Message("$hoard_ui_viewchanged");

            _historyFor = 0;
            _historyAskedTotal = -1;
            _dirty = true;
            RefreshHeader();
            _history.List.ScrollTo(0, false);
            // Clearing _historyFor marks the shown history as stale until the new view's history
            // arrives. The history tab is redrawn at once and asks again, skipping the throttle.
            if (_tab == WindowTab.History) { RenderHistory(); AskHistory(true); }
        }

        /// <summary>Hides the ghost and the tooltip and clears the selection; a deposit being dragged from the player's
        /// inventory is cancelled when asked.</summary>
        private void DropTied(bool cancelDeposit)
        {
            // _rows.Selected is set directly, so _ties.Selected keeps whatever the view change
            // left in it.
            HideGhost();
            _tips.Hide();
            _tipId = 0; _askedId = 0;
            _rows.Selected = -1;
            var p = Player.m_localPlayer;
            // Only an item being dragged out of the player's own inventory is cancelled. A drag
            // from any other inventory is left alone.
            bool mid = cancelDeposit && _gui != null && p != null && GuiBinds.Dragging(_gui) &&
                       ReferenceEquals(GuiBinds.DragInventory(_gui), p.GetInventory());
            if (mid) GuiBinds.ClearDrag(_gui);
            Log.Debug("ui", $"the window now shows view {_ties.Token:x} (store {_ties.StoreId}): its drag, press" +
                $" and selection were dropped{(mid ? ", and a deposit being dragged was cancelled" : "")}");
        }

        /// <summary>New history arrived: its view is remembered and the tab is redrawn when shown.</summary>
        internal void OnHistoryChanged()
        {
            // Remembers which view token the history belongs to, so RenderHistory can tell current
            // history from stale history.
            if (!IsShown) return;
            _historyFor = ClientSession.View.Token;
            if (_tab == WindowTab.History) RenderHistory();
        }

        /// <summary>The ward settings changed: the header is refreshed and the history is asked for again when its tab is shown.</summary>
        internal void OnWardSettingChanged()
        {
            if (!IsShown) return;
            RefreshHeader();
            if (_tab == WindowTab.History) AskHistory(true);
        }

        /// <summary>
        /// TabFor may refuse the history tab when the ward's history length allows none. The result
        /// is then Items, and nothing happens if that is already the shown tab.
        /// </summary>
        private void SetTab(WindowTab want)
        {
            var tab = UiLogic.TabFor(want, Cfg.WardSettingsNow().HistoryLength);
            if (tab == _tab) return;
            _tab = tab;
            ApplyTab();
            if (tab == WindowTab.History) AskHistory(true);
        }

        /// <summary>Shows the items page or the history page; leaving the items drops the drag, tooltip and popups.</summary>
        private void ApplyTab()
        {
            // The items page is toggled only on a change. The history tab and the item count
            // follow the same choice.
            bool items = _tab == WindowTab.Items;
            if (_itemsPage.gameObject.activeSelf != items) _itemsPage.gameObject.SetActive(items);
            _history.SetShown(!items);
            _count.gameObject.SetActive(items);
            if (!items)
            {
                HideGhost();
                // Leaving the items page drops the drag, the press, the tooltip and both popups,
                // since none of them can be used on the history page.
                _ties.Drag = 0; _ties.Press = 0;
                _tips.Hide();
                _tipId = 0;
                _popup.Close();
                _picker.Close();
                RenderHistory();
            }
            RenderTabs();
            // Setting the status time to 0 makes the next Tick rewrite the status line for the new
            // tab.
            _nextStatus = 0f;
        }

        /// <summary>The tab buttons are shown only when the history tab is available; their styling is redone when the tab changes.</summary>
        private void RenderTabs()
        {
            // Visibility follows _tabsShown on every call. Restyling happens only when the current
            // tab differs from the one last styled.
            if (_tabItems.gameObject.activeSelf != _tabsShown) _tabItems.gameObject.SetActive(_tabsShown);
            if (_tabHistory.gameObject.activeSelf != _tabsShown) _tabHistory.gameObject.SetActive(_tabsShown);
            if (_styledTab == _tab) return;
            _styledTab = _tab;
            StyleTab(_tabItems, _tab == WindowTab.Items);
            StyleTab(_tabHistory, _tab == WindowTab.History);
        }

        private static void StyleTab(Button b, bool on)
        {
            UiKit.Tint(b, on ? new Color(0.45f, 0.33f, 0.16f, 0.95f) : new Color(0.16f, 0.14f, 0.12f, 0.85f));
            var t = UiKit.Label(b);
            if (t != null) t.color = on ? UiKit.Orange : UiKit.Muted;
        }

        private void RenderHistory()
        {
            // The history is marked stale when there is no view or when it was received for a
            // different view token.
            var view = ClientSession.View;
            _history.Show(ClientSession.History, view.Token == 0 || _historyFor != view.Token);
        }

        /// <summary>Asks the server for the history while its tab is shown - at most once a second unless forced.</summary>
        private void AskHistory(bool force)
        {
            // Nothing is requested without a view or off the history tab. The total is stored so
            // that Tick asks again only once the view's HistoryTotal changes.
            var view = ClientSession.View;
            if (_tab != WindowTab.History || view.Token == 0) return;
            if (!force && Time.unscaledTime - _historyAskedAt < 1f) return;
            _historyAskedAt = Time.unscaledTime;
            _historyAskedTotal = view.HistoryTotal;
            ClientSession.RequestHistory();
        }

        /// <summary>Refreshes the tabs, the ward warning, the footer and the claim bar from the current view and ward settings.</summary>
        private void UpdateView()
        {
            // Reads the ward settings once per call, so the tab check, warning, footer and claim
            // bar all use the same values.
            var view = ClientSession.View;
            var settings = Cfg.WardSettingsNow();

            _tabsShown = UiLogic.HistoryTabShown(settings.HistoryLength);
            // When the settings no longer allow the current tab, the window falls back to the
            // items page.
            if (UiLogic.TabFor(_tab, settings.HistoryLength) != _tab) { _tab = WindowTab.Items; ApplyTab(); }

            string warning = UiLogic.WardOffWarning(view.Kind, view.WardOff, settings.OffWardAccess, view.OwnerName, UiKit.L);
            if (_wardNote.text != warning) _wardNote.text = warning;
            string footer = view.Token != 0 ? UiLogic.WardFooter(view.Kind, settings.UnwardedHoards, UiKit.L) : "";
            if (_footer.text != footer) _footer.text = footer;

            var source = ClientSession.Claimable;
            // The claim order is recomputed only when the session returns a different list object.
            if (!ReferenceEquals(source, _claimSource)) { _claimSource = source; _claimList = UiLogic.ClaimOrder(source); }
            _claimState = UiLogic.ClaimBar(view.Token != 0, view.Kind, view.StoreId, _claimList.Count, ClientSession.Claiming);
            int claimCount = _claimState == ClaimBarState.Hidden ? 0 : _claimList.Count;
            // The claim selection is clamped to the visible claims. With none it becomes -1, which
            // means a row is selected rather than a claim.
            if (_ties.ClaimSelected >= claimCount) _ties.ClaimSelected = claimCount - 1;
            _claims.Show(_claimState, _claimList, ListFocused && _tab == WindowTab.Items && ZInput.IsExclusiveGamepadActive() ? _ties.ClaimSelected : -1);

            // the bands around the list; a change lays the list out again
            int key = (_tabsShown ? 1 : 0) | (warning.Length > 0 ? 2 : 0) | (footer.Length > 0 ? 4 : 0) | (Math.Min(claimCount, 4) << 3);
            if (key != _bandKey) { _bandKey = key; PlaceList(); }

            RenderTabs();
        }

        /// <summary>Claims a store from the claim bar when claiming is ready.</summary>
        private void ClaimStore(uint storeId)
        {
            // The claim bar calls this with a store id. Clicks are ignored unless the bar's state
            // is Ready and the id is non-zero, and the bar is refreshed right away instead of
            // waiting for the next header tick.
            if (_claimState != ClaimBarState.Ready || storeId == 0) return;
            ClientSession.Claim(storeId);
            UpdateView();
        }

        /// <summary>
        /// The relayout is forced only after the panels have settled once. Before that,
        /// MaybeRelayout places the window with the new settings anyway.
        /// </summary>
        internal void OnSettingsChanged()
        {
            if (!IsShown) return;
            if (_settledFrame >= 0) Relayout(force: true);
            _tipId = 0;
            _tips.Hide();
        }

        // - Rebuilding the row set ---------------------------------------------------------------

        private void Rebuild()
        {
            // The flag is cleared first, so a MarkDirty raised during the rebuild schedules
            // another one.
            _dirty = false;
            var server = ClientSession.Rows;
            if (_loading && ClientSession.Capacity > 0) _loading = false;

            _all.Clear();
            _serverRows.Clear();
            foreach (var r in server)
            {
                _serverRows[r.ItemId] = r;
                // A drift-corrected client row replaces the server row, while _serverRows still
                // keeps the server's own row for actions and later checks.
                _all.Add(_clientRows.TryGetValue(r.ItemId, out var fixedRow) ? fixedRow : r);
            }

            // The caches are pruned after _serverRows is rebuilt, so an item that has left the
            // store loses its model, detail and corrected row.
            Prune(_models);
            Prune(_items);
            Prune(_clientRows);

            // Availability is computed from all rows, not from the filtered ones, so filter
            // choices and column visibility don't depend on the current filter.
            _avail = Query.Available(_all, null);
            _shown = Query.Run(_all, Spec, _ctx);

            int sel = _rows.Selected;
            _rows.SetRows(_shown, Model, ClientSession.IsTaking);
            // The selection follows the same item id across the rebuild when it is still shown.
            // Otherwise Reselect picks an index from the old one and the new count.
            SetSelected(UiLogic.Reselect(sel, _ties.Selected != 0 ? _rows.IndexOf(_ties.Selected) : -1, _shown.Count));
            if (ListFocused && _rows.Selected >= 0) _rows.List.Show(_rows.Selected);

            _rows.Refresh();
            _filters.Render();
            ApplyColumns();
            RenderHeaders();

            // The empty message has three cases: no rows while loading, no rows loaded, or rows
            // loaded but none matching the filters. It is hidden when empty.
            if (_all.Count == 0) _empty.text = _loading ? UiKit.L("$hoard_ui_loading") : UiKit.L("$hoard_ui_empty");
            else _empty.text = _shown.Count == 0 ? UiKit.L("$hoard_ui_nomatch") : "";
            _empty.gameObject.SetActive(_empty.text.Length > 0);

            _count.text = UiLogic.Fill(UiKit.L("$hoard_ui_count"),
                _shown.Count.ToString(CultureInfo.InvariantCulture),
                _all.Count.ToString(CultureInfo.InvariantCulture));
            RefreshHeader();
        }

        /// <summary>
        /// Stale keys are collected first and removed afterwards, because a Dictionary throws when
        /// it is changed during enumeration. The list is allocated only when some key is stale.
        /// </summary>
        private void Prune<T>(Dictionary<ulong, T> d)
        {
            if (d.Count == 0) return;
            List<ulong> stale = null;
            foreach (var k in d.Keys)
                if (!_serverRows.ContainsKey(k))
                    (stale ?? (stale = new List<ulong>())).Add(k);
            if (stale != null) foreach (var k in stale) d.Remove(k);
        }

        // - Row models (the display text of each row, cached) -------------------------------------

        private string EffectName(string type)
        {
            // Effect names are cached by type string after the first lookup through ElBridge.
            if (_effectNames.TryGetValue(type, out var n)) return n;
            n = ElBridge.EffectName(type);
            _effectNames[type] = n;
            return n;
        }

        internal static string TypeName(string type)
        {
            // Returns empty for a null or empty type. When the type's token has no translation,
            // the default effect-name form of the type is used instead.
            if (string.IsNullOrEmpty(type)) return "";
            return UiKit.TryLocalize(UiLogic.TypeToken(type)) ?? Query.DefaultEffectName(type);
        }

        internal static string BiomeName(string biome)
        {
            // An empty biome reads as unclassified and "none" has its own text. Other biomes use a
            // localized token, or a key-based fallback when there is no token or translation.
            if (biome.Length == 0) return UiKit.L("$hoard_unclassified");
            if (biome == "none") return UiKit.L("$hoard_biome_none");
            string token = UiLogic.BiomeToken(biome);
            return (token != null ? UiKit.TryLocalize(token) : null) ?? UiLogic.KeyFallback(biome);
        }

        private RowModel Model(Row r)
        {
            // Each model is built once per item id and cached until Open clears the cache, Prune
            // drops it, or a drift correction removes it.
            if (_models.TryGetValue(r.ItemId, out var m)) return m;
            m = new RowModel();

            ItemDrop prefab = null;
            try
            {
                // A lookup that throws is only logged. The prefab stays null, and the row is then
                // marked Unknown.
                var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(r.PrefabHash) : null;
                prefab = pf != null ? pf.GetComponent<ItemDrop>() : null;
                if (pf != null) m.Prefab = pf.name;
                if (prefab != null)
                {
                    m.BaseName = UiKit.L(prefab.m_itemData.m_shared.m_name);
                    var icons = prefab.m_itemData.m_shared.m_icons;
                    m.Icon = icons != null && icons.Length > 0 ? icons[0] : null;
                }
            }
            catch (Exception e)
            {
                Log.Debug("ui", $"row {r.ItemId}: prefab lookup threw {Log.Innermost(e)}");
            }

            // A row is unknown when the server flags it or when no item prefab exists for its
            // hash. Unknown rows show a generic name in the muted colour and cannot be taken or
            // dragged.
            m.Unknown = (r.Flags & RowFlags.Unknown) != 0 || prefab == null;
            if (m.Prefab.Length == 0) m.Prefab = "prefab" + r.PrefabHash.ToString(CultureInfo.InvariantCulture);
            m.Name = m.Unknown ? UiKit.L("$hoard_unknown_item") : (r.DisplayName.Length > 0 ? UiKit.L(r.DisplayName) : m.BaseName);
            m.NameColor = m.Unknown ? UiKit.Muted : ElUi.RarityColor(r.Rarity);

            string type = TypeName(r.Type), biome = r.Biome.Length > 0 ? BiomeName(r.Biome) : "";
            // Type and biome are joined with a middle dot only when both are present. For example,
            // "Sword" and a biome give "Sword · biome", and either one alone is shown by itself.
            m.Type = type.Length > 0 && biome.Length > 0 ? type + " · " + biome : type + biome;

            var ms = Query.DefaultMainStat(r);
            // The main-stat column stays unset when the row has no default main stat or lacks a
            // value for it.
            if (ms.HasValue && r.Has(ms.Value))
                m.Main = UiLogic.FormatStat(ms.Value, r[ms.Value]) + " " + UiKit.L(Query.StatToken(ms.Value));

            var names = new List<string>();
            foreach (var e in r.Effects) names.Add(EffectName(e.Type));
            m.Enchants = UiLogic.ShortList(names, 3);

            string level = UiLogic.Fill(UiKit.L("$hoard_ui_level"), r.Quality.ToString(CultureInfo.InvariantCulture));
            // The upgrade column shows the level, then either the unbreakable label or the
            // durability percent. When the durability text is empty, only the level shows.
            string life = (r.Flags & RowFlags.Indestructible) != 0 ? UiKit.L("$hoard_ui_unbreakable") : UiLogic.DurabilityPercent(r);
            m.Upgrade = life.Length > 0 ? level + " · " + life : level;

            _models[r.ItemId] = m;
            return m;
        }

        // - Header text: ward, used slots, buttons, upgrade ----------------------------------------

        private void RefreshHeader()
        {
            // The title and the view-dependent bands are refreshed together, and the title is
            // assigned only when its text changed.
            var view = ClientSession.View;
            string title = UiLogic.Title(view.Token != 0, view.Kind, view.OwnerName, ClientSession.Tier, UiKit.L);
            if (_title.text != title) _title.text = title;
            UpdateView();
            _used.text = ClientSession.Capacity > 0
                ? UiLogic.Fill(UiKit.L("$hoard_ui_used"), ClientSession.Used.ToString(CultureInfo.InvariantCulture),
                    ClientSession.Capacity.ToString(CultureInfo.InvariantCulture))
                : "";

            // Deposit-all is usable only when puts are allowed, the session is ready and no
            // deposit is in flight. UpdateStatus repeats this check on its faster 0.2-second
            // cycle.
            _depositAll.interactable = ClientSession.PutsAllowed && ClientSession.Ready && ClientSession.Depositing == 0;

            UpgradeInfo up;
            // A failure while reading the upgrade state is shown as the reason line instead of
            // breaking the header refresh.
            try { up = ClientSession.GetUpgradeInfo() ?? new UpgradeInfo(); }
            catch (Exception e) { up = new UpgradeInfo { Reason = Log.Innermost(e) }; }
            _upgrade.interactable = up.CanUpgrade;
            _upgradeLine.text = UpgradeText(up);
        }

        private static string UpgradeText(UpgradeInfo info)
        {
            var bits = new List<string>();
            // Next-tier details appear only when a higher tier exists. Without one, the max-tier
            // text appears, unless a reason is going to be shown instead.
            if (info.NextTier > ClientSession.Tier)
            {
                bits.Add(UiLogic.Fill(UiKit.L("$hoard_ui_next"),
                    info.NextTier.ToString(CultureInfo.InvariantCulture), info.NextSlots.ToString(CultureInfo.InvariantCulture)));

                if (!string.IsNullOrEmpty(info.Gate) && !info.GateMet)
                {
                    // A gate name starting with "$" is localized when possible. Otherwise the gate
                    // key's fallback form is shown.
                    string gate = info.GateName.StartsWith("$", StringComparison.Ordinal)
                        ? (UiKit.TryLocalize(info.GateName) ?? UiLogic.KeyFallback(info.Gate))
                        : UiLogic.KeyFallback(info.Gate);
                    bits.Add("<color=#ff8c5a>" + UiLogic.Fill(UiKit.L("$hoard_ui_needs"), gate) + "</color>");
                }

                var parts = new List<string>();
                IReadOnlyList<Cost> cost = info.Cost ?? Array.Empty<Cost>();
                for (int i = 0; i < cost.Count; i++)
                {
                    Cost c = cost[i];
                    // Missing entries in Have count as 0 and a negative count shows as "?". For
                    // example, a cost of 10 with 4 held renders as "name 4/10" with the fraction
                    // coloured, and 10 or more held renders without colour.
                    int have = info.Have != null && i < info.Have.Count ? info.Have[i] : 0;
                    var ip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(c.Prefab) : null;
                    var item = ip != null ? ip.GetComponent<ItemDrop>() : null;
                    string name = item != null ? UiKit.L(item.m_itemData.m_shared.m_name) : c.Prefab;
                    string frac = have < 0 ? $"?/{c.Amount}" : $"{have}/{c.Amount}";
                    parts.Add(have >= c.Amount ? name + " " + frac : name + " <color=#ff8c5a>" + frac + "</color>");
                }
                if (parts.Count > 0) bits.Add(string.Join(", ", parts.ToArray()));
            }
            else if (string.IsNullOrEmpty(info.Reason)) bits.Add(UiKit.L("$hoard_ui_maxtier"));

            if (!string.IsNullOrEmpty(info.Reason)) bits.Add("<color=#ffb070>" + UiKit.L(info.Reason) + "</color>");
            return string.Join("  ·  ", bits.ToArray());
        }

        private void ApplyColumns()
        {
            // Before any row has loaded, every column is shown. Afterwards the type, main-stat and
            // enchantment columns show only when some row can fill them.
            bool anyLoaded = _all.Count > 0;
            var present = new[]
            {
                true,
                !anyLoaded || _avail.Types.Count > 0 || _avail.Biomes.Count > 0,
                !anyLoaded || _avail.Has(Stat.DamageTotal) || _avail.Has(Stat.Armor) || _avail.Has(Stat.BlockPower),
                !anyLoaded || _avail.Effects,
                true,
            };
            var starts = new float[BaseWidths.Length];
            var sizes = new float[BaseWidths.Length];
            // The widths of hidden columns are added to the name column. With type and main-stat
            // hidden, 250 units move over: the widths become 550, 0, 0, 170, 96 and the starts 0,
            // 550, 550, 550, 720, still 816 in total.
            float missing = 0f;
            for (int i = 1; i < BaseWidths.Length; i++) if (!present[i]) missing += BaseWidths[i];
            float x = 0f;
            for (int i = 0; i < BaseWidths.Length; i++)
            {
                sizes[i] = present[i] ? BaseWidths[i] + (i == 0 ? missing : 0f) : 0f;
                starts[i] = x;
                x += sizes[i];
                _headers[i].gameObject.SetActive(present[i]);
                // Each header is drawn 2 units narrower than its column, which leaves a gap
                // between neighbouring cells.
                if (present[i]) UiKit.Place(_headers[i], starts[i], 0f, sizes[i] - 2f, 26f);
            }
            _rows.SetColumns(starts, sizes, present);
        }

        private void RenderHeaders()
        {
            // Only the column that the current sort maps to gets the arrow and the orange colour.
            // "^" marks ascending and "v" descending.
            var marked = UiLogic.ColumnOf(Spec.Sort);
            for (int i = 0; i < _headers.Length; i++)
            {
                var l = UiKit.Label(_headers[i]);
                if (l == null) continue;
                bool on = marked == (UiColumn)i;
                string word = UiKit.L(HeaderTokens[i]) + (on ? (UiLogic.Ascending(Spec.Sort, Spec.Reverse) ? "  ^" : "  v") : "");
                l.text = word;
                l.color = on ? UiKit.Orange : UiKit.Beige;
            }
        }

        // - The status line: the most actionable reason not to use the window --------------------

        private float _nextStatus;

        private void UpdateStatus()
        {
            // The status line is recomputed at most every 0.2 seconds, unless ApplyTab resets the
            // timer.
            if (Time.unscaledTime < _nextStatus) return;
            _nextStatus = Time.unscaledTime + 0.2f;

            string text;
            var color = UiKit.Muted;
            int held = ClientSession.HeldGrants, dep = ClientSession.Depositing;
            // The first matching case wins: not ready, loading, held grants, puts not allowed,
            // deposits in flight. Only when none applies is an input hint shown, for the mouse or
            // for the gamepad.
            if (!ClientSession.Ready) text = UiKit.L("$hoard_notready");
            else if (_loading) text = UiKit.L("$hoard_ui_loading");
            else if (held > 0)
            {
                text = UiLogic.Fill(UiKit.L("$hoard_ui_held"), held.ToString(CultureInfo.InvariantCulture));
                color = UiKit.Warn;
            }
            else if (!ClientSession.PutsAllowed)
            {
                text = UiKit.L("$hoard_put_nosave");
                color = UiKit.Warn;
            }
            else if (dep > 0)
            {
                text = UiLogic.Fill(UiKit.L("$hoard_ui_depositing"), dep.ToString(CultureInfo.InvariantCulture));
                color = UiKit.Beige;
            }
            else if (!ZInput.IsExclusiveGamepadActive()) text = _tab == WindowTab.Items ? UiKit.L("$hoard_ui_hint") : "";
            else text = ListFocused ? PadHints() : UiKit.L("$KEY_TabLeft") + " " + UiKit.L("$hoard_ui_pad_list");

            // The text is replaced only when it changed, but the colour is set each time.
            if (_status.text != text) _status.text = text;
            _status.color = color;

            bool canDepositAll = ClientSession.PutsAllowed && ClientSession.Ready && dep == 0;
            if (_depositAll.interactable != canDepositAll) _depositAll.interactable = canDepositAll;
        }

        private string PadHints()
        {
            // With tabs, the left tab button switches pages and the right one switches panels.
            // Without tabs, both buttons are listed as switching panels.
            string tabs = _tabsShown
                ? UiKit.L("$KEY_TabLeft") + " " + UiKit.L(_tab == WindowTab.Items ? "$hoard_ui_tab_history" : "$hoard_ui_tab_items") +
                  "   " + UiKit.L("$KEY_TabRight") + " " + UiKit.L("$hoard_ui_pad_switch")
                : UiKit.L("$KEY_TabLeft") + "/" + UiKit.L("$KEY_TabRight") + " " + UiKit.L("$hoard_ui_pad_switch");
            string close = UiKit.L("$KEY_ButtonB") + " " + UiKit.L("$hoard_ui_pad_close");
            // On the history page only the tab and close hints apply. On the items page the A hint
            // reads claim when a claim is selected and take otherwise.
            if (_tab == WindowTab.History) return tabs + "   " + close;
            string take = UiKit.L(_ties.ClaimSelected >= 0 ? "$hoard_claim_button" : "$hoard_ui_pad_take");
            return UiKit.L("$KEY_ButtonA") + " " + take + "   " + UiKit.L("$KEY_ButtonX") + " " + UiKit.L("$hoard_ui_pad_deposit") +
                   "   " + UiKit.L("$KEY_ButtonY") + " " + UiKit.L("$hoard_ui_pad_sort") + "   " + tabs + "   " + close;
        }

        // - Input blocking, hover and tooltips ----------------------------------------------------

        /// <summary>Game input is blocked while a popup, the picker or a filter field has focus, and for one frame after.</summary>
        private void UpdateInput()
        {
            // The block holds for one frame after its cause ends. A field focused on frame 49
            // keeps input blocked through frame 50, and input is released on frame 51.
            bool block = _popup.IsOpen || _picker.IsOpen;
            if (!block)
                foreach (var f in _filters.Inputs())
                    if (f != null && f.isFocused) block = true;
            if (block) _holdUntilFrame = Time.frameCount + 1;
            else if (_blocking && Time.frameCount <= _holdUntilFrame) block = true;
            // BlockInput is called only when the state changes, so blocks are not stacked frame
            // after frame.
            if (block == _blocking) return;
            _blocking = block;
            GUIManager.BlockInput(block);
        }

        /// <summary>Lifts the input block; OnDisable and OnDestroy call it too, so no close path leaves the input blocked.</summary>
        private void ReleaseInput()
        {
            // A failure in the release is logged and swallowed, so Close, OnDisable and OnDestroy
            // can continue after it.
            if (!_blocking) return;
            _blocking = false;
            try
            {
                GUIManager.BlockInput(false);
            }
            catch (Exception e) { Log.Warn("ui", "releasing the input block threw " + Log.Innermost(e)); }
        }

        private void UpdateHover()
        {
            // Hover tracks the mouse only when the pad doesn't have focus on the list and no popup
            // or picker is open. Otherwise it is -1.
            int index = !ListFocused && ZInput.IsMouseActive() && !_popup.IsOpen && !_picker.IsOpen ? _rows.IndexUnderPointer() : -1;
            if (index == _hover) return;
            _hover = index;
            // A hover change restarts the tooltip delay and redraws the rows with the new
            // highlight.
            _hoverSince = Time.unscaledTime;
            _rows.Hovered = index;
            _rows.Refresh();
        }

        private void UpdateTooltip()
        {
            // The tooltip follows the selected row under gamepad focus and the hovered row
            // otherwise. Off the items page there is none.
            int index = _tab != WindowTab.Items ? -1 : ListFocused ? _rows.Selected : _hover;
            var r = _ties.Drag == 0 && !GuiBinds.Dragging(_gui) && !_popup.IsOpen && !_picker.IsOpen ? _rows.RowAt(index) : null;
            if (r == null || Model(r).Unknown)
            {
                if (_tipId != 0 || _tips.Shown) { _tips.Hide(); _tipId = 0; }
                return;
            }
            if (r.ItemId == _tipId) return;
            // A mouse hover must last 0.12 seconds before a tooltip or a detail request. Gamepad
            // selection shows the tooltip at once.
            if (!ListFocused && Time.unscaledTime - _hoverSince < 0.12f) return;

            if (_items.TryGetValue(r.ItemId, out var item)) { ShowTip(r.ItemId, index, item); return; }
            // Only one detail request per item is outstanding. The reply arrives in OnDetail.
            if (_askedId == r.ItemId) return;
            _askedId = r.ItemId;
            ClientSession.Detail(new[] { r.ItemId }, OnDetail);
        }

        private void OnDetail(ulong id, ItemDrop.ItemData item)
        {
            // The reply can come after the window is gone. Unity's == reports a destroyed
            // component as null, so the this == null test stops writes to a dead view.
            if (_askedId == id) _askedId = 0;
            if (item == null || this == null) return;
            // The detail is cached and drift-checked even when the window has closed in the
            // meantime. The tooltip shows only if the same item is still under focus.
            _items[id] = item;
            DriftCheck(id, item);
            if (!IsShown) return;
            int index = _tab != WindowTab.Items ? -1 : ListFocused ? _rows.Selected : _hover;
            var r = _rows.RowAt(index);
            if (r != null && r.ItemId == id) ShowTip(id, index, item);
        }

        private void ShowTip(ulong id, int index, ItemDrop.ItemData item)
        {
            // The slot's top-left corner (index 1 of the corners) gives the height at which the
            // tooltip lines up. When the row has no slot, the viewport is used instead.
            if (!_tips.Available) return;
            _tipId = id;
            var compared = Cfg.TooltipCompare.Value ? EquippedFor(item) : null;
            var slotRt = _rows.List.SlotFor(index);
            var corners = new Vector3[4];
            (slotRt != null ? slotRt : _viewport).GetWorldCorners(corners);
            _tips.Show(item, compared, _rt, corners[1].y);
        }

        /// <summary>What the item would replace in the player's gear, by the player's own EquipItemType rule.</summary>
        private static ItemDrop.ItemData EquippedFor(ItemDrop.ItemData item)
        {
            // Slots and item kinds are gathered in the same order as the equipped list, so the
            // index that PickCompare returns points straight into that list.
            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return null;
            var equipped = inventory.GetEquippedItems();
            var slots = new List<EquipSlot>(equipped.Count);
            var kinds = new List<int>(equipped.Count);
            foreach (var e in equipped)
            {
                slots.Add(SlotOf(e.m_shared.m_itemType));
                kinds.Add((int)e.m_shared.m_itemType);
            }
            int pick = UiLogic.PickCompare(SlotOf(item.m_shared.m_itemType), (int)item.m_shared.m_itemType, slots, kinds);
            return pick < 0 ? null : equipped[pick];
        }

        private static EquipSlot SlotOf(ItemDrop.ItemData.ItemType t)
        {
            // Every weapon kind, including bows and left-hand two-handers, maps to the one Weapon
            // slot. Unlisted kinds map to None.
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return EquipSlot.Weapon;
                case ItemDrop.ItemData.ItemType.Shield: return EquipSlot.Shield;
                case ItemDrop.ItemData.ItemType.Helmet: return EquipSlot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return EquipSlot.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return EquipSlot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return EquipSlot.Shoulder;
                case ItemDrop.ItemData.ItemType.Utility: return EquipSlot.Utility;
                case ItemDrop.ItemData.ItemType.Trinket: return EquipSlot.Trinket;
                case ItemDrop.ItemData.ItemType.Torch: return EquipSlot.Torch;
                case ItemDrop.ItemData.ItemType.Tool: return EquipSlot.Tool;
                default: return EquipSlot.None;
            }
        }

        /// <summary>Once per item, the server's row is compared with a row computed from the detail; differing stats are logged
        /// and the row is redrawn with the client's stats.</summary>
        private void DriftCheck(ulong id, ItemDrop.ItemData item)
        {
            // HashSet.Add returns false for an id already checked, so each item is compared once.
            // Unknown rows and rows no longer on the server are skipped.
            if (!DriftChecked.Add(id)) return;
            if (!_serverRows.TryGetValue(id, out var sr) || (sr.Flags & RowFlags.Unknown) != 0) return;
            Row client;
            try { client = ElBridge.ComputeRow(item); }
            catch (Exception e) { Log.Debug("row", $"drift check of item {id} skipped: {Log.Innermost(e)}"); return; }
            // Differences up to 0.001 count as equal. Each differing stat is logged, and the
            // server row with client stats replaces it in the list.
            var drift = UiLogic.Drift(sr, client, 0.001f);
            if (drift.Count == 0) return;

            string label = Model(sr).Prefab + "#" + id.ToString(CultureInfo.InvariantCulture);
            foreach (var d in drift)
                Log.Info("row", $"drift {label} {d.Stat} server={F(d.Server)} client={F(d.Client)}");
            _clientRows[id] = UiLogic.WithClientStats(sr, client);
            // The model is dropped so the row text is rebuilt from the corrected stats on the next
            // Rebuild.
            _models.Remove(id);
            _dirty = true;
        }

        /// <summary>
        /// Formats a stat for the drift log with up to three decimals, and spells out NaN and
        /// positive infinity.
        /// </summary>
        private static string F(float v) =>
            float.IsNaN(v) ? "NaN" : float.IsPositiveInfinity(v) ? "inf" : v.ToString("0.###", CultureInfo.InvariantCulture);

        // - Rows: click and drag ------------------------------------------------------------------

        public void RowEnter(int index)
        {
        }

        public void RowExit(int index)
        {
        }

        /// <summary>
        /// Each press first clears the previous press. If the cursor holds an item from the
        /// player's inventory, the press deposits it and the click and drag from this press are
        /// suppressed.
        /// </summary>
        public void RowPointerDown(int index, PointerEventData e)
        {
            _ties.Press = 0;
            _suppressClick = false;
            if (e.button != PointerEventData.InputButton.Left) return;
            if (TryDropDrag()) { e.eligibleForClick = false; _suppressClick = true; return; }
            var r = _rows.RowAt(index);
            // The press stores the item id, not the index, so a list rebuilt before the release
            // still acts on the pressed item.
            _ties.Press = r != null ? r.ItemId : 0;
        }

        public void RowClick(int index, PointerEventData e)
        {
            ulong pressed = _ties.Press;
            _ties.Press = 0;
            // A click takes the item only when it finishes a left press on a row without dragging.
            // A click from the press that dropped a held item is ignored.
            if (_suppressClick || e.button != PointerEventData.InputButton.Left || e.dragging || _ties.Drag != 0 || pressed == 0) return;
            Take(pressed);
        }

        public void RowBeginDrag(int index, PointerEventData e)
        {
            // A drag starts only from a recorded left press while the inventory itself isn't
            // dragging. It needs a known server row whose take isn't already in flight.
            if (e.button != PointerEventData.InputButton.Left || _suppressClick || _ties.Press == 0 || GuiBinds.Dragging(_gui)) return;
            if (!_serverRows.TryGetValue(_ties.Press, out var r) || Model(r).Unknown || ClientSession.IsTaking(r.ItemId)) return;

            _ties.Drag = r.ItemId;
            _ties.Press = 0;
            _tips.Hide();
            _tipId = 0;

            // The ghost shows the item's icon at the pointer and is raised to the last sibling, so
            // it draws above the inventory. Without an icon it stays invisible, but the drag still
            // runs.
            var ghost = Ghost();
            ghost.sprite = Model(r).Icon;
            ghost.enabled = ghost.sprite != null;
            ghost.transform.position = e.position;
            ghost.gameObject.SetActive(true);
            ghost.transform.SetAsLastSibling();
        }

        public void RowDrag(PointerEventData e)
        {
            // Moves the ghost with the pointer while one of this window's drags is active.
            if (_ties.Drag != 0 && _ghost != null) _ghost.transform.position = e.position;
        }

        public void RowEndDrag(int index, PointerEventData e)
        {
            // The drag state is cleared and the ghost hidden before the drop position is tested,
            // so they are reset whatever the outcome.
            ulong dragged = _ties.Drag;
            _ties.Drag = 0;
            HideGhost();
            if (dragged == 0) return;
            // only a drop on the player's panel takes the item; anywhere else the drag is simply dropped
            if (RectTransformUtility.RectangleContainsScreenPoint(_gui.m_player, e.position)) Take(dragged);
        }

        private Image Ghost()
        {
            // The ghost is created once, under the inventory GUI root, so it can move over all
            // panels. Its hoard_ prefix keeps Collect from treating it as an obstacle, and the
            // centred 64-unit box follows the pointer's position.
            if (_ghost != null) return _ghost;
            _ghost = UiKit.Image(_gui.transform, "hoard_drag", Color.white, false);
            var t = (RectTransform)_ghost.transform;
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
            t.pivot = new Vector2(0.5f, 0.5f);
            t.sizeDelta = new Vector2(64f, 64f);
            _ghost.preserveAspect = true;
            _ghost.gameObject.SetActive(false);
            return _ghost;
        }

        private void HideGhost()
        {
            if (_ghost != null) _ghost.gameObject.SetActive(false);
        }

        /// <summary>A left press on the window deposits an item held on the cursor from the player's inventory.</summary>
        public void OnPointerDown(PointerEventData e)
        {
            // Presses on empty window space reach this handler through the catcher image. The drop
            // runs under a guard, so a failure there doesn't break the event.
            if (e.button == PointerEventData.InputButton.Left) UiKit.Guard("window press", () => TryDropDrag());
        }

        // - Actions ---------------------------------------------------------------------------------

        private void Take(ulong id)
        {
            // Taking goes through the server row for the id. Unknown items are refused with a
            // message, and a second take of an item already being taken is ignored.
            if (!_serverRows.TryGetValue(id, out var r)) return;
            if (Model(r).Unknown) { Message("$hoard_refuse_unknownitem"); return; }
            if (ClientSession.IsTaking(id)) return;
            ClientSession.Take(id);
        }

        /// <summary>When the cursor holds an item from the player's own inventory, the drag is cleared and the item deposited
        /// if it is still in that inventory.</summary>
        private bool TryDropDrag()
        {
            // Only a drag from the local player's own inventory is handled. The drag is cleared
            // either way, and true is returned even when the item is no longer in the inventory
            // and nothing is deposited.
            if (_gui == null || !GuiBinds.Dragging(_gui)) return false;
            var item = GuiBinds.DragItem(_gui);
            var from = GuiBinds.DragInventory(_gui);
            var player = Player.m_localPlayer;
            if (item == null || from == null || player == null || !ReferenceEquals(from, player.GetInventory())) return false;
            GuiBinds.ClearDrag(_gui);
            if (from.ContainsItem(item)) Deposit(item);
            return true;
        }

        /// <summary>Deposits one item; an equipped item is unequipped first and worn again when the deposit's outcome says so.</summary>
        internal void Deposit(ItemDrop.ItemData item)
        {
            var p = Player.m_localPlayer;
            if (p == null || item == null) return;

            // All refusal checks (readiness, puts allowed, a drop prefab, codec ready, hoard
            // admission, room left) are combined into one message. The first refusal found is
            // shown and the deposit stops.
            var adm = ElBridge.Admission(item);
            string refusal = UiLogic.DepositRefusal(ClientSession.Ready, ClientSession.PutsAllowed, "$hoard_put_nosave",
                item.m_dropPrefab != null, ItemCodec.Ready, Admission.ForHoard(adm),
                ClientSession.Capacity, ClientSession.Used, ClientSession.Depositing);
            if (refusal != null) { Message(refusal); return; }

            // An equipped item is unequipped before being handed to the session. It is worn again
            // only when AfterDeposit says so, the item is still in the inventory and it isn't
            // already equipped.
            bool equipped = item.m_equipped || p.IsItemEquiped(item);
            if (equipped)
            {
                p.RemoveEquipAction(item);
                p.UnequipItem(item, false);
            }
            var started = ClientSession.Put(new List<ItemDrop.ItemData> { item });
            var (wearAgain, refuseText) = UiLogic.AfterDeposit(started, equipped);
            if (wearAgain && p.GetInventory().ContainsItem(item) && !p.IsItemEquiped(item)) p.EquipItem(item, false);
            if (refuseText != null) Message(refuseText);
        }

        /// <summary>The Deposit-all button: everything eligible that fits the free capacity goes in one batch; the overflow
        /// is kept back and reported.</summary>
        private void OnDepositAll()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // The checks run in order, and each failure shows its own message. A deposit already
            // in flight ends the call silently.
            if (!ClientSession.Ready) { Message("$hoard_notready"); return; }
            if (!ClientSession.PutsAllowed) { Message("$hoard_put_nosave"); return; }
            if (ClientSession.Depositing > 0) return;
            if (ClientSession.Capacity <= 0) { Message("$hoard_ui_loading"); return; }
            if (!ItemCodec.Ready) { Message("$hoard_ui_nobytes"); return; }

            var cands = DepositAll.Candidates(p);
            if (cands.Count == 0) { Message("$hoard_ui_nothing"); return; }

            // Free capacity also accounts for deposits in flight. With 12 candidates and 8 free
            // slots, the first 8 in candidate order go out and 4 are reported as not fitting.
            int free = UiLogic.FreeCapacity(ClientSession.Capacity, ClientSession.Used, ClientSession.Depositing);
            if (free <= 0) { Message("$hoard_refuse_full"); return; }
            int overflow = cands.Count - free;
            if (overflow > 0) cands = cands.GetRange(0, free);

            // the cursor is emptied before the batch goes out
            GuiBinds.ClearDrag(_gui);
            var start = ClientSession.Put(cands, true);
            Log.Info("ui", $"Deposit all: {cands.Count} item(s) {(start == PutStart.Held ? "held (the deposit hold)" : start == PutStart.Sent ? "sent" : "not sent")}" +
                (overflow > 0 ? $", {overflow} didn't fit" : ""));
            if (overflow > 0) Message(UiLogic.Fill(UiKit.L("$hoard_ui_didntfit"), overflow.ToString(CultureInfo.InvariantCulture)));
            else if (start == PutStart.Held) Message("$hoard_ui_depositheld");
        }

        private void OnUpgrade()
        {
            // The header refreshes right away, so the upgrade button and cost line reflect the
            // request without waiting for the half-second refresh.
            ClientSession.Upgrade();
            RefreshHeader();
        }

        private void OnHeader(UiColumn col)
        {
            // The header click changes the sort in Spec. The new sort is then saved and the list
            // rebuilt.
            UiLogic.HeaderClick(Spec, col);
            SortChanged();
        }

        private void SortChanged()
        {
            // Preferences are saved on each sort change. The rows are rebuilt on the next Tick,
            // while the headers' arrows update at once.
            SavePrefs();
            _dirty = true;
            RenderHeaders();
        }

        // - Gamepad -------------------------------------------------------------------------------

        internal static void Message(string text)
        {
            // Shown as a centre-screen message. Nothing happens when there is no local player.
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Filter changes only mark the rows dirty. Tick rebuilds them.
        /// </summary>
        public void FiltersChanged() { _dirty = true; }

        public void DrawerChanged(bool open)
        {
            // Opening or closing the drawer moves the header row and list by 76 units, so the list
            // is laid out again and the drawer state saved.
            PlaceList();
            SavePrefs();
            _dirty = true;
        }

        public void OpenPopup(RectTransform anchor, List<PopupItem> items, float width)
        {
            // Only one of the popup and the picker is open at a time. Each is sized with the
            // window's current scale.
            _picker.Close();
            _popup.Open(anchor, items, width, _rt.localScale.x);
        }

        public void OpenPicker(RectTransform anchor)
        {
            _popup.Close();
            // The picker's callback redraws the filter bar and marks the rows dirty after each
            // change.
            _picker.Open(anchor, Spec, _all, EffectName, _rt.localScale.x, () => { _filters.Render(); _dirty = true; });
        }

        internal void GamepadStep()
        {
            if (!IsShown) return;

            // The gamepad mode needs an exclusive gamepad and no touch input. When the mouse is
            // back, focus returns to the inventory and the chance to focus on opening is used up.
            bool pad = ZInput.IsExclusiveGamepadActive() && !ZInput.IsTouchActive();
            if (!pad) { if (ListFocused) Unfocus(false); _focusOnOpen = false; return; }  // mouse went back: release the panel
            if (_popup.IsOpen || _picker.IsOpen || _gui.m_inventoryGroup == null || !_gui.m_inventoryGroup.IsActive) return;

            if (!ListFocused)
            {
                // the list takes focus on opening or on the left tab button, while no group beyond the player panel is active
                bool tab = ZInput.GetButtonDown("JoyTabLeft");
                // The list takes focus on opening or on a left-tab press, only while the group
                // bindings are available and no group beyond the player panel is active. The tab
                // press is consumed so the inventory doesn't act on it too.
                if ((_focusOnOpen | tab) && GuiBinds.GroupsBound && GuiBinds.ActiveGroup(_gui) <= 1) { if (tab) ZInput.ResetButtonStatus("JoyTabLeft"); Focus(); }
                _focusOnOpen = false;
                return;
            }

            // The vanilla groups are deactivated on every step while the list has focus, in case
            // the inventory turns one back on.
            DeactivateGroups();

            if (Consume("JoyTabRight")) { Unfocus(true); return; }
            if (Consume("JoyTabLeft") && _tabsShown) SetTab(UiLogic.NextTab(_tab, Cfg.WardSettingsNow().HistoryLength));

            bool up = ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp");
            bool down = ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown");
            bool left = ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft");
            bool right = ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight");

            if (_tab == WindowTab.History)
            {
                // On the history page the d-pad and stick scroll 1 up or down and 10 left or
                // right, combined. Up together with right gives 9. A, X and Y are consumed so the
                // inventory doesn't act on them.
                int step = (up ? -1 : 0) + (down ? 1 : 0) + (left ? -10 : 0) + (right ? 10 : 0);
                if (step != 0) _history.Scroll(step);
                Consume("JoyButtonA"); Consume("JoyButtonX"); Consume("JoyButtonY");
                return;
            }

            int count = _claims.Count, shown = _shown.Count;
            int claim0 = _ties.ClaimSelected, sel0 = _rows.Selected;
            // Each direction pressed this frame applies PadMove in turn, moving across the claim
            // bar and the rows as one list. Nothing is redrawn unless the claim or row selection
            // actually changed.
            int claim = claim0, sel = sel0;
            if (up)
            {
                var m = UiLogic.PadMove(claim, sel, count, shown, -1); claim = m.Item1; sel = m.Item2;
            }
            if (down)
            {
                var m = UiLogic.PadMove(claim, sel, count, shown, 1); claim = m.Item1; sel = m.Item2;
            }
            if (left)
            {
                var m = UiLogic.PadMove(claim, sel, count, shown, -10); claim = m.Item1; sel = m.Item2;
            }
            if (right)
            {
                var m = UiLogic.PadMove(claim, sel, count, shown, 10); claim = m.Item1; sel = m.Item2;
            }
            if (sel != sel0 || claim != claim0)
            {
                SetSelected(sel);
                _ties.ClaimSelected = claim;
                if (sel >= 0) _rows.List.Show(sel);
                _claims.ShowRow(claim);
                _rows.Refresh();
                UpdateView();
            }

            if (Consume("JoyButtonA"))
            {
                // A opens a selected claim. When no claim is selected, it takes the selected row's
                // item. X deposits everything, and Y cycles the sort.
                if (_ties.ClaimSelected >= 0) ClaimStore(_claims.StoreAt(_ties.ClaimSelected));
                else if (_ties.Selected != 0) Take(_ties.Selected);
            }
            if (Consume("JoyButtonX")) OnDepositAll();
            if (Consume("JoyButtonY")) { UiLogic.CycleSort(Spec); SortChanged(); }
        }

        private void SetSelected(int index)
        {
            // Keeps the tied item id in step with the index. Rebuild uses the id to find the same
            // item again after the list changes, and -1 or an out-of-range index clears it.
            _rows.Selected = index;
            var r = _rows.RowAt(index);
            _ties.Selected = r != null ? r.ItemId : 0;
        }

        private static bool Consume(string button)
        {
            // The button state is reset after reading, so later readers in the same frame don't
            // see the press.
            if (!ZInput.GetButtonDown(button)) return false;
            ZInput.ResetButtonStatus(button);
            return true;
        }

        private void Focus()
        {
            // When nothing is selected, focus starts on the first claim if the claim bar has any,
            // and otherwise on the first row.
            ListFocused = true;
            _rows.SelectionVisible = true;
            if (_rows.Selected < 0 && _ties.ClaimSelected < 0 && _claims.Count > 0) _ties.ClaimSelected = 0;
            else if (_rows.Selected < 0 && _ties.ClaimSelected < 0 && _shown.Count > 0) SetSelected(0);
            DeactivateGroups();
            _tipId = 0;
            _rows.Refresh();
            UpdateView();
        }

        /// <summary>Deactivates every vanilla UI group except the inventory group while the window has the pad.</summary>
        private void DeactivateGroups()
        {
            // Every UI group except the inventory group is deactivated while the window has the
            // pad, so the pad input goes to the list.
            foreach (var g in _gui.m_uiGroups)
                if (g != null && g != _gui.m_inventoryGroup) g.SetActive(false);
        }

        private void Unfocus(bool sound)
        {
            // Focus and the visible selection are dropped, the tooltip is hidden, and group 1 is
            // made active again, with a sound only when asked.
            ListFocused = false;
            _rows.SelectionVisible = false;
            _tips.Hide();
            _tipId = 0;
            GuiBinds.SetActiveGroup(_gui, 1, sound);
            _rows.Refresh();
            UpdateView();
        }

        // - Coexistence hooks ----------------------------------------------------------------------

        /// <summary>A move-click on a slot of the player's grid deposits the item; returns false when handled here.</summary>
        internal bool PlayerGridSelected(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Returning true lets the inventory handle the selection as usual. Only a
            // move-modifier click on the player's grid with nothing being dragged deposits the
            // item and returns false.
            if (grid != _gui.m_playerGrid || GuiBinds.Dragging(_gui) || item == null || mod != InventoryGrid.Modifier.Move) return true;
            Deposit(item);
            return false;
        }
    }
}
