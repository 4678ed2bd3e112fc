using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Hoard.Pure;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Layout = Hoard.Pure.ShelfLayout.Layout;

namespace Hoard.UI;

// The Rune Cache shelf, drawn over the vanilla inventory grid.
//
// The vanilla grid and its elements stay what they are; this class only moves and scales the cells,
// adds captions, faint icons for empty shelf cells and their tooltips, and grows the panel to fit.
// Everything is restored by Unskin.
internal sealed class ShelfSkinView
{
    // The child that holds an empty cell's faint icon.
    private const string GhostName = "hoard_ghost";
    // The tooltip text of an empty shelf cell.
    private const string EmptyToken = "$hoard_shelf_empty";
    // A ghost is the cell's item icon drawn faintly.
    private const float GhostAlpha = 0.28f;
    private const float HeadSize = 15f;
    private const float RowSize = 15f;
    private const float DividerSize = 12f;

    private readonly InventoryGui _gui;
    private readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> _elementsOf;
    private readonly RectTransform _panel;

    private RectTransform _labels;
    private UiKit _kit;
    /// <summary>
    /// There is one head per shelf column and one label per row, covering five kinds by six
    /// rarities.
    /// </summary>
    private readonly TMP_Text[] _heads = new TMP_Text[5];
    private readonly TMP_Text[] _rowLabels = new TMP_Text[6];
    private TMP_Text _loose;
    private TMP_Text _divider;
    private Image _lineL, _lineR;

    // Everything the install depends on, re-checked every frame.
    private InventoryGrid _grid;
    private Inventory _inv;
    private List<InventoryElement> _list;
    private InventoryElement _first;
    private int _count, _rows;
    private float _h0;
    private Vector2 _panelSize0;
    private RectTransform _scroll;       // the Rune Cache's scrollbar, when the layout has one
    private Vector2 _scrollSize0, _scrollPos0;
    private Transform _weight;
    private Vector2 _rootPivot0, _rootPos0;

    private Layout _layout;
    /// <summary>
    /// This is the available height the current layout was computed from.
    /// </summary>
    private float _aUsed;
    // The measurement behind _aUsed, kept for the log: the panel's top to the canvas bottom at rest,
    // the Player panel's position, and the buttons found below the panel (-1 when no canvas was found).
    private float _mToBottom, _mForeign, _mPlayerY;
    /// <summary>
    /// This is how far the panel is grown beyond its own height, and it is never negative.
    /// </summary>
    private float _growth;

    private readonly Vector3[] _corners = new Vector3[4];
    private readonly List<ElementRec> _els = new();               // every cell of the grid
    /// <summary>
    /// These are the five by six shelf cells, indexed x * 6 + y. A slot stays null where the grid
    /// has no such cell.
    /// </summary>
    private readonly InventoryElement[] _shelfEls = new InventoryElement[30];
    private readonly Image[] _ghosts = new Image[30];
    private readonly string[] _topics = new string[30];          // this kind's tooltip topic, or null
    private readonly List<ChildRec> _children = new();            // the panel's own buttons
    private readonly List<ChildBox> _boxes = new();
    private readonly HashSet<Transform> _seen = new();
    private float _left;

    private int _childCount;
    private bool _loggedAtRest;

    internal ShelfSkinView(InventoryGui gui, AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> elementsOf)
    {
        _gui = gui;
        _elementsOf = elementsOf;
        _panel = gui.m_container;
    }

    internal bool Skinned { get; private set; }

    internal bool Alive(InventoryGui gui)
    {
        // "==" on a destroyed Unity object compares false, so this also covers a dead window.
        return _gui == gui && _gui != null && _panel != null;
    }

    internal bool PanelActive => _panel != null && _panel.gameObject.activeSelf;

