/*
 * Builds a modal effect picker on the canvas: a transparent full-screen blocker that closes it on
 * click, and a panel with a search field, an All/Any button, a clear button and a recycled list of
 * effect lines, each with a pick button and a minimum-level field. Open counts effects over the
 * given rows, stores the spec and change callback, and places the panel under the anchor; Filter
 * narrows the lines by search text. Picks, minimums and mode are written into the stored spec, and
 * each edit calls the callback. Tick has to run every frame while open to drive the list and close
 * on Escape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Hoard.Pure;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Hoard.UI;

// The «Enchant ▾» dropdown: a search, an optional minimum level per effect, and
// the All/Any switch (relevant once two effects are picked).
sealed class EnchantPicker
{
    const float W = 460f;
    const float H = 392f;   // fourteen lines
    /// <summary>
    /// Line height given to VList, also used for the header controls.
    /// </summary>
    const float LineH = 28f;

    readonly UiKit _kit;
    readonly GameObject _blocker;
    readonly RectTransform _panel;
    readonly TMP_InputField _search;
    readonly Button _mode;
    readonly TMP_Text _empty;
    readonly RectTransform _viewport;
    readonly VList _list;
    /// <summary>
    /// These three lists are indexed by VList slot and filled together in CreateLine, so one index
    /// means the same line in all three.
    /// </summary>
    readonly List<Button> _pickButtons = new List<Button>();
    readonly List<TMP_InputField> _mins = new List<TMP_InputField>();
    /// <summary>
    /// The effect type a slot currently shows; empty until BindLine gives it one.
    /// </summary>
    readonly List<string> _lineType = new List<string>();
    /// <summary>
    /// _all holds every effect listed by Open; _shown is the subset matching the search, and it is
    /// what VList data indices point into.
    /// </summary>
    readonly List<(string type, string name, int count)> _all = new List<(string, string, int)>();
    readonly List<(string type, string name, int count)> _shown = new List<(string, string, int)>();
    QuerySpec _spec = new QuerySpec();
    /// <summary>
    /// A no-op until Open supplies the caller's callback.
    /// </summary>
    Action _changed = () => { };

    public EnchantPicker(UiKit kit, Transform canvasRoot)
    {
        _kit = kit;

        // Clear image stretched over the whole canvas; as a button it catches any click outside
        // the panel and closes the picker.
        Image overlay = UiKit.Image(canvasRoot, "hoard_picker_blocker", new Color(0f, 0f, 0f, 0f), true);
        UiKit.Stretch((RectTransform)overlay.transform, 0f, 0f, 0f, 0f);
        Button blocker = overlay.gameObject.AddComponent<Button>();
        blocker.transition = Selectable.Transition.None;
        blocker.onClick.AddListener(new UnityAction(() => Close()));
        _blocker = overlay.gameObject;

        Image panelBg = UiKit.Image(canvasRoot, "hoard_picker", new Color(0.08f, 0.07f, 0.06f, 0.97f), true);
        _panel = (RectTransform)panelBg.transform;
        _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
        // Top-left pivot, so setting position to a point puts the panel's top-left corner there.
        _panel.pivot = new Vector2(0f, 1f);
        _panel.sizeDelta = new Vector2(W, H);

        _search = kit.Input(_panel, "search", UiKit.L("$hoard_ui_picker_search"), 15f, 40);
        UiKit.Place(_search, 8f, 8f, 250f, LineH); // less than the slot's width, so the match mode fits beside it
        // The new value is ignored; Filter reads the field's text itself.
        _search.onValueChanged.AddListener(v => UiKit.Guard("picker search", new Action(Filter)));

        _mode = kit.Button(_panel, "mode", "", 15f, new Action(ToggleMode));
        UiKit.Place(_mode, 266f, 8f, 80f, LineH);
        Button clear = kit.Button(_panel, "clear", UiKit.L("$hoard_ui_clear"), 15f, new Action(() => Clear()));
        UiKit.Place(clear, 352f, 8f, 100f, LineH);

        TMP_Text hint = kit.Text(_panel, "hint", 13f, TextAlignmentOptions.Left, UiKit.Muted);
        UiKit.Place(hint, 10f, 40f, 440f, 20f);
        hint.text = UiKit.L("$hoard_ui_all_tip");

        _viewport = UiKit.NewRect(_panel, "lines");
        UiKit.Place(_viewport, 8f, 64f, 430f, 320f);
        Scrollbar sb = Popup.MakeScrollbar(_panel);
        UiKit.Place(sb, 442f, 64f, 10f, 320f);
        // VList creates lines through CreateLine and fills a slot with a data index through
        // BindLine.
        _list = new VList(_viewport, sb, LineH, CreateLine, BindLine);

        _empty = kit.Text(_panel, "empty", 15f, TextAlignmentOptions.Center, UiKit.Muted);
        UiKit.Place(_empty, 10f, 90f, 440f, 30f);
        _empty.text = UiKit.L("$hoard_ui_picker_none");

        // Both begin hidden until Open.
        _blocker.SetActive(false);
        _panel.gameObject.SetActive(false);
    }

    public bool IsOpen => _panel.gameObject.activeSelf;

    public IEnumerable<TMP_InputField> Inputs()
    {
        yield return _search;
        foreach (TMP_InputField min in _mins)
        {
            yield return min;
        }
    }

    // rows = the candidate set after every filter but the enchants, so the
    // counts shown are the ones a pick would narrow to
    public void Open(RectTransform anchor, QuerySpec spec, IReadOnlyList<Row> rows, Func<string, string> effectName, float scale, Action changed)
    {
        _spec = spec;
        _changed = changed;

        _all.Clear();
        // Counts come keyed by effect type; effectName turns each type into the text shown and
        // searched.
        foreach (KeyValuePair<string, int> kv in Query.EffectCounts(rows))
        {
            _all.Add((kv.Key, effectName(kv.Key), kv.Value));
        }

        // A picked effect no candidate carries any more still has to be listed,
        // or it could be neither deselected nor cleared from here
        foreach (EnchantPick p in spec.Enchants)
        {
            if (!_all.Exists(e => e.type == p.Type))
            {
                // Listed with a count of 0.
                _all.Add((p.Type, effectName(p.Type), 0));
            }
        }

        // Blocker first, then panel, so the panel draws above the blocker and both above the rest
        // of the canvas.
        _blocker.transform.SetAsLastSibling();
        _panel.SetAsLastSibling();
        _panel.localScale = new Vector3(scale, scale, 1f);
        Vector3[] c = new Vector3[4];
        anchor.GetWorldCorners(c);
        _panel.position = c[0]; // the panel's top-left at the anchor's bottom-left

        _blocker.SetActive(true);
        _panel.gameObject.SetActive(true);
        // Cleared without notification, then Filter runs once explicitly.
        _search.SetTextWithoutNotify("");
        Filter();
        UpdateMode();
        // Clamped after it is positioned, so an anchor near the screen's edge doesn't push the
        // panel off screen.
        Utils.ClampUIToScreen(_panel);
    }

    public void Close()
    {
        // Focused minimum fields stop editing before the panel hides, so none keeps keyboard
        // input.
        foreach (TMP_InputField min in _mins)
        {
            if (min.isFocused)
            {
                min.DeactivateInputField();
            }
        }

        _blocker.SetActive(false);
        _panel.gameObject.SetActive(false);
    }

    public void Tick()
    {
        if (!IsOpen)
        {
            return;
        }

        _list.Tick(2);
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            Close();
        }
    }

    void Filter()
    {
        // A null search text reads as empty, and an empty needle lists every effect.
        string needle = (_search.text ?? "").Trim();
        _shown.Clear();
        foreach ((string type, string name, int count) in _all)
        {
            // Case-insensitive substring match on the display name, not the type.
            if (needle.Length == 0 || name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _shown.Add((type, name, count));
            }
        }

        // Depends on _all, not _shown: a search that matches nothing shows an empty list without
        // this message.
        _empty.gameObject.SetActive(_all.Count == 0);
        _list.SetCount(_shown.Count);
        // Each new filter starts at the top of the list.
        _list.ScrollTo(0);
    }

    void ToggleMode()
    {
        _spec.EnchantMode = _spec.EnchantMode == EnchantMode.All ? EnchantMode.Any : EnchantMode.All;
        UpdateMode();
        _changed();
    }

    void UpdateMode()
    {
        TMP_Text? t = UiKit.Label(_mode);
        if (t != null)
        {
            t.text = UiKit.L(_spec.EnchantMode == EnchantMode.All ? "$hoard_ui_all" : "$hoard_ui_any");
        }
    }

    void Clear()
    {
        // Drops every pick and its minimum but keeps the All/Any mode.
        _spec.Enchants.Clear();
        _list.Refresh();
        _changed();
    }

    // Index in the spec of the given effect, -1 if it isn't picked
    int PickIndex(string type)
    {
        return _spec.Enchants.FindIndex(p => p.Type == type);
    }

    RectTransform CreateLine(int slot)
    {
        RectTransform line = UiKit.NewRect(_viewport, "line" + slot);

        // The closure keeps the slot, not the effect; TogglePick looks up whatever type the slot
        // holds when clicked.
        Button pick = _kit.Button(line, "pick", "", 15f, new Action(() => TogglePick(slot)));
        UiKit.Place(pick, 0f, 1f, 346f, 26f);
        TMP_Text? lt = UiKit.Label(pick);
        if (lt != null)
        {
            lt.alignment = TextAlignmentOptions.Left;
            UiKit.Stretch((RectTransform)lt.transform, 8f, 1f, 4f, 1f);
        }

        TMP_InputField min = _kit.Input(line, "min", UiKit.L("$hoard_ui_min"), 14f, 8);
        UiKit.Place(min, 352f, 1f, 76f, 26f);
        min.onEndEdit.AddListener(text => UiKit.Guard("picker min", new Action(() => SetMin(slot, text))));

        _pickButtons.Add(pick);
        _mins.Add(min);
        // Empty until BindLine runs; TogglePick and SetMin ignore a slot with no type.
        _lineType.Add("");
        return line;
    }

    void BindLine(int slot, int data)
    {
        // Ignores slots not created yet and negative data indices.
        if (slot >= _pickButtons.Count || data < 0)
        {
            return;
        }

        (string type, string name, int count) = _shown[data];
        TMP_InputField min = _mins[slot];
        // Focus is dropped before _lineType is overwritten, while the slot still names its old
        // effect.
        if (_lineType[slot] != type && min.isFocused)
        {
            min.DeactivateInputField();
        }

        _lineType[slot] = type;

        int i = PickIndex(type);
        bool picked = i >= 0;
        TMP_Text? label = UiKit.Label(_pickButtons[slot]);
        if (label != null)
        {
            // E.g. a picked effect carried by 3 candidates reads "[x] name  (3)".
            label.text = (picked ? "[x] " : "[  ] ") + name + "  <color=#a0a0a0>(" + count + ")</color>";
            label.color = picked ? UiKit.Orange : Color.white;
        }

        // The selected line reads as selected, not merely as different text
        UiKit.Tint(_pickButtons[slot], picked
            ? new Color(0.42f, 0.30f, 0.14f, 0.95f)
            : new Color(0.12f, 0.10f, 0.08f, 0.9f));

        // Only a picked effect shows its minimum; an unpicked line shows an empty field.
        float? level = picked ? _spec.Enchants[i].Min : null;
        // A field being typed in isn't overwritten by a refresh.
        if (!min.isFocused)
        {
            // "0.##" with the invariant culture: 2.5 shows "2.5", 3 shows "3", 1.234 shows "1.23".
            min.SetTextWithoutNotify(level.HasValue ? level.Value.ToString("0.##", CultureInfo.InvariantCulture) : "");
        }
    }

    // Any effect can be picked, even one the current candidates carry no copy
    // of at the moment: an inventory legitimately changes between queries
    void TogglePick(int slot)
    {
        string type = _lineType[slot];
        if (type.Length == 0)
        {
            return;
        }

        int i = PickIndex(type);
        if (i >= 0)
        {
            // Unpicking also drops the effect's minimum.
            _spec.Enchants.RemoveAt(i);
        }
        else
        {
            // A number already typed in the line's field becomes the minimum of the new pick; text
            // that doesn't parse gives no minimum.
            float? min = UiLogic.TryParseNumber(_mins[slot].text, out float v) ? v : null;
            _spec.Enchants.Add(new EnchantPick(type, min));
        }

        _list.Refresh();
        _changed();
    }

    void SetMin(int slot, string text)
    {
        // Guards a slot index beyond the lines created so far.
        if (slot >= _lineType.Count)
        {
            return;
        }

        string type = _lineType[slot];
        if (type.Length == 0)
        {
            return;
        }

        // Empty or unparsable text gives null, which on a picked effect removes its minimum.
        float? min = UiLogic.TryParseNumber(text, out float v) ? v : null;
        int i = PickIndex(type);
        if (i >= 0)
        {
            // The pick is replaced with a new EnchantPick, not changed in place.
            _spec.Enchants[i] = new EnchantPick(type, min);
        }
        else if (min.HasValue)
        {
            // Typing a level for an effect that isn't picked picks it
            _spec.Enchants.Add(new EnchantPick(type, min));
        }
        else
        {
            // An unpicked effect with no level changes nothing, so neither the list nor the
            // callback is triggered.
            return;
        }

        // Redraws labels and tints, then reports the change.
        _list.Refresh();
        _changed();
    }
}
