/*
 * Shows a titled, scrollable list of stores waiting to be claimed, one row per ClaimableStore.
 * Each row has a Claim button that passes the row's store id to the callback given to the
 * constructor. Show sets the state, the list and the highlighted index, and Place lays the bar
 * out. VList pools the rows: it calls Create once per slot and Bind whenever a slot shows a list
 * index. Claim fires only in the Ready state.
 */
using System;
using System.Collections.Generic;
using Hoard.Pure;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoard.UI;

/// <summary>
/// The claim list: stores the opening player kept that wait to be claimed at this ward, each
/// with a Claim button.
///
/// Hidden, with zero height, when there is nothing to claim.
/// </summary>
internal sealed class ClaimBar
{
    public const float RowH = 30f;
    public const float TitleH = 24f;
    /// <summary>Rows shown before the list scrolls.</summary>
    public const int MaxRows = 3;
    private static readonly Color RowColor = new(0f, 0f, 0f, 0.22f);
    private static readonly Color SelectColor = new(0.65f, 0.45f, 0.18f, 0.6f);

    private readonly UiKit _kit;
    private readonly Action<uint> _claim;
    private readonly RectTransform _root, _viewport;
    private readonly TMP_Text _title, _note;
    private readonly Scrollbar _bar;
    private readonly VList _list;
    private readonly List<Row> _rows = new();
    private ClaimBarState _state;
    private IReadOnlyList<ClaimableStore> _stores = Array.Empty<ClaimableStore>();
    /// <summary>
    /// -1 highlights no row.
    /// </summary>
    private int _selected = -1;
    private long _now; // UTC ms, refreshed on Show.

    private sealed class Row
    {
        public Image Bg;
        public TMP_Text Text;
        public Button Claim;
        public uint StoreId;
        public bool Bound;
    }

    public ClaimBar(UiKit kit, RectTransform parent, Action<uint> claim)
    {
        _kit = kit;
        _claim = claim;
        _root = UiKit.NewRect(parent, "claims");
        var bg = _root.gameObject.AddComponent<Image>();
        bg.color = new Color(0.24f, 0.16f, 0.06f, 0.55f);
        bg.raycastTarget = false;
        _title = kit.Text(_root, "title", 15, TextAlignmentOptions.Left, UiKit.Orange);
        _title.text = UiKit.L("$hoard_claim_title");
        _note = kit.Text(_root, "note", 14, TextAlignmentOptions.Right, UiKit.Beige);
        _note.text = UiKit.L("$hoard_claim_note");
        _viewport = UiKit.NewRect(_root, "rows");
        _viewport.gameObject.AddComponent<RectMask2D>();
        _bar = Popup.MakeScrollbar(_root);
        _list = new VList(_viewport, _bar, RowH, Create, Bind);
        _root.gameObject.SetActive(false);
    }

    public int Count => _state == ClaimBarState.Hidden ? 0 : _stores.Count;
    /// <summary>
    /// For example, 5 stores give 24 + 3 × 30 + 4 = 118, and no stores give 0, which collapses the
    /// bar.
    /// </summary>
    public static float Height(int count) => count > 0 ? TitleH + Math.Min(count, MaxRows) * RowH + 4f : 0f;

    /// <summary>Lays the bar out; at most MaxRows rows show before it scrolls.</summary>
    public void Place(float x, float y, float w, int count)
    {
        float rows = Math.Max(1, Math.Min(count, MaxRows)) * RowH;
        // With zero stores, the bar is still laid out one row tall (24 + 30 + 4 = 58), unlike
        // Height(0).
        UiKit.Place(_root, x, y, w, Height(Math.Max(1, count)));
        UiKit.Place(_title, 8f, 2f, w * 0.35f, 22f);
        UiKit.Place(_note, w * 0.35f, 2f, w * 0.65f - 8f, 22f);
        bool scroll = count > MaxRows;
        // Past MaxRows, the viewport gives up 16 px for the 12 px scrollbar placed just right of
        // it.
        float vw = w - 4f - (scroll ? 16f : 0f);
        UiKit.Place(_viewport, 2f, TitleH, vw, rows);
        _bar.gameObject.SetActive(scroll);
        UiKit.Place((RectTransform)_bar.transform, vw + 4, TitleH, 12f, rows);
        _list.Refresh(true);
    }

    public void Show(ClaimBarState state, IReadOnlyList<ClaimableStore> stores, int selected)
    {
        _state = state;
        // A null list and the hidden state both leave an empty list, so Count and StoreAt stay in
        // range.
        _stores = state == ClaimBarState.Hidden ? Array.Empty<ClaimableStore>() : stores ?? Array.Empty<ClaimableStore>();
        _selected = selected;
        // Bind measures each row's time against this instant, so the shown ages stay fixed until
        // the next Show.
        _now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool visible = state != ClaimBarState.Hidden;
        if (_root.gameObject.activeSelf != visible) { _root.gameObject.SetActive(visible); }
        // A hidden bar leaves the row list's count untouched.
        if (visible) { _list.SetCount(_stores.Count); }
    }

    /// <summary>The store behind a row, or 0.</summary>
    public uint StoreAt(int index) => index >= 0 && index < _stores.Count ? _stores[index].StoreId : 0u;

    /// <summary>
    /// Negative indices, meaning no selection, are ignored.
    /// </summary>
    public void ShowRow(int index) { if (index >= 0) { _list.Show(index); } }

    /// <summary>Ticks the row list while the bar is shown.</summary>
    public void Tick() { if (_state != ClaimBarState.Hidden) { _list.Tick(1); } }

    /// <summary>
    /// VList calls this once per pooled slot. The Row is added to _rows at the same index as the
    /// slot, so Bind can find it.
    /// </summary>
    private RectTransform Create(int slot)
    {
        var r = UiKit.NewRect(_viewport, "row" + slot);
        var row = new Row { Bg = r.gameObject.AddComponent<Image>() };
        row.Bg.color = RowColor;
        row.Bg.raycastTarget = false;
        row.Text = _kit.Text(r, "text", 15, TextAlignmentOptions.Left, Color.white);
        // Rich text is off, so any tags inside the claim line show as typed.
        row.Text.richText = false;
        UiKit.Stretch(row.Text.rectTransform, 8, 0, 112, 0);
        row.Claim = _kit.Button(r, "claim", UiKit.L("$hoard_claim_button"), 15, () =>
        {
            // These checks run at click time because pooled rows get rebound and the state can
            // change after the button was made.
            if (row.Bound && row.StoreId != 0 && _state == ClaimBarState.Ready) { _claim(row.StoreId); }
        }, true);
        _rows.Add(row);
        return r;
    }

    private void Bind(int slot, int data)
    {
        if (slot >= _rows.Count) { return; }
        var row = _rows[slot];
        // An index outside the list leaves the row unbound, so its Claim button does nothing; its
        // earlier text is not cleared.
        row.Bound = data >= 0 && data < _stores.Count;
        if (!row.Bound) { return; }
        var s = _stores[data];
        row.StoreId = s.StoreId;
        row.Bg.color = data == _selected ? SelectColor : RowColor;
        var text = UiLogic.ClaimLine(s, _now, UiKit.L);
        // The text is assigned only when it changes, so repeated binds leave the component alone.
        if (row.Text.text != text) { row.Text.text = text; }
        UiKit.Place(row.Claim, _viewport.rect.width - 106, 2, 100, 26);
        // Any visible state other than Ready shows the rows with Claim disabled.
        row.Claim.interactable = _state == ClaimBarState.Ready;
    }
}