    /// <summary>
    /// Installs, reinstalls or updates the skin for this grid and inventory, so repeated calls pick
    /// up whatever changed in between.
    /// </summary>
    internal void Frame(InventoryGrid grid, Inventory inv)
    {
        if (Skinned)
        {
            // A different grid, a different inventory or a rebuilt element list restores the plain
            // grid first, and the block below skins it again in the same call.
            if (grid != _grid || inv != _inv || Rebuilt(grid))
            {
                Unskin(inv != _inv ? "another Rune Cache" : "the grid was rebuilt");
            }
        }
        if (!Skinned)
        {
            Skin(grid, inv);
            return;
        }
        // Children the game added since are picked up.
        if (_panel.childCount != _childCount)
        {
            _childCount = _panel.childCount;
            _children.RemoveAll(c => c.Rt == null);
            ScanChildren(_growth);
        }
        float a = MeasureAvailable();
        // A change under one unit keeps the current layout, so tiny measurement jitter does not
        // relayout every frame.
        if (Mathf.Abs(a - _aUsed) >= 1f)
        {
            _aUsed = a;
            Layout l = ShelfLayout.Compute(_panel.rect.width, _rows, a);
            if (!SkinMath.Same(l, _layout))
            {
                Apply(l);
                Log.Debug("ui", $"shelf view: relayout {_layout}; {Measured(a)}; panel {_h0:0.#} + {_growth:0.#}");
            }
        }
        Refresh();
        if (!_loggedAtRest && ShelfSkin.AtRest)
        {
            _loggedAtRest = true;
            Log.Debug("ui", $"shelf view at rest: {_layout}; {Measured(a)}; panel {_h0:0.#} + {_growth:0.#}; content left {_left:0.#}");
        }
    }

    private bool Rebuilt(InventoryGrid grid)
    {
        List<InventoryElement> l = _elementsOf(grid);
        // The list counts as rebuilt when it is another list, has another length, or starts with
        // another element; any of these makes the saved cell records stale.
        return !ReferenceEquals(l, _list) || l.Count != _count || _count > 0 && !ReferenceEquals(l[0], _first);
    }

    private void Skin(InventoryGrid grid, Inventory inv)
    {
        List<InventoryElement> l = _elementsOf(grid);
        int w = inv.GetWidth(), h = inv.GetHeight();
        // Not yet: the grid has not been built for this inventory.
        if (l.Count != w * h || grid.m_gridRoot == null) return;
        EnsureLabels(grid);
        _grid = grid;
        _inv = inv;
        _list = l;
        _count = l.Count;
        _first = _count > 0 ? l[0] : null;
        _rows = h;
        _h0 = _panel.rect.height;
        _panelSize0 = _panel.sizeDelta;
        _els.Clear();
        Array.Clear(_shelfEls, 0, _shelfEls.Length);
        foreach (InventoryElement e in l)
        {
            // A destroyed element aborts the install with Skinned false, and the next call starts
            // over by clearing the partial records.
            if (e == null) return;
            var rt = (RectTransform)e.transform;
            var p = e.Position;
            _els.Add(new ElementRec { Rt = rt, X = p.x, Y = p.y, Pos0 = rt.anchoredPosition, Scale0 = rt.localScale });
            // A shelf slot is x * 6 + y over five columns of six rows, so cell (2, 3) lands in
            // slot 15 of 30.
            if (ShelfMap.IsShelfCell(p.x, p.y)) _shelfEls[p.x * 6 + p.y] = e;
        }
        _scroll = null;
        // The scrollbar is grown only when both its vertical anchors are equal, because only then
        // does a sizeDelta change alter its height.
        if (DirectChild(grid.m_scrollbar != null ? grid.m_scrollbar.transform : null) is RectTransform sr && Mathf.Approximately(sr.anchorMin.y, sr.anchorMax.y))
        {
            _scroll = sr;
            _scrollSize0 = sr.sizeDelta;
            _scrollPos0 = sr.anchoredPosition;
        }
        _weight = DirectChild(_gui.m_containerWeight != null ? _gui.m_containerWeight.transform : null);
        _children.Clear();
        _seen.Clear();
        _growth = 0f;
        ScanChildren(0f);
        _childCount = _panel.childCount;
        // Both are restored on Unskin.
        _rootPivot0 = grid.m_gridRoot.pivot;
        _rootPos0 = grid.m_gridRoot.anchoredPosition;

        Skinned = true;
        _loggedAtRest = false;
        PrepareCells();
        PrepareLabels();
        _labels.gameObject.SetActive(true);
        float a = MeasureAvailable();
        _aUsed = a;
        Layout lay = ShelfLayout.Compute(_panel.rect.width, h, a);
        Apply(lay);
        // The grid hangs from its top edge while skinned.
        grid.m_gridRoot.pivot = new Vector2(_rootPivot0.x, 1f);
        grid.m_gridRoot.anchoredPosition = new Vector2(_rootPos0.x, 0f);
        Refresh();
        int icons = 0;
        foreach (Image im in _ghosts)
        {
            if (im != null && im.sprite != null) icons++;
        }
        int shifted = 0;
        foreach (ChildRec c in _children)
        {
            if (ShelfLayout.ChildShift(c.Top, _h0, _growth) > 0f) shifted++;
        }
        Log.Debug("ui", $"shelf view on: {Localization.instance.Localize(inv.GetName())} 8x{h}; {lay}; {Measured(a)}; panel {_h0:0.#} + {_growth:0.#}, content left {_left:0.#}; {_children.Count} button(s) kept in place, {shifted} moved down; scrollbar {(_scroll != null ? "grown" : "not found")}; {icons}/30 icons");
    }

