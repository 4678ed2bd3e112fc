/*
 * Shows a scrolling log of HistoryEntry records, one fixed-height line each, through a VList that
 * builds line slots with Create and fills them with Bind. Show swaps in the entries, stamps the
 * current time, and either sizes the list or shows a loading or empty message in its place. While
 * the tab is shown, Tick keeps the list moving and every ten seconds re-reads the clock and
 * rebinds the visible lines, so their ages stay current. The strings for each line come from
 * UiLogic.History. Item names and icons are looked up from ObjectDB once per prefab hash and
 * cached until ForgetLooks clears the cache.
 */
using System;
using System.Collections.Generic;
using Hoard.Pure;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoard.UI
{
    // The Activity tab: a log of what came back out of the hoard, and by whom.
    // It is hidden rather than destroyed, so switching to it and back is instant.
    internal sealed class HistoryTab
    {
        // What each line shows, in order: when it happened, who it was, and what was done.
        // The item name and its icon take the rest of the line.
        private static readonly float[] Widths = { 104f, 176f, 214f };

        // Two tones a titch apart so rows track.
        private static readonly Color Even = new Color(0f, 0f, 0f, 0.28f);
        /// <summary>
        /// Bind picks between the two tones by entry index, not by slot, so a stripe stays with its
        /// entry as the list scrolls.
        /// </summary>
        private static readonly Color Odd = new Color(0f, 0f, 0f, 0.14f);

        /// <summary>
        /// One value sets the list's row pitch, each cell's height, the whole-row snapping of the
        /// viewport and the gap after the icon.
        /// </summary>
        public const float RowHeight = 28f;
        private const float AgeRefreshSeconds = 10f;

        private readonly UiKit _kit;
        private readonly RectTransform _root;
        private readonly RectTransform _viewport;
        private readonly Scrollbar _bar;
        private readonly VList _list;
        private readonly TMP_Text _empty;
        private readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Keyed by prefab hash. Failed lookups are cached too, as an ItemLook with no name or
        /// icon.
        /// </summary>
        private readonly Dictionary<int, ItemLook> _looks = new Dictionary<int, ItemLook>();
        /// <summary>
        /// Starts empty, so Bind's range check rejects every index until Show supplies real
        /// entries.
        /// </summary>
        private IReadOnlyList<HistoryEntry> _entries = Array.Empty<HistoryEntry>();
        /// <summary>
        /// Unix milliseconds read once at Show and at each age refresh. Every line bound in one
        /// pass measures its age against this same instant.
        /// </summary>
        private long _now;
        // The ages on screen are repainted every AgeRefreshSeconds while the tab is shown.
        private float _nextAge;

        public HistoryTab(UiKit kit, RectTransform parent)
        {
            _kit = kit;
            _root = UiKit.NewRect(parent, "history");

            _viewport = UiKit.NewRect(_root, "lines");
            // The field is a raycast target and the line backgrounds are not, so pointer events
            // anywhere over the list land on the viewport.
            Image field = _viewport.gameObject.AddComponent<Image>();
            field.color = new Color(0f, 0f, 0f, 0.25f);
            field.raycastTarget = true;
            // Clips any line that extends past the viewport's edges.
            _viewport.gameObject.AddComponent<RectMask2D>();

            _bar = Popup.MakeScrollbar(_root);
            // The list calls Create(slot) to build a line and Bind(slot, entryIndex) to fill it.
            _list = new VList(_viewport, _bar, RowHeight, Create, Bind);

            // Empty and loading read as such, not as a window of nothing.
            _empty = kit.Text(_viewport, "empty", 16f, TextAlignmentOptions.Center, UiKit.Muted);
            _empty.textWrappingMode = TextWrappingModes.Normal;

            // Starts hidden; SetShown and the Shown property work from this active flag.
            _root.gameObject.SetActive(false);
        }

        public VList List { get { return _list; } }
        public bool Shown { get { return _root.gameObject.activeSelf; } }

        public void SetShown(bool on) { if (_root.gameObject.activeSelf != on) _root.gameObject.SetActive(on); }

        public void Place(float x, float y, float w, float h)
        {
            UiKit.Place(_root, x, y, w, h);
            // Leaves 16 px on the right: a 4 px gap and the 12 px scrollbar placed just after it.
            float listW = w - 16f;
            // Whole rows only.
            float listH = Mathf.Max(RowHeight, Mathf.Floor(h / RowHeight) * RowHeight);
            UiKit.Place(_viewport, 0f, 0f, listW, listH);
            UiKit.Place(_bar.transform as RectTransform, listW + 4f, 0f, 12f, listH);
            UiKit.Place(_empty, 20f, 20f, listW - 40f, 60f);
            // The size may have changed, so the list relays out as well as rebinding.
            _list.Refresh(relayout: true);
        }

        public void Show(IReadOnlyList<HistoryEntry> entries, bool loading)
        {
            // A null list is treated as no entries.
            _entries = entries ?? Array.Empty<HistoryEntry>();
            _now = NowMs();
            // The lines bound below already use the fresh time, so the next age repaint is pushed
            // a full interval out.
            _nextAge = Time.unscaledTime + AgeRefreshSeconds;
            _list.SetCount(_entries.Count);
            // With entries there is no message. Without entries, loading chooses the loading text
            // and otherwise the empty text, for example 0 entries with loading true gives the
            // localized "$hoard_history_loading".
            string message = _entries.Count > 0 ? "" : UiKit.L(loading ? "$hoard_history_loading" : "$hoard_history_empty");
            if (_empty.text != message) _empty.text = message;
            _empty.gameObject.SetActive(message.Length > 0);
        }

        public void Tick()
        {
            if (!Shown) return;
            _list.Tick(3);
            if (Time.unscaledTime < _nextAge) return;
            _nextAge = Time.unscaledTime + AgeRefreshSeconds;
            _now = NowMs();
            // No relayout is needed: only the age text changes, and rebinding recomputes it from
            // the new _now.
            _list.Refresh(relayout: false);
        }

        /// <summary>
        /// Moves relative to the first visible entry; a negative count scrolls up.
        /// </summary>
        public void Scroll(int rows) { _list.ScrollTo(_list.First + rows, fromBar: false); }
        /// <summary>
        /// The next Bind of each item looks it up again from ObjectDB.
        /// </summary>
        public void ForgetLooks() { _looks.Clear(); }

        // ---------------------------------------------------------------------------------

        private sealed class Line
        {
            public Image Bg;
            public Image Icon;
            public TMP_Text When, Who, What, Item;
        }

        private RectTransform Create(int slot)
        {
            RectTransform rt = UiKit.NewRect(_viewport, "line" + slot);
            Line line = new Line { Bg = rt.gameObject.AddComponent<Image>() };
            line.Bg.color = Even;
            line.Bg.raycastTarget = false;

            // Cells are laid out left to right from Widths, each a little narrower than its column;
            // the icon and the item name follow the last one.
            float x = 6f;
            // Example, from x = 6: When sits at 6 and is 98 wide, Who at 110 and 170 wide, What at
            // 286 and 208 wide. The icon then sits at 500, and the item name runs from 530 to 6 px
            // short of the right edge.
            line.When = Cell(rt, "when", 14f, UiKit.Muted, x, Widths[0] - 6f);
            x += Widths[0];
            line.Who = Cell(rt, "who", 15f, UiKit.Beige, x, Widths[1] - 6f);
            x += Widths[1];
            line.What = Cell(rt, "what", 15f, Color.white, x, Widths[2] - 6f);
            x += Widths[2];
            line.Icon = UiKit.Image(rt, "icon", Color.white, false);
            line.Icon.preserveAspect = true;
            UiKit.Place(line.Icon, x, 2f, 24f, 24f);
            line.Item = _kit.Text(rt, "item", 15f, TextAlignmentOptions.Left, null);
            UiKit.Stretch(line.Item.rectTransform, x + RowHeight + 2f, 0f, 6f, 0f);
            // Bind finds a line as _lines[slot], so the order of this list is what ties a slot
            // number to its line.
            _lines.Add(line);
            return rt;
        }

        private TMP_Text Cell(RectTransform row, string name, float size, Color color, float x, float w)
        {
            TMP_Text t = _kit.Text(row, name, size, TextAlignmentOptions.Left, color);
            // Rich text is off, so text containing angle brackets shows literally instead of being
            // read as tags.
            t.richText = false;
            UiKit.Place(t, x, 0f, w, RowHeight);
            return t;
        }

        private void Bind(int slot, int data)
        {
            // A slot with no built line, or an index outside the current entries, leaves the line
            // showing whatever it showed before.
            if (slot >= _lines.Count || data < 0 || data >= _entries.Count) return;
            Line line = _lines[slot];
            HistoryEntry e = _entries[data];
            // Turns the entry into display strings, using _now for the age, UiKit.L to localize
            // and BaseName to name the item.
            HistoryLine L = UiLogic.History(e, _now, UiKit.L, BaseName);

            line.Bg.color = data % 2 == 0 ? Even : Odd;
            Set(line.When, L.When);
            Set(line.Who, L.Who);
            Set(line.What, L.What);
            Set(line.Item, L.Item);
            // Unknown items are muted; known ones take their rarity colour.
            line.Item.color = L.Unknown ? UiKit.Muted : ElUi.RarityColor(L.Rarity);
            // An icon is fetched only for a known item. A lookup that found nothing yields null,
            // and that hides the Image.
            Sprite icon = L.HasItem && !L.Unknown ? Look(e.PrefabHash).Icon : null;
            line.Icon.enabled = icon != null;
            line.Icon.sprite = icon;
        }

        private static void Set(TMP_Text t, string text) { if (t.text != text) t.text = text; }

        // The item's display name, looked up by its prefab.
        private string BaseName(int prefab) { return Look(prefab).Name; }

        /// <summary>
        /// Both fields stay null when the prefab or its ItemDrop can't be found.
        /// </summary>
        private sealed class ItemLook { public string Name; public Sprite Icon; }

        private ItemLook Look(int prefab)
        {
            ItemLook l;
            if (_looks.TryGetValue(prefab, out l)) return l;
            l = new ItemLook();
            try
            {
                // With no ObjectDB yet, nothing is found and the empty look is cached like any
                // other result.
                GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                    l.Name = UiKit.L(s.m_name);
                    // Uses the first icon; with none, Icon stays null.
                    l.Icon = s.m_icons != null && s.m_icons.Length > 0 ? s.m_icons[0] : null;
                }
            }
            catch (Exception ex) { Log.Debug("ui", "History: prefab " + prefab + " lookup threw " + Log.Innermost(ex)); }
            // The result is stored even after a miss or an exception, so a bad prefab is looked up
            // only once until ForgetLooks.
            _looks[prefab] = l;
            return l;
        }

        /// <summary>
        /// Unix epoch milliseconds in UTC, the unit _now carries into UiLogic.History.
        /// </summary>
        private static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
    }
}
