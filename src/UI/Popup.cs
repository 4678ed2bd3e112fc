/*
 * Shows a dropdown of PopupItem entries over a full-screen transparent blocker. Both are built
 * once, then shown and hidden by Open and Close. Open sizes the panel to at most twelve lines,
 * hangs it below an anchor, shows a scrollbar only for longer lists, scrolls to the selected item
 * and keeps the panel on screen. The lines are buttons recycled by a VList. Clicking one maps its
 * slot to an item index through the list's first visible entry, closes the popup, then runs that
 * item's action. While open, Tick scrolls the list and closes it on Escape.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoard.UI
{
    // A small dropdown list for the few places where a button row doesn't fit: choosing the
    // content page, choosing a column to sort by, choosing a character.
    //
    // It is built once and reused.
    internal sealed class Popup
    {
        public const float LineH = 26f;
        /// <summary>
        /// Past this many items the panel stops growing and the scrollbar appears.
        /// </summary>
        private const int MaxLines = 12;

        private readonly UiKit _kit;
        private readonly GameObject _blocker;     // click outside the list to close it
        private readonly RectTransform _panel;
        private readonly RectTransform _viewport;
        private readonly RectTransform _bar;
        private readonly VList _list;
        private readonly List<Button> _buttons = new List<Button>();
        /// <summary>
        /// Open keeps the caller's list itself, not a copy.
        /// </summary>
        private List<PopupItem> _items = new List<PopupItem>();
        private float _width = 200f;

        // The blocker is transparent: it only catches clicks outside the list.
        public Popup(UiKit kit, Transform canvasRoot)
        {
            _kit = kit;

            // A transparent raycast target stretched over the whole canvas root, so any click that
            // misses the panel hits the blocker and closes the popup.
            Image blockerImage = UiKit.Image(canvasRoot, "hoard_popup_blocker", new Color(0, 0, 0, 0), true);
            UiKit.Stretch(blockerImage.transform as RectTransform, 0, 0, 0, 0);
            Button close = blockerImage.gameObject.AddComponent<Button>();
            // No transition, so the invisible blocker never tints when hovered or pressed.
            close.transition = Selectable.Transition.None;
            close.onClick.AddListener(Close);
            _blocker = blockerImage.gameObject;

            Image panelImage = UiKit.Image(canvasRoot, "hoard_popup", new Color(0.08f, 0.07f, 0.06f, 0.97f), true);
            _panel = panelImage.transform as RectTransform;

            _viewport = UiKit.NewRect(_panel, "lines");
            Scrollbar bar = MakeScrollbar(_panel);
            _bar = bar.transform as RectTransform;
            _list = new VList(_viewport, bar, LineH, CreateLine, BindLine);

            // Both stay hidden until Open.
            _blocker.SetActive(false);
            _panel.gameObject.SetActive(false);
        }

        // Shared with the Activity page's list.
        internal static Scrollbar MakeScrollbar(Transform parent)
        {
            // Builds a default TextMeshPro scrollbar and reparents it without keeping its world
            // position, so it takes the parent's local space.
            GameObject resObj = TMP_DefaultControls.CreateScrollbar(new TMP_DefaultControls.Resources());
            resObj.transform.SetParent(parent, false);
            // Puts the new scrollbar on its parent's layer.
            UiKit.SetLayer(resObj, parent.gameObject.layer);
            resObj.GetComponent<Image>().color = new Color(0, 0, 0, 0.5f);
            Scrollbar bar = resObj.GetComponent<Scrollbar>();
            // The handle is tinted only when the scrollbar's target graphic is an Image.
            Image handle = bar.targetGraphic as Image;
            if (handle != null) handle.color = new Color(0.80f, 0.62f, 0.35f, 0.9f);
            return bar;
        }

        public void Open(RectTransform anchor, List<PopupItem> items, float width, float scale)
        {
            _items = items;
            _width = width;
            // Examples: 3 items give 78 + 8 = 86 px; 0 items still give one line, 34 px; 20 items
            // cap at 12 lines, 320 px.
            float rows = Mathf.Clamp(items.Count, 1, MaxLines) * LineH;
            float panelH = rows + 8f;

            // Blocker first, then panel, so the panel draws above the blocker and both draw above
            // everything else under the canvas root.
            _blocker.transform.SetAsLastSibling();
            _panel.SetAsLastSibling();
            _panel.localScale = new Vector3(scale, scale, 1f);
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes the position set below the panel's top-left corner.
            _panel.pivot = new Vector2(0f, 1f);
            _panel.sizeDelta = new Vector2(width, panelH);

            // Hang the panel from the anchor's bottom-left corner.
            Vector3[] corners = new Vector3[4];
            anchor.GetWorldCorners(corners);
            _panel.position = corners[0]; // the anchor's bottom-left

            // The 16 px right inset leaves room for the 10 px scrollbar placed at width - 14.
            UiKit.Stretch(_viewport, 4f, 4f, items.Count > MaxLines ? 16f : 4f, 4f);
            _bar.gameObject.SetActive(items.Count > MaxLines);
            UiKit.Place(_bar, width - 14f, 4f, 10f, panelH - 8f);

            _blocker.SetActive(true);
            _panel.gameObject.SetActive(true);

            _list.SetCount(items.Count);
            // Open scrolled to the current choice.
            _list.ScrollTo(Math.Max(0, items.FindIndex(i => i.Selected)), fromBar: false);
            // Runs after positioning, so a panel hung near a screen edge is pulled back into view.
            Utils.ClampUIToScreen(_panel);
        }

        public void Close()
        {
            if (_blocker != null) _blocker.SetActive(false);
            if (_panel != null) _panel.gameObject.SetActive(false);
        }

        public bool IsOpen { get { return _panel.gameObject.activeSelf; } }

        // While open: scroll the list, and Escape closes it.
        public void Tick()
        {
            if (!IsOpen) return;
            _list.Tick(2);
            if (ZInput.GetKeyDown(KeyCode.Escape, true)) Close();
        }

        // ---------------------------------------------------------------------------------

        private RectTransform CreateLine(int slot)
        {
            // The button keeps only its slot; which item the slot shows is resolved at click time
            // in Pick.
            int local = slot;
            Button b = _kit.Button(_viewport, "line" + slot, "", 15f, () => Pick(local));
            TMP_Text label = UiKit.Label(b);
            if (label != null)
            {
                label.alignment = TextAlignmentOptions.Left;
                UiKit.Stretch(label.transform as RectTransform, 8f, 1f, 4f, 1f);
            }
            _buttons.Add(b);
            return b.transform as RectTransform;
        }

        private void BindLine(int slot, int data)
        {
            // A negative data index leaves the button as it was.
            if (slot >= _buttons.Count || data < 0) return;
            PopupItem item = _items[data];
            Button b = _buttons[slot];
            TMP_Text label = UiKit.Label(b);
            if (label != null)
            {
                // Headers sit flush and orange; choices are indented two spaces and use their own
                // colour.
                label.text = item.Header ? item.Label : "  " + item.Label;
                label.color = item.Header ? UiKit.Orange : item.Color;
            }
            UiKit.Tint(b, item.Selected ? new Color(0.5f, 0.36f, 0.16f, 0.95f) : new Color(0.12f, 0.1f, 0.08f, 0.9f));
        }

        private void Pick(int slot)
        {
            // Example: with entry 5 first on screen, a click on slot 2 picks item 7.
            int data = _list.First + slot;
            if (data < 0 || data >= _items.Count) return;
            Action act = _items[data].OnClick;
            // Closing first means an action that opens the popup again is not undone by this
            // close.
            Close();
            act();
        }
    }
}