    private Transform DirectChild(Transform t)
    {
        while (t != null)
        {
            if (t.parent == _panel) return t;
            t = t.parent;
        }
        return null;
    }

    private void ScanChildren(float growth)
    {
        Transform gridT = _grid != null ? _grid.transform : null;
        for (int i = 0; i < _panel.childCount; i++)
        {
            Transform t = _panel.GetChild(i);
            // Each child is recorded once. The mod's own objects, the grid, the scrollbar and the
            // weight display are handled elsewhere.
            if (!_seen.Add(t) || t.name.StartsWith("hoard_", StringComparison.Ordinal) || t == gridT || t == _scroll || t == _weight)
            {
                continue;
            }
            // Stretched children are skipped, since only a child with fixed vertical anchors can
            // be moved through its anchored position.
            if (t is not RectTransform rt || !Mathf.Approximately(rt.anchorMin.y, rt.anchorMax.y)) continue;
            rt.GetWorldCorners(_corners);
            float ly = float.MaxValue, hy = float.MinValue;
            foreach (Vector3 w in _corners)
            {
                float y = _panel.InverseTransformPoint(w).y;
                if (y < ly) ly = y;
                if (y > hy) hy = y;
            }
            // OrigY has the growth already applied subtracted out, so a child found mid-skin gets
            // the same origin as one found at install.
            var c = new ChildRec
            {
                Rt = rt,
                AnchorY = rt.anchorMin.y,
                OrigY = SkinMath.VanillaY(rt.anchoredPosition.y, rt.anchorMin.y, growth),
                AppliedY = rt.anchoredPosition.y,
                Top = -hy,
                Bottom = -ly,   // distance below the top
            };
            _children.Add(c);
            if (growth != 0f) // a child that appeared mid-skin
            {
                // Passing the current growth as both old and new places the child straight into
                // the layout without a jump.
                PlaceChild(c, growth, growth);
            }
        }
    }

    // The height the grid may occupy, re-measured from the canvas, the Player panel and the buttons
    // below the panel.
    private float MeasureAvailable()
    {
        RectTransform canvas = _gui.m_player != null ? _gui.m_player.parent as RectTransform : null;
        bool player = canvas != null;
        if (canvas == null)
        {
            Canvas c = _panel.GetComponentInParent<Canvas>();
            canvas = c != null ? c.rootCanvas.transform as RectTransform : null;
        }
        if (canvas == null)
        {
            _mToBottom = _mForeign = -1f;
            // Without a canvas there is nothing to measure against, and the huge value leaves the
            // grid height unbounded.
            return 100000f;
        }
        _panel.GetWorldCorners(_corners); // bottom-left, top-left, top-right, bottom-right
        float topY = canvas.InverseTransformPoint(_corners[1]).y;
        float bottom = canvas.rect.yMin;
        float restPlayerY = ShelfSkin.PlayerRestY;
        float playerY = player ? _gui.m_player.anchoredPosition.y : restPlayerY;
        // This converts canvas units into panel units. A panel with near-zero scale falls back to
        // 1.
        float panelScale = Mathf.Abs(_panel.lossyScale.y) > 1e-6f ? canvas.lossyScale.y / _panel.lossyScale.y : 1f;
        float toBottom = SkinMath.RestTopToBottom(topY, bottom, playerY, restPlayerY, panelScale);
        _boxes.Clear();
        foreach (ChildRec c in _children)
        {
            if (c.Rt != null) _boxes.Add(new ChildBox(c.Top, c.Bottom, c.Rt.gameObject.activeSelf));
        }
        float foreign = SkinMath.ForeignBelow(_boxes, _h0);
        // Kept only for the log.
        _mToBottom = toBottom;
        _mForeign = foreign;
        _mPlayerY = playerY;
        return ShelfLayout.Available(toBottom, foreign);
    }

