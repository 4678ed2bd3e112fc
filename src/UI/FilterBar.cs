/*
 * Builds a filter row (search box, rarity chips, type and biome popup buttons, a drawer toggle and
 * a clear button) and a hidden drawer (minimum quality stepper, set-only toggle, enchant picker
 * and mode, up to three stat rows), all of which edit one shared QuerySpec. Each handler mutates
 * the spec and then calls Changed, which re-renders every widget from the spec and notifies the
 * host through FiltersChanged. Render reads host.Avail to hide controls that have nothing to
 * offer, unless the spec already uses them. Stat rows live as drafts, and Apply rebuilds
 * spec.StatRows only from drafts whose text parses, so half-typed values stay on screen without
 * reaching the query. Popups, the enchant picker and tooltips are delegated to the host.
 */
using Hoard.Pure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoard.UI
{
    // The filter row under the rail and its expandable drawer. It builds the
    // pickers; the catalog, the window and the popups belong to the host.
    internal sealed class FilterBar
    {
        /// <summary>
        /// Height of the main row and of each drawer line; the rarity chips also step by it
        /// horizontally, so each 26-wide chip leaves a 4-unit gap.
        /// </summary>
        public const float RowH = 30f;
        /// <summary>
        /// Holds both drawer lines: the second line starts at RowH + 8 = 38 and ends at 68, inside
        /// 76.
        /// </summary>
        public const float DrawerH = 76f;

        private readonly UiKit _kit;
        private readonly IFilterHost _host;
        /// <summary>
        /// Shared with the host and mutated in place by every handler; the field is readonly, so
        /// the host sees each edit through the same reference.
        /// </summary>
        private readonly QuerySpec _spec;

        private readonly TMP_InputField _search;
        /// <summary>
        /// Chip index equals the rarity value stored in _spec.Rarities.
        /// </summary>
        private readonly Button[] _chips = new Button[ElUi.RarityCount];
        private readonly Button _type, _biome, _more, _clear;

        private readonly RectTransform _drawer;
        private TMP_Text _minLabel;
        private Button _minDown;
        private TMP_Text _minValue;
        private Button _minUp;
        private Button _set;
        private TMP_Text _enchLabel;
        private Button _pick, _mode;
        private Button _addStat;

        // One editable draft per stat row.
        private sealed class Draft { public Stat Stat; public StatCmp Cmp; public string Text = ""; }
        /// <summary>
        /// At most three entries, in slot order: _drafts[s] is shown by _slots[s], and slots past
        /// the count are hidden in Render.
        /// </summary>
        private readonly List<Draft> _drafts = new List<Draft>();
        /// <summary>
        /// Built once in BuildDrawer; the count of three matches the draft cap enforced in SetStat
        /// and Render.
        /// </summary>
        private readonly StatSlot[] _slots = new StatSlot[3];

        private sealed class StatSlot
        {
            public RectTransform Root;
            public Button Stat, Cmp;
            public TMP_InputField Value;
            public Button Remove;
        }

        /// <summary>
        /// Only SetDrawer and RestoreDrawer change this; Render skips all drawer widgets while it
        /// is false.
        /// </summary>
        public bool DrawerOpen { get; private set; }

        /// <summary>
        /// Lays widgets left to right from x along one row at y, advancing cx by each width plus a
        /// gap, then builds the drawer just below the row and hides it. Nothing is rendered here
        /// and the buttons start with empty labels, so Render must run before the bar shows real
        /// text.
        /// </summary>
        public FilterBar(UiKit kit, IFilterHost host, QuerySpec spec, RectTransform parent,
            float x, float y, float width)
        {
            _kit = kit;
            _host = host;
            _spec = spec;

            float cx = x;
            _search = kit.Input(parent, "search", UiKit.L("$hoard_ui_search"), 15f, 60);
            UiKit.Place(_search, cx, y, 190f, RowH);
            // Every keystroke goes straight into the spec, with null turned into an empty string,
            // and the host is told at once.
            _search.onValueChanged.AddListener(t => UiKit.Guard("search", () =>
            {
                _spec.Text = t ?? "";
                _host.FiltersChanged();
            }));
            cx += 190f + 8f;

            for (int i = 0; i < _chips.Length; i++)
            {
                // Copied so each lambda captures its own index instead of the shared loop
                // variable.
                int rarity = i;
                _chips[i] = kit.Button(parent, "rarity" + i, "", 14f,
                    () => ToggleRarity(rarity));
                // Chip i sits at cx + i * 30 and is 26 wide, so the third chip starts at cx + 60;
                // y + 2 centres the 26-high chip in the 30-high row.
                UiKit.Place(_chips[i], cx + i * RowH, y + 2f, 26f, 26f);
                if (host.TooltipPrefab != null)
                {
                    var tip = _chips[i].gameObject.AddComponent<UITooltip>();
                    tip.m_tooltipPrefab = host.TooltipPrefab;
                    tip.m_topic = ElUi.RarityName(rarity);
                    tip.m_text = "$hoard_ui_rarity_tip";
                }
            }
            cx += _chips.Length * RowH + 4f;

            _type = kit.Button(parent, "type", "", 15f, OpenType);
            UiKit.Place(_type, cx, y, 120f, RowH); cx += 120f + 8f;
            _biome = kit.Button(parent, "biome", "", 15f, OpenBiome);
            UiKit.Place(_biome, cx, y, 120f, RowH); cx += 120f + 8f;

            // Goes through SetDrawer, so the host also receives DrawerChanged.
            _more = kit.Button(parent, "more", "", 15f, () => SetDrawer(!DrawerOpen));
            UiKit.Place(_more, cx, y, 90f, RowH); cx += 90f + 8f;
            // The clear button is min(70, space left) wide; for example, with 50 units left before
            // x + width, it is 50 wide.
            _clear = kit.Button(parent, "clear", UiKit.L("$hoard_ui_clear"), 15f, ClearAll);
            // Clamped to the width.
            UiKit.Place(_clear, cx, y, Mathf.Min(70f, x + width - cx), RowH);

            // The drawer starts 6 units below the row and is hidden at once, which matches
            // DrawerOpen starting false.
            _drawer = UiKit.NewRect(parent, "drawer");
            UiKit.Place(_drawer, x, y + RowH + 6f, width, DrawerH);
            BuildDrawer(width);
            _drawer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Drawer children are placed relative to _drawer: line one at y 0, line two at RowH + 8.
        /// </summary>
        private void BuildDrawer(float width)
        {
            UiKit kit = _kit;

            // Line 1: minimum quality, set-only, enchantment.
            float cx = 0f;
            _minLabel = kit.Text(_drawer, "minlabel", 15f, TextAlignmentOptions.Right, UiKit.Beige);
            UiKit.Place(_minLabel, cx, 0f, 168f, RowH);
            _minLabel.text = UiKit.L("$hoard_ui_minupgrade");
            cx += 168f + 6f;
            _minDown = kit.Button(_drawer, "mindown", "-", 18f, () => StepMin(-1));
            UiKit.Place(_minDown, cx, 0f, 28f, RowH);
            _minValue = kit.Text(_drawer, "minvalue", 16f, TextAlignmentOptions.Center);
            UiKit.Place(_minValue, cx + 30f, 0f, 36f, RowH);
            _minUp = kit.Button(_drawer, "minup", "+", 18f, () => StepMin(1));
            UiKit.Place(_minUp, cx + 68f, 0f, 28f, RowH);
            // The minus button is 28 wide, the value sits at +30 and is 36 wide, and the plus
            // button sits at +68 and is 28 wide, ending at +96; advancing 112 leaves a 16-unit gap
            // before the set toggle.
            cx += 112f;
            _set = kit.Button(_drawer, "set", UiKit.L("$hoard_ui_setonly"), 15f, ToggleSet);
            UiKit.Place(_set, cx, 0f, 150f, RowH); cx += 150f + 16f;

            _enchLabel = kit.Text(_drawer, "enchlabel", 15f, TextAlignmentOptions.Right, UiKit.Beige);
            UiKit.Place(_enchLabel, cx, 0f, 110f, RowH);
            _enchLabel.text = UiKit.L("$hoard_ui_enchants");
            cx += 116f;
            // Passes its own rect to the host as the anchor for the picker.
            _pick = kit.Button(_drawer, "pick", "", 15f, () => _host.OpenPicker(_pick.transform as RectTransform));
            UiKit.Place(_pick, cx, 0f, 124f, RowH); cx += 130f;
            _mode = kit.Button(_drawer, "mode", "", 15f, ToggleMode);
            UiKit.Place(_mode, cx, 0f, Mathf.Min(56f, width - cx), RowH);
            if (_host.TooltipPrefab != null)
            {
                var tip = _mode.gameObject.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = _host.TooltipPrefab;
                tip.m_text = "$hoard_ui_all_tip";
            }

            // Line 2: up to 3 stat rows, each = stat | cmp | value | remove.
            float w = (width - 24f) / 3f;
            // Each slot is w = (width - 24) / 3 wide with 12-unit gaps; a width of 624 gives w 200
            // and slots at x 0, 212 and 424. Inside a slot, the stat button takes w - 142, then
            // come the comparison (40), the value (64) and remove (26), each after a 4-unit gap.
            for (int s = 0; s < _slots.Length; s++)
            {
                int slot = s;
                StatSlot ss = new StatSlot { Root = UiKit.NewRect(_drawer, "stat" + s) };
                UiKit.Place(ss.Root, s * (w + 12f), RowH + 8f, w, RowH);
                ss.Stat = kit.Button(ss.Root, "stat", "", 15f, () => OpenStat(slot));
                UiKit.Place(ss.Stat, 0f, 0f, w - 142f, RowH);
                ss.Cmp = kit.Button(ss.Root, "cmp", "", 16f, () => ToggleCmp(slot));
                UiKit.Place(ss.Cmp, w - 138f, 0f, 40f, RowH);
                ss.Value = kit.Input(ss.Root, "value", UiKit.L("$hoard_ui_value"), 15f, 8);
                UiKit.Place(ss.Value, w - 94f, 0f, 64f, RowH);
                // Typing updates only this slot's draft text, and Apply then decides whether it
                // reaches the spec.
                ss.Value.onValueChanged.AddListener(t => UiKit.Guard("stat value", () => SetValue(slot, t)));
                ss.Remove = kit.Button(ss.Root, "remove", "x", 15f, () => RemoveStat(slot));
                UiKit.Place(ss.Remove, w - 26f, 0f, 26f, RowH);
                _slots[s] = ss;
            }
            // Slot -1 means append a new draft; the button is moved to the next free slot by
            // Render.
            _addStat = kit.Button(_drawer, "addstat", UiKit.L("$hoard_ui_addstat"), 15f, () => OpenStat(-1));
            UiKit.Place(_addStat, 0f, RowH + 8f, 110f, RowH);
        }

        // ---- state ---------------------------------------------------

        // Every editable widget; the search box is not under the drawer.
        public IEnumerable<TMP_InputField> Inputs()
        {
            // Yields four fields: the search box, then all three stat value fields, including
            // those in hidden rows.
            yield return _search;
            foreach (var ss in _slots) yield return ss.Value;
        }

        /// <summary>
        /// Returns early when the state is unchanged, so DrawerChanged fires only on real
        /// transitions; it renders before telling the host, so the drawer widgets are already
        /// current.
        /// </summary>
        public void SetDrawer(bool open)
        {
            if (DrawerOpen == open) return;
            DrawerOpen = open;
            _drawer.gameObject.SetActive(open);
            Render();
            _host.DrawerChanged(open);
        }

        // Shows or hides the drawer without firing DrawerChanged.
        public void RestoreDrawer(bool open)
        {
            // Does not render either, so the drawer contents update on the next Render.
            DrawerOpen = open;
            _drawer.gameObject.SetActive(open);
        }

        /// <summary>
        /// Rebuilds every label, tint and visibility from _spec and host.Avail, and never writes
        /// the spec, so it can run any number of times. A control stays visible while the spec uses
        /// it, even when availability offers nothing, so an active filter can always be seen and
        /// undone.
        /// </summary>
        public void Render()
        {
            Availability a = _host.Avail;

            // search text is user-owned while focused.
            if (_search.text != _spec.Text && !_search.isFocused) _search.SetTextWithoutNotify(_spec.Text);

            bool showRarity = a.Rarity || _spec.Rarities.Count > 0;
            for (int i = 0; i < _chips.Length; i++)
            {
                Button b = _chips[i];
                b.gameObject.SetActive(showRarity);
                bool on = _spec.Rarities.Contains(i);
                Color c = ElUi.RarityColor(i);
                // An active chip gets the full colour; an inactive one is scaled to 45% at alpha
                // 0.75, so (1, 0.5, 0) becomes (0.45, 0.225, 0, 0.75).
                UiKit.Tint(b, on ? new Color(c.r, c.g, c.b, 1f) : new Color(c.r * 0.45f, c.g * 0.45f, c.b * 0.45f, 0.75f));
                var t = UiKit.Label(b);
                if (t != null)
                {
                    string name = ElUi.RarityName(i);
                    // Shows the first two characters of the rarity name; an empty name falls back
                    // to the 1-based index, so chip 0 shows "1".
                    t.text = name.Length > 0 ? name.Substring(0, Math.Min(2, name.Length)) : (i + 1).ToString(CultureInfo.InvariantCulture);
                    t.color = on ? Color.black : Color.white;
                }
            }

            bool showType = a.Types.Count > 0 || _spec.Type != null || _spec.Group != null;
            _type.gameObject.SetActive(showType);
            SetLabel(_type, TypeLabel(), _spec.Type != null || _spec.Group != null);

            bool showBiome = a.Biomes.Count > 0 || _spec.Biome != null;
            _biome.gameObject.SetActive(showBiome);
            SetLabel(_biome, _spec.Biome == null ? UiKit.L("$hoard_ui_anybiome") : WindowView.BiomeName(_spec.Biome), _spec.Biome != null);

            // Shows the localized More text followed by the count in parentheses, and highlights
            // it while the drawer is open or any drawer filter is set.
            int drawerCount = UiLogic.DrawerFilterCount(_spec);
            SetLabel(_more,
                drawerCount > 0 ? string.Format("{0} ({1})", UiKit.L("$hoard_ui_more"), drawerCount)
                                : UiKit.L("$hoard_ui_more"),
                DrawerOpen || drawerCount > 0);
            // Drafts count as well, because a row with unparsed text exists only in _drafts and
            // not in the spec.
            _clear.interactable = UiLogic.AnyFilter(_spec) || _drafts.Count > 0;

            if (!DrawerOpen) return;

            // A minimum of 1 or less shows "-" and disables the minus button, since StepMin never
            // goes below 1.
            _minValue.text = _spec.MinQuality > 1 ? _spec.MinQuality.ToString(CultureInfo.InvariantCulture) : "-";
            _minDown.interactable = _spec.MinQuality > 1;

            bool showSets = a.Sets || _spec.SetOnly;
            _set.gameObject.SetActive(showSets);
            SetLabel(_set, UiKit.L("$hoard_ui_setonly"), _spec.SetOnly);

            bool showEnch = a.Effects || _spec.Enchants.Count > 0;
            _enchLabel.gameObject.SetActive(showEnch);
            _pick.gameObject.SetActive(showEnch);
            _mode.gameObject.SetActive(showEnch);
            SetLabel(_pick, _spec.Enchants.Count > 0
                ? UiLogic.Fill(UiKit.L("$hoard_ui_picked"), _spec.Enchants.Count.ToString(CultureInfo.InvariantCulture))
                : UiKit.L("$hoard_ui_pick"), _spec.Enchants.Count > 0);
            // The mode button is never highlighted; only its text tells All from Any.
            SetLabel(_mode, UiKit.L(_spec.EnchantMode == EnchantMode.All ? "$hoard_ui_all" : "$hoard_ui_any"), false);

            // An unset row shows its blank field empty.
            for (int s = 0; s < _slots.Length; s++)
            {
                StatSlot ss = _slots[s];
                // Slots past the draft count are hidden, so a removed row disappears without
                // clearing its widgets.
                bool has = s < _drafts.Count;
                ss.Root.gameObject.SetActive(has);
                if (has)
                {
                    Draft d = _drafts[s];
                    SetLabel(ss.Stat, UiKit.L(Query.StatToken(d.Stat)), true);
                    SetLabel(ss.Cmp, d.Cmp == StatCmp.AtLeast ? ">=" : "<=", false);
                    // Uses the same focus rule as the search box, so a draft's text never
                    // overwrites what the user is typing.
                    if (!ss.Value.isFocused && ss.Value.text != d.Text) ss.Value.SetTextWithoutNotify(d.Text);
                    // Warn only on unparseable text; an empty row is not an error.
                    bool ok = d.Text.Length == 0 || UiLogic.TryParseNumber(d.Text, out _);
                    ss.Value.textComponent.color = ok ? Color.white : UiKit.Warn;
                }
            }
            // Hide the add control once every row is in use or no stat is offered.
            bool canAdd = _drafts.Count < 3 && AnyStatAvailable(a);
            _addStat.gameObject.SetActive(canAdd);
            if (canAdd)
            {
                // Reads slot 0's width from its sizeDelta and places the add button where the next
                // row would go; with one draft and a width of 200 it lands at x 212.
                float slotW = _slots[0].Root.sizeDelta.x;
                UiKit.Place(_addStat, _drafts.Count * (slotW + 12f), RowH + 8f, 110f, RowH);
            }
        }

        /// <summary>
        /// True as soon as any stat index is offered.
        /// </summary>
        private static bool AnyStatAvailable(Availability a)
        {
            for (int i = 0; i < Row.StatCount; i++) if (a.Stats[i]) return true;
            return false;
        }

        /// <summary>
        /// Writes the text only when it differs, colours it orange when active and white otherwise,
        /// and does nothing for a button without a label.
        /// </summary>
        private static void SetLabel(Button b, string text, bool active)
        {
            var t = UiKit.Label(b);
            if (t != null) { if (t.text != text) t.text = text; t.color = active ? UiKit.Orange : Color.white; }
        }

        /// <summary>
        /// A non-null type wins over a group; an empty type string is shown as unclassified.
        /// </summary>
        private string TypeLabel()
        {
            if (_spec.Type != null) return _spec.Type.Length == 0 ? UiKit.L("$hoard_unclassified") : WindowView.TypeName(_spec.Type);
            if (_spec.Group != null) return UiKit.L(Query.GroupToken(_spec.Group.Value));
            return UiKit.L("$hoard_ui_anytype");
        }

        // ---- handlers ------------------------------------------------

        private void Changed() { Render(); _host.FiltersChanged(); }

        /// <summary>
        /// Remove returns false when the rarity is absent, and the rarity is then added, so one
        /// call flips membership.
        /// </summary>
        private void ToggleRarity(int r) { if (!_spec.Rarities.Remove(r)) _spec.Rarities.Add(r); Changed(); }

        /// <summary>
        /// Lists Any type first, then each of five groups as a header followed by its available
        /// types. The selected type is added back even when it is no longer offered, and a selected
        /// group's header appears even with no types, so the current choice always shows in the
        /// list. A header counts as selected only when no specific type is set.
        /// </summary>
        private void OpenType()
        {
            Availability a = _host.Avail;
            var items = new List<PopupItem>();
            items.Add(new PopupItem
            {
                Label = UiKit.L("$hoard_ui_anytype"),
                Selected = _spec.Type == null && _spec.Group == null,
                OnClick = () => SetType(null, null)
            });
            foreach (var g in new[] { TypeGroup.Weapons, TypeGroup.Shields, TypeGroup.Armor, TypeGroup.Tools, TypeGroup.Other })
            {
                var types = a.Types.FindAll(t => Query.GroupOf(t) == g);
                if (_spec.Type != null && _spec.Type.Length > 0 && Query.GroupOf(_spec.Type) == g && !types.Contains(_spec.Type))
                    types.Add(_spec.Type);
                if (types.Count == 0 && _spec.Group != g) continue;
                TypeGroup group = g;
                items.Add(new PopupItem
                {
                    Label = UiKit.L(Query.GroupToken(g)),
                    Header = true,
                    Selected = _spec.Group == g && _spec.Type == null,
                    OnClick = () => SetType(group, null)
                });
                foreach (var t in types)
                {
                    string type = t;
                    items.Add(new PopupItem
                    {
                        Label = WindowView.TypeName(t),
                        Selected = _spec.Type == t,
                        OnClick = () => SetType(null, type)
                    });
                }
            }
            _host.OpenPopup(_type.transform as RectTransform, items, 200f);
        }

        /// <summary>
        /// Each popup item passes one of group or type with the other null, and null for both means
        /// any type.
        /// </summary>
        private void SetType(TypeGroup? group, string type)
        {
            _spec.Group = group;
            _spec.Type = type;
            Changed();
        }

        /// <summary>
        /// The availability list is copied, so adding a selected biome that is no longer offered
        /// leaves host.Avail untouched.
        /// </summary>
        private void OpenBiome()
        {
            Availability a = _host.Avail;
            var items = new List<PopupItem>();
            items.Add(new PopupItem
            {
                Label = UiKit.L("$hoard_ui_anybiome"),
                Selected = _spec.Biome == null,
                OnClick = () => SetBiome(null)
            });
            var all = new List<string>(a.Biomes);
            if (_spec.Biome != null && !all.Contains(_spec.Biome)) all.Add(_spec.Biome);
            foreach (var b in all)
            {
                string biome = b;
                items.Add(new PopupItem
                {
                    Label = WindowView.BiomeName(b),
                    Selected = _spec.Biome == b,
                    OnClick = () => SetBiome(biome)
                });
            }
            _host.OpenPopup(_biome.transform as RectTransform, items, 180f);
        }

        private void SetBiome(string biome) { _spec.Biome = biome; Changed(); }

        /// <summary>
        /// Values below 1 are treated as 1 before stepping, and the result is clamped to 1..10;
        /// MinQuality 0 plus 1 gives 2, and 10 plus 1 stays 10.
        /// </summary>
        private void StepMin(int d)
        {
            int cur = Math.Max(1, _spec.MinQuality);
            _spec.MinQuality = Mathf.Clamp(cur + d, 1, 10);
            Changed();
        }

        private void ToggleSet() { _spec.SetOnly = !_spec.SetOnly; Changed(); }
        private void ToggleMode()
        {
            _spec.EnchantMode = _spec.EnchantMode == EnchantMode.All ? EnchantMode.Any : EnchantMode.All;
            Changed();
        }

        /// <summary>
        /// Slot -1 means add a row. The popup lists every offered stat plus the slot's current
        /// stat, even when that stat is no longer offered, and opens nothing when the list is
        /// empty.
        /// </summary>
        private void OpenStat(int slot)
        {
            Availability a = _host.Avail;
            var items = new List<PopupItem>();
            for (int i = 0; i < Row.StatCount; i++)
            {
                var stat = (Stat)i;
                bool current = slot >= 0 && slot < _drafts.Count && _drafts[slot].Stat == stat;
                if (!a.Stats[i] && !current) continue;
                items.Add(new PopupItem
                {
                    Label = UiKit.L(Query.StatToken(stat)),
                    Selected = current,
                    OnClick = () => SetStat(slot, stat)
                });
            }
            if (items.Count == 0) return;
            var anchor = slot >= 0 ? _slots[slot].Stat : _addStat;
            _host.OpenPopup(anchor.transform as RectTransform, items, 170f);
        }

        // Drafts say which rows exist; only rows with valid text reach the
        // spec. The index keeps its meaning across blank rows.
        private void SetStat(int slot, Stat s)
        {
            // Any slot outside the drafts, including -1, appends a draft, up to three. The new
            // draft's text is empty, so it reaches the spec only once a number is typed.
            if (slot < 0 || slot >= _drafts.Count)
            {
                if (_drafts.Count >= 3) return;
                // Weight defaults to at-most.
                _drafts.Add(new Draft { Stat = s, Cmp = s == Stat.Weight ? StatCmp.AtMost : StatCmp.AtLeast });
            }
            else _drafts[slot].Stat = s;
            Apply();
        }

        private void ToggleCmp(int slot)
        {
            // Ignores slots whose draft no longer exists.
            if (slot >= _drafts.Count) return;
            var d = _drafts[slot];
            d.Cmp = d.Cmp == StatCmp.AtLeast ? StatCmp.AtMost : StatCmp.AtLeast;
            Apply();
        }

        private void SetValue(int slot, string text)
        {
            // Ignores value events from slots without a draft.
            if (slot >= _drafts.Count) return;
            _drafts[slot].Text = text ?? "";
            Apply();
        }

        private void RemoveStat(int slot)
        {
            if (slot >= _drafts.Count) return;
            // RemoveAt shifts later drafts down, so the draft in slot 2 moves to slot 1 and Render
            // redraws it there.
            _drafts.RemoveAt(slot);
            Apply();
        }

        /// <summary>
        /// Rebuilds StatRows from scratch in draft order, skipping drafts whose text does not
        /// parse, and converts each parsed display value with InputToRow before storing it.
        /// </summary>
        private void Apply()
        {
            _spec.StatRows.Clear();
            foreach (var d in _drafts)
                if (UiLogic.TryParseNumber(d.Text, out float display))
                    _spec.StatRows.Add(new StatRow(d.Stat, d.Cmp, UiLogic.InputToRow(d.Stat, display)));
            Changed();
        }

        // The drafts vanish with the spec.
        private void ClearAll()
        {
            // The search box is cleared without notification, so the host hears about the clear
            // only once, through Changed.
            UiLogic.ClearFilters(_spec);
            _drafts.Clear();
            _search.SetTextWithoutNotify("");
            Changed();
        }
    }
}
