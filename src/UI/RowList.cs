/*
 * RowModel holds the presentation of one row: icon, names and the text for its cells. RowList
 * shows the current rows through a VList of RowView components. It keeps the rows, a function that
 * builds a RowModel for each row and a test for whether an item id is being taken, and applies all
 * three when a slot is bound. Selected and Hovered are indices into the rows; SetRows clamps or
 * clears them when the row count shrinks. Column positions are copied in, pushed to every existing
 * view and applied to each new one. IndexUnderPointer finds the row under the pointer by
 * hit-testing the views.
 */
using System;
using System.Collections.Generic;
using Hoard.Pure;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoard.UI
{
    // What a cell needs that isn't in the Core row: the object and its presentation.
    internal sealed class RowModel
    {
        public Sprite Icon;
        public bool Unknown;
        public string Name = "";
        public Color NameColor = Color.white;
        public string Type = "";
        public string Main = "";
        public string Enchants = "";
        public string Upgrade = "";
        public string BaseName = "";
        public string Prefab = "";
    }

    // The Hoard page's list: one line per row, scrolling, hover and one selection.
    internal sealed class RowList
    {
        public const float RowHeight = 32f;
        /// <summary>
        /// SetColumns reads this many entries from each array it is given.
        /// </summary>
        public const int Cells = 5;

        private readonly UiKit _kit;
        private readonly IRowHost _host;
        private readonly RectTransform _viewport;
        private readonly VList _list;
        private readonly List<RowView> _views = new List<RowView>();

        private IReadOnlyList<Row> _rows = new List<Row>();
        /// <summary>
        /// Placeholders until SetRows supplies the real model builder and taking test.
        /// </summary>
        private Func<Row, RowModel> _model = _ => new RowModel();
        private Func<UInt64, bool> _taking = _ => false;
        private readonly float[] _x = new float[Cells];
        private readonly float[] _w = new float[Cells];
        /// <summary>
        /// All five columns start shown until SetColumns says otherwise.
        /// </summary>
        private readonly bool[] _on = { true, true, true, true, true };

        public int Selected = -1;     // a Row index into the current rows, or -1
        public int Hovered = -1;
        /// <summary>
        /// Selected is only drawn while this is true; the index itself is kept either way.
        /// </summary>
        public bool SelectionVisible;

        public RowList(UiKit kit, IRowHost host, RectTransform viewport, Scrollbar bar)
        {
            _kit = kit;
            _host = host;
            _viewport = viewport;
            _list = new VList(viewport, bar, RowHeight, Create, Bind);
        }

        public VList List { get { return _list; } }
        public int Count { get { return _rows.Count; } }

        public Row RowAt(int index)
        {
            // Null for any index outside the current rows, including -1.
            return index >= 0 && index < _rows.Count ? _rows[index] : null;
        }

        public void SetColumns(float[] x, float[] w, bool[] on)
        {
            // The values are copied, so later changes to the caller's arrays have no effect until
            // SetColumns is called again.
            for (int c = 0; c < Cells; c++) { _x[c] = x[c]; _w[c] = w[c]; _on[c] = on[c]; }
            foreach (RowView v in _views) v.Columns(_x, _w, _on);
        }

        public void SetRows(IReadOnlyList<Row> rows, Func<Row, RowModel> model, Func<UInt64, bool> taking)
        {
            _rows = rows;
            _model = model;
            _taking = taking;
            // Example: Selected 10 with 4 new rows becomes 3; with 0 rows it becomes -1. A hover
            // past the end is cleared, not clamped.
            if (Selected >= rows.Count) Selected = rows.Count - 1;
            if (Hovered >= rows.Count) Hovered = -1;
            _list.SetCount(rows.Count);
        }

        public void Refresh()
        {
            // Rebinds the visible rows without a relayout.
            _list.Refresh(false);
        }

        // The row the pointer is over, polled from the pointer's screen position; -1 if none.
        public int IndexUnderPointer()
        {
            if (!_viewport.gameObject.activeInHierarchy) return -1;
            Vector2 p = ZInput.pointerPosition;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_viewport, p)) return -1;
            foreach (RowView v in _views)
            {
                // Skips views not bound to any row and views that are hidden.
                if (v.Index < 0 || !v.gameObject.activeSelf) continue;
                // Returns the first view that contains the pointer.
                if (RectTransformUtility.RectangleContainsScreenPoint((RectTransform)v.transform, p)) return v.Index;
            }
            return -1;
        }

        public int IndexOf(UInt64 itemId)
        {
            // A linear scan that returns the first row with this item id.
            for (int i = 0; i < _rows.Count; i++) if (_rows[i].ItemId == itemId) return i;
            return -1;
        }

        // ---------------------------------------------------------------------------------

        private RectTransform Create(int slot)
        {
            RectTransform rt = UiKit.NewRect(_viewport, "row" + slot);
            RowView view = rt.gameObject.AddComponent<RowView>();
            view.Build(_kit, _host, RowHeight);
            view.Columns(_x, _w, _on);
            _views.Add(view);
            return rt;
        }

        private void Bind(int slot, int data)
        {
            if (slot >= _views.Count) return;
            RowView v = _views[slot];
            // The index is stored even when negative, which is how IndexUnderPointer knows to skip
            // the view.
            v.Index = data;
            if (data < 0) return;
            Row r = _rows[data];
            // Hover and selection are compared by row index, so they follow the data, not the
            // slot, as the list scrolls.
            v.Show(_model(r), data, data == Hovered, SelectionVisible && data == Selected, _taking(r.ItemId));
        }
    }
}