    private string Measured(float a)
        => FormattableString.Invariant($"A={a:0.#} (panel top to canvas bottom {_mToBottom:0.#} at rest: Player y {_mPlayerY:0.#}, rest {ShelfSkin.PlayerRestY:0.#} {(ShelfSkin.PlayerRestSeen ? "seen" : "assumed")}; buttons below the panel {_mForeign:0.#})");

    private void Apply(Layout l)
    {
        // The previous growth lets PlaceChild tell its own earlier write apart from a move made by
        // the game.
        float oldGrowth = _growth;
        _layout = l;
        // The panel never shrinks below its own height.
        float panelH = Mathf.Max(l.PanelHeight, _h0);
        float growth = panelH - _h0;
        _growth = growth;
        // The size comes from the saved size rather than the current one, so repeated layouts
        // never add up.
        _panel.sizeDelta = new Vector2(_panelSize0.x, _panelSize0.y + growth);
        if (_scroll != null)
        {
            _scroll.sizeDelta = new Vector2(_scrollSize0.x, _scrollSize0.y + growth);
            // The scrollbar grows by the same amount while its top edge stays where it was.
            _scroll.anchoredPosition = new Vector2(_scrollPos0.x, SkinMath.KeepTopY(_scrollPos0.y, _scroll.anchorMin.y, _scroll.pivot.y, growth, growth));
        }
        foreach (ChildRec c in _children)
        {
            if (c.Rt != null) PlaceChild(c, oldGrowth, growth);
        }
        float contentW = l.ContentWidth;
        // This centres the content in the grid's width. _left is the offset that every cell and
        // label shares.
        _left = SkinMath.ContentLeft(((RectTransform)_grid.transform).rect.width, contentW);
        var s = new Vector3(l.Scale, l.Scale, 1f);
        foreach (ElementRec r in _els)
        {
            if (r.Rt == null) continue;
            // Cells run downward from the root's top edge, which is why the row offset is negated.
            r.Rt.anchoredPosition = new Vector2(_left + l.CellX(r.X), -l.CellY(r.Y));
            r.Rt.localScale = s;
        }
        PlaceLabels(l);
    }

    // A child keeps its vanilla position plus the shift its top edge calls for. A position the game
    // changed since the last write becomes the child's new origin first.
    private void PlaceChild(ChildRec c, float oldGrowth, float growth)
    {
        float applied = c.Rt.anchoredPosition.y;
        // A difference of more than 0.01 from the last written value means the game moved the
        // child.
        if (Mathf.Abs(applied - c.AppliedY) > 0.01f)
        {
            c.OrigY = SkinMath.VanillaY(applied, c.AnchorY, oldGrowth) + ShelfLayout.ChildShift(c.Top, _h0, oldGrowth);
        }
        float y = SkinMath.SkinnedY(c.OrigY, c.AnchorY, growth, ShelfLayout.ChildShift(c.Top, _h0, growth));
        c.Rt.anchoredPosition = new Vector2(c.Rt.anchoredPosition.x, y);
        c.AppliedY = c.Rt.anchoredPosition.y;
    }

