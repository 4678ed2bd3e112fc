/*
 * Builds one list row from a background image, a rarity bar, an icon and RowList.Cells text cells,
 * then places the cells from column arrays and repaints them from a RowModel. Build must run
 * before Columns or Show, since both use the images and cells it creates. Each pointer or drag
 * event is wrapped in UiKit.Guard under a short label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hoard.UI
{
    //// One row of the item list. The row itself owns the hover, the press, the click and
    //// the drag, and hands each to its host with the row's index.
    internal sealed class RowView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Stays -1 until set elsewhere, and the handlers pass it on unchanged.
        /// </summary>
        public int Index = -1;

        private static readonly Color Even = new Color(0f, 0f, 0f, 0.28f);
        private static readonly Color Odd = new Color(0f, 0f, 0f, 0.14f);
        private static readonly Color HoverColor = new Color(0.45f, 0.33f, 0.16f, 0.5f);
        private static readonly Color SelectColor = new Color(0.65f, 0.45f, 0.18f, 0.6f);

        private readonly TMP_Text[] _cells = new TMP_Text[RowList.Cells];
        private IRowHost _host;
        private Image _bg;
        private Image _bar;
        private Image _icon;

        internal void Build(UiKit kit, IRowHost host, float h)
        {
            _host = host;
            _bg = gameObject.AddComponent<Image>();
            _bg.color = Even;
            _bg.raycastTarget = true;
            _bar = UiKit.Image(transform, "rarity", Color.clear);
            UiKit.Place(_bar, 0f, 2f, 3f, h - 4f);
            _icon = UiKit.Image(transform, "icon", Color.white);
            _icon.preserveAspect = true;
            UiKit.Place(_icon, 6f, 2f, h - 4f, h - 4f);
            // Cell 0 shows the name, so it gets 17-point text; the other cells get 15.
            for (var i = 0; i < RowList.Cells; i++) _cells[i] = kit.Text(transform, "c" + i, i == 0 ? 17f : 15f, TextAlignmentOptions.MidlineLeft, null);
        }

        internal void Columns(float[] x, float[] w, bool[] on)
        {
            // 32 is both the width held back for the icon in the first column and the height of
            // every cell.
            var icon = 32f;
            for (var i = 0; i < RowList.Cells; i++)
            {
                var r = _cells[i];
                // With x[0]=0 and w[0]=200, cell 0 starts at 38 and is 160 wide. Every other cell
                // keeps its column start but loses 6 units at the right.
                var (px, pw) = i == 0 ? (x[0] + icon + 6f, w[0] - icon - 8f) : (x[i], w[i] - 6f);
                // Very narrow columns still get cells at least 10 wide.
                UiKit.Place(r, px, 0f, Mathf.Max(10f, pw), icon);
                // x, w and on each need at least RowList.Cells entries.
                r.gameObject.SetActive(on[i]);
            }
        }

        internal void Show(RowModel m, int index, bool hovered, bool selected, bool taking)
        {
            // Selection beats hover, and hover beats the stripes that alternate by index parity.
            _bg.color = selected ? SelectColor : hovered ? HoverColor : index % 2 == 0 ? Even : Odd;
            _bar.color = m.Unknown ? Color.clear : new Color(m.NameColor.r, m.NameColor.g, m.NameColor.b, 0.9f);
            _icon.enabled = m.Icon != null;
            _icon.sprite = m.Icon;
            // A row being taken, or an unknown item, drops the icon and all text to 0.45 alpha.
            var fade = taking || m.Unknown ? 0.45f : 1f;
            _icon.color = new Color(1f, 1f, 1f, fade);
            Set(0, m.Name, new Color(m.NameColor.r, m.NameColor.g, m.NameColor.b, fade));
            Set(1, m.Type, new Color(UiKit.Muted.r, UiKit.Muted.g, UiKit.Muted.b, fade));
            Set(2, m.Main, new Color(1f, 1f, 1f, fade));
            Set(3, m.Enchants, new Color(0.68f, 0.85f, 0.9f, fade));
            // While taking, the last cell shows the taking label in place of the upgrade text.
            Set(4, taking ? UiKit.L("$hoard_ui_taking") : m.Upgrade, new Color(UiKit.Muted.r, UiKit.Muted.g, UiKit.Muted.b, fade));
        }

        private void Set(int i, string text, Color c)
        {
            var tmp = _cells[i];
            // An unchanged string is not assigned again, but the colour is set on every call.
            if (tmp.text != text) tmp.text = text;
            tmp.color = c;
        }

        public void OnPointerEnter(PointerEventData e) => UiKit.Guard("row enter", () => _host.RowEnter(Index));
        public void OnPointerExit(PointerEventData e) => UiKit.Guard("row exit", () => _host.RowExit(Index));
        public void OnPointerDown(PointerEventData e) => UiKit.Guard("row press", () => _host.RowPointerDown(Index, e));
        public void OnPointerClick(PointerEventData e) => UiKit.Guard("row click", () => _host.RowClick(Index, e));
        public void OnBeginDrag(PointerEventData e) => UiKit.Guard("row drag", () => _host.RowBeginDrag(Index, e));
        /// <summary>
        /// Only the event goes to the host, with no row index, unlike the begin and end of the
        /// drag.
        /// </summary>
        public void OnDrag(PointerEventData e) => UiKit.Guard("row drag", () => _host.RowDrag(e));
        public void OnEndDrag(PointerEventData e) => UiKit.Guard("row drop", () => _host.RowEndDrag(Index, e));
    }
}
