using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Hoard.UI;

/// <summary>
/// A WINDOW over a count too large to hold open (the index, the search results, the sort's item list):
/// a fixed set of row frames bound from a getter, a wheel that scrolls them, and a scrollbar that moves
/// with them. The getter RE-ASKS for every visible row on every bind, so a refresh costs the visible
/// rows, never the whole list. The rows are the caller's; the list owns positions.
/// </summary>
internal sealed class VList
{
    readonly RectTransform _viewport;
    readonly Scrollbar _bar;
    readonly float _rowH;
    readonly Func<int, RectTransform> _create;
    readonly Action<int, int> _bind;          // (slot, globalIndex) with -1 on a blank slot
    readonly List<RectTransform> _slots = new();
    int _count;
    int _first;                               // the first visible global index
    float _wheel;                             // wheel accumulated below one notch

    public VList(RectTransform viewport, Scrollbar bar, float rowHeight,
                 Func<int, RectTransform> create, Action<int, int> bind)
    {
        _viewport = viewport; _bar = bar; _rowH = rowHeight; _create = create; _bind = bind;
        if (_bar != null)
        {
            _bar.direction = Scrollbar.Direction.TopToBottom;
            // Zero steps makes the bar continuous rather than snapping to fixed positions.
            _bar.numberOfSteps = 0;
            // A fresh event drops any listeners the bar brought with it.
            _bar.onValueChanged = new Scrollbar.ScrollEvent();
            _bar.onValueChanged.AddListener(v =>
            {
                var max = MaxFirst;
                // With nothing to scroll, bar movement is ignored.
                if (max <= 0) return;
                // The bar value maps linearly onto the first row. For example, v = 0.5 with
                // MaxFirst 40 gives first row 20.
                ScrollTo(Mathf.RoundToInt(v * max), fromBar: true);
            });
        }
    }

    public int Count => _count;
    public int First => _first;
    public float RowHeight => _rowH;

    /// <summary>Rows that fit the viewport (at least one, so a tiny window still shows the selection).</summary>
    public int Visible => Mathf.Max(1, Mathf.FloorToInt((_viewport.rect.height + 0.5f) / _rowH));

    /// <summary>
    /// The last valid first row. For example, 100 rows with 10 visible gives 90; never negative.
    /// </summary>
    int MaxFirst => Mathf.Max(0, _count - Visible);

    public void SetCount(int count)
    {
        _count = Mathf.Max(0, count);
        // Re-clamped because a shrinking count can leave the old first row past the end.
        _first = Mathf.Clamp(_first, 0, MaxFirst);
        Refresh();
    }

    public void ScrollTo(int first, bool fromBar = false)
    {
        var clamped = Mathf.Clamp(first, 0, MaxFirst);
        // A bar drag to the same row does nothing. From the bar, the bar itself is not rewritten,
        // which would feed back into its own listener.
        if (clamped == _first && fromBar) return;
        _first = clamped;
        Refresh(updateBar: !fromBar);
    }

    /// <summary>Scroll the minimum amount that puts a global index on screen (keyboard moves use this).</summary>
    public void Show(int index)
        => ScrollTo(Pure.UiLogic.ScrollToShow(index, _first, Visible, _count));

    /// <summary>Rebinds every frame; relayout false only rebinds (new frames are still placed).</summary>
    public void Refresh(bool updateBar = true, bool relayout = true)
    {
        var vis = Visible;
        var placed = _slots.Count;
        while (_slots.Count < vis) _slots.Add(_create(_slots.Count));
        for (var i = 0; i < _slots.Count; i++)
        {
            var rt = _slots[i];
            if (relayout || i >= placed) UiKit.Place(rt, 0f, i * _rowH, _viewport.rect.width, _rowH);
            var global = _first + i;
            // The 0.5 in Visible tolerates rounding. For example, height 199.6 with 20 px rows
            // gives 10 rows, not 9.
            var on = i < vis && global < _count;
            if (rt.gameObject.activeSelf != on) rt.gameObject.SetActive(on);
            // Every frame is bound, hidden ones with -1, so the caller can clear a frame's stale
            // content.
            _bind(i, on ? global : -1);
        }
        if (updateBar) UpdateBar();
    }

    void UpdateBar()
    {
        if (_bar == null) return;
        var vis = Visible;
        var scroll = _count > vis;
        _bar.interactable = scroll;
        // The handle never gets smaller than 5%, so it stays grabbable. For example, 10 of 1000
        // rows would be 0.01 and becomes 0.05.
        _bar.size = scroll ? Mathf.Clamp(vis / (float)_count, 0.05f, 1f) : 1f;
        // Max(1, ...) only guards the division; when scrolling is off, the value is 0 anyway.
        _bar.SetValueWithoutNotify(scroll ? _first / (float)Mathf.Max(1, MaxFirst) : 0f);
    }

    /// <summary>The wheel: three rows a notch, over the list's viewport only (poll per frame).</summary>
    public void Tick(int wheelRows = 3)
    {
        if (!_viewport.gameObject.activeInHierarchy) return;
        var scroll = ZInput.GetMouseScrollWheel();
        if (scroll == 0f) return;
        // A wheel turned outside the viewport is dropped and clears any partial amount.
        if (!RectTransformUtility.RectangleContainsScreenPoint(_viewport, ZInput.pointerPosition)) { _wheel = 0f; return; }
        _wheel += scroll;
        // Any total past 0.1 counts as one notch and the excess is discarded, so one step is
        // always wheelRows rows. A positive wheel scrolls up.
        if (_wheel > 0.1f) { _wheel = 0f; ScrollTo(_first - wheelRows); }
        else if (_wheel < -0.1f) { _wheel = 0f; ScrollTo(_first + wheelRows); }
    }

    /// <summary>The row frame for a GLOBAL index when that row is on screen (else null).</summary>
    public RectTransform SlotFor(int index)
    {
        var i = index - _first;
        // Null for an index off screen, or in a frame beyond the current Visible count.
        return i < 0 || i >= _slots.Count || i >= Visible ? null : _slots[i];
    }
}