    // Grid height, ghost visibility and empty-cell tooltips, every frame.
    private void Refresh()
    {
        InventoryGrid grid = _grid;
        RectTransform gridRoot = grid.m_gridRoot; // null was excluded at install
        float viewportH = ((RectTransform)grid.transform).rect.height;
        // The root is never shorter than the viewport, so a small layout still fills it.
        gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(_layout.ContentHeight, viewportH));
        // A grid that fits hangs from its top edge; an overflowing one keeps its own pivot.
        if (!Mathf.Approximately(gridRoot.pivot.y, 1f) && _layout.ContentHeight <= viewportH + 0.5f)
        {
            gridRoot.pivot = new Vector2(gridRoot.pivot.x, 1f);
            gridRoot.anchoredPosition = new Vector2(gridRoot.anchoredPosition.x, 0f);
        }
        for (int i = 0; i < 30; i++)
        {
            InventoryElement e = _shelfEls[i];
            if (e == null) continue;
            Image im = _ghosts[i];
            if (im != null)
            {
                bool show = im.sprite != null && SkinMath.GhostShown(e.m_used, e.m_icon.enabled);
                if (im.gameObject.activeSelf != show) im.gameObject.SetActive(show);
            }
            string item = _topics[i];
            // Only empty cells with a known item are rewritten. Filled cells keep the tooltip the
            // game gives them.
            if (!e.m_used && item != null && e.m_tooltip != null)
            {
                e.m_tooltip.m_topic = item;
                e.m_tooltip.m_text = EmptyToken;
            }
        }
    }

    // -- ghosts and tooltips ------------------------------------------------------------------
    private void PrepareCells()
    {
        ObjectDB db = ObjectDB.instance;
        for (int x = 0; x < 5; x++)
        {
            for (int y = 0; y < 6; y++)
            {
                int i = x * 6 + y;
                Sprite s = null;
                string topic = null;
                // A failed lookup leaves the cell without a ghost, but a name found before the
                // failure still becomes the tooltip topic.
                try
                {
                    GameObject p = db != null ? db.GetItemPrefab(ShelfMap.PrefabName(x, y)) : null;
                    ItemDrop item = p != null ? p.GetComponent<ItemDrop>() : null;
                    if (item != null)
                    {
                        topic = item.m_itemData.m_shared.m_name;
                        s = item.m_itemData.GetIcon();
                    }
                }
                catch (Exception)
                {
                    s = null;
                }
                _topics[i] = topic;

                InventoryElement e = _shelfEls[i];
                if (e == null) { _ghosts[i] = null; continue; }
                Transform existing = e.transform.Find(GhostName);
                Image g = existing != null ? existing.GetComponent<Image>() : null;
                if (g == null)
                {
                    g = UiKit.Image(e.transform, GhostName, Color.white, false);
                    UiKit.Stretch((RectTransform)g.transform, 0f, 0f, 0f, 0f);
                }
                g.raycastTarget = false; // the vanilla click-to-select must not hit the icon
                g.preserveAspect = e.m_icon != null && e.m_icon.preserveAspect;
                g.sprite = s;
                g.color = new Color(1f, 1f, 1f, GhostAlpha);
                g.transform.SetSiblingIndex(0); // under the item icon and the durability bar
                // The ghost stays hidden until Refresh decides from the cell's state.
                g.gameObject.SetActive(false);
                _ghosts[i] = g;

                if (topic != null && !e.m_used && e.m_tooltip != null)
                {
                    e.m_tooltip.Set(topic, EmptyToken, _grid.m_tooltipAnchor, default);
                }
            }
        }
    }

    // -- headers: a plain root, a container-name template, and text tweaked from then on ------
    private void EnsureLabels(InventoryGrid grid)
    {
        // Labels are built once per grid root, and a new root gets a fresh set.
        if (_labels != null && _labels.parent == grid.m_gridRoot) return;
        _labels = UiKit.NewRect(grid.m_gridRoot, "hoard_shelf");
        UiKit.Stretch(_labels, 0f, 0f, 0f, 0f);
        _labels.SetAsFirstSibling(); // under the slots; they are opaque

        // The vanilla container name is the text template: every behaviour but the text itself and
        // every child is removed from the clone.
        GameObject src = _gui.m_containerName.gameObject;
        var tmpl = UnityEngine.Object.Instantiate(src, _labels, false);
        tmpl.name = "hoard_text_template";
        tmpl.SetActive(false);
        foreach (var mb in tmpl.GetComponents<MonoBehaviour>())
        {
            // DestroyImmediate is used because Destroy waits until the end of the frame, and the
            // template is used right below.
            if (mb is not TMP_Text) UnityEngine.Object.DestroyImmediate(mb);
        }
        // The loop runs backward because each removal shifts the later indices.
        for (int i = tmpl.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(tmpl.transform.GetChild(i).gameObject);
        _kit = new UiKit(tmpl.GetComponent<TMP_Text>());

        for (int i = 0; i < _heads.Length; i++)
        {
            _heads[i] = Fit(_kit.Text(_labels, "hoard_col_" + i, HeadSize, TextAlignmentOptions.Bottom, UiKit.Beige), HeadSize);
        }
        for (int i = 0; i < _rowLabels.Length; i++)
        {
            _rowLabels[i] = Fit(_kit.Text(_labels, "hoard_row_" + i, RowSize, TextAlignmentOptions.MidlineRight), RowSize);
        }
        _loose = Fit(_kit.Text(_labels, "hoard_loose", RowSize, TextAlignmentOptions.Bottom, UiKit.Beige), RowSize);
        _divider = _kit.Text(_labels, "hoard_divider", DividerSize, TextAlignmentOptions.Center, UiKit.Muted);
        Color line = new(UiKit.Beige.r, UiKit.Beige.g, UiKit.Beige.b, 0.35f);
        _lineL = UiKit.Image(_labels, "hoard_divider_l", line, false);
        _lineR = UiKit.Image(_labels, "hoard_divider_r", line, false);
        _labels.gameObject.SetActive(false); // until the window is skinned
    }

    /// <summary>
    /// Auto-sizing lets a long caption shrink down to 9 points instead of overflowing its box.
    /// </summary>
    private static TMP_Text Fit(TMP_Text t, float max)
    {
        t.enableAutoSizing = true;
        t.fontSizeMin = 9f;
        t.fontSizeMax = max;
        return t;
    }

    private void PrepareLabels()
    {
        ElUi.EnsureBound();
        ElUi.ResetColors();
        for (int i = 0; i < _heads.Length; i++)
        {
            _heads[i].text = UiKit.TryLocalize("$mod_epicloot_assets_" + ShelfMap.Kinds[i].ToLowerInvariant()) ?? ShelfMap.Kinds[i];
        }
        for (int i = 0; i < _rowLabels.Length; i++)
        {
            // A bare number means no rarity name was found.
            string name = ElUi.RarityName(i);
            if (name == (i + 1).ToString(CultureInfo.InvariantCulture)) name = ShelfMap.Rarities[i];
            _rowLabels[i].text = name;
            _rowLabels[i].color = ElUi.RarityColor(i);
        }
        _loose.text = UiKit.TryLocalize("$hoard_shelf_loose") ?? "Loose";
        _divider.text = UiKit.TryLocalize("$hoard_shelf_divider") ?? "Shard stones & etched runestones";
    }

    private void PlaceLabels(Layout l)
    {
        float side = l.Space;     // the row-label column and each head cell
        float cell = l.ElementSide; // the scaled slot, centred within its head cell
        float x0 = _left;
        const float capH = 18f;

        for (int i = 0; i < _heads.Length; i++)
        {
            // A head is centred over its column's scaled slot. With side 60 and cell 50, it starts
            // 5 units left of the cell.
            UiKit.Place(_heads[i], x0 + l.CellX(i) + cell / 2f - side / 2f, 0f, side, capH);
        }
        for (int y = 0; y < _rowLabels.Length; y++)
        {
            LayoutRect r = l.RowLabel(y);
            // Shrunk by a small gap before the first cell.
            UiKit.Place(_rowLabels[y], x0 + r.X, l.CellY(y), r.W - 6f, cell);
        }
        // The loose caption spans columns 5 through 7, from the left edge of the first to the
        // right edge of the last.
        float looseX = l.CellX(5), looseR = l.CellX(7) + cell;
        UiKit.Place(_loose, x0 + looseX, 0f, looseR - looseX, capH);

        LayoutRect d = SkinMath.DividerBand(l);
        // A band of half a unit or less means the layout has no divider, so the text and both
        // lines are hidden.
        bool any = d.H > 0.5f;
        _divider.gameObject.SetActive(any);
        _lineL.gameObject.SetActive(any);
        _lineR.gameObject.SetActive(any);
        if (!any) return;
        UiKit.Place(_divider, x0 + d.X, d.Y, d.W, d.H);
        // The text width is capped at the band width less 40, so each line keeps some length.
        float textW = Mathf.Min(d.W - 40f, _divider.GetPreferredValues(_divider.text).x);
        // Each line fills half the band less half the text and an 8-unit gap. A 400-wide band with
        // 200 of text leaves 92.
        float lineW = Mathf.Max(0f, d.W / 2f - textW / 2f - 8f);
        // The 1.5-thick line is centred on the middle of the band.
        float lineY = d.Y + d.H / 2f - 0.75f;
        UiKit.Place(_lineL, x0 + d.X, lineY, lineW, 1.5f);
        UiKit.Place(_lineR, x0 + d.Right - lineW, lineY, lineW, 1.5f);
    }

    // -- shared -------------------------------------------------------------------------------
    // Every restore step is attempted independently and only the first failure is reported;
    // Skinned goes false whatever happened along the way.
    internal void Unskin(string reason)
    {
        if (!Skinned) return;
        Exception first = null;
        // The growth is read here, before _growth is reset below.
        float growth = _growth;
        // Pick up anything the game moved while skinned before removing the shift.
        foreach (ChildRec c in _children)
        {
            // This loop only computes where each child returns to. The later loop writes it once
            // the panel is back to its own size.
            try { if (c.Rt != null) c.AppliedY = SkinMath.UnskinY(c.Rt.anchoredPosition.y, c.AppliedY, c.OrigY, c.AnchorY, growth); }
            catch (Exception e) { first ??= e; }
        }
        // The panel first.
        try
        {
            if (_panel != null) _panel.sizeDelta = _panelSize0;
            if (_scroll != null) { _scroll.sizeDelta = _scrollSize0; _scroll.anchoredPosition = _scrollPos0; }
        }
        catch (Exception e) { first ??= e; }
        foreach (ChildRec c in _children)
        {
            try
            {
                if (c.Rt != null) c.Rt.anchoredPosition = new Vector2(c.Rt.anchoredPosition.x, c.AppliedY);
            }
            catch (Exception e) { first ??= e; }
        }
        foreach (ElementRec r in _els)
        {
            try
            {
                if (r.Rt == null) continue;
                r.Rt.anchoredPosition = r.Pos0;
                r.Rt.localScale = r.Scale0;
            }
            catch (Exception e) { first ??= e; }
        }
        try
        {
            foreach (Image im in _ghosts) if (im != null) im.gameObject.SetActive(false);
            if (_labels != null) _labels.gameObject.SetActive(false);
        }
        catch (Exception e) { first ??= e; }
        try
        {
            // Only while the grid root is still there.
            if (_grid != null && _grid.m_gridRoot != null) { _grid.m_gridRoot.pivot = _rootPivot0; _grid.m_gridRoot.anchoredPosition = _rootPos0; }
        }
        catch (Exception e) { first ??= e; }
        // This state is cleared even when a step above failed, so the next Frame skins from
        // scratch.
        Skinned = false;
        _growth = 0f;
        _grid = null;
        _inv = null;
        _list = null;
        _first = null;
        _els.Clear();
        _children.Clear();
        _seen.Clear();
        Array.Clear(_shelfEls, 0, _shelfEls.Length);
        Log.Debug("ui", $"shelf view off ({reason})");
        if (first != null)
        {
            var why = Log.Innermost(first);
            // The exception is thrown only after clearing and logging, so the caller sees the
            // failure with the view already off.
            throw new InvalidOperationException($"restoring the plain grid: {why}", first);
        }
    }

    private sealed class ElementRec
    {
        public RectTransform Rt;
        public int X, Y;
        public Vector2 Pos0;
        public Vector3 Scale0;
    }

    private sealed class ChildRec
    {
        public RectTransform Rt;
        public float AnchorY;    // its vertical anchors; always equal, only such children are kept
        public float OrigY;      // its position with the growth applied so far subtracted out
        public float AppliedY;   // and the last value written to it
        public float Top;        // its top edge, measured downward in panel units
        public float Bottom;     // its bottom edge, measured downward in panel units
    }
}
