using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoard.UI;

/// <summary>
/// UI PRIMITIVES: a text element and a button built out of templates (cloned, so the font, color
/// and look are the game's), and the tiny layout helpers the window is built from. Everything here is
/// construction; no game state lives here, and nothing in here Log.Fatal's: a failing click is
/// logged, never a fatal (the window is cosmetic).
/// </summary>
internal sealed class UiKit
{
    readonly TMP_Text _text;         // the labels' font / material / settings template
    readonly GameObject _button;     // the vanilla button template (may be null: we build a flat one)

    public UiKit(TMP_Text textTemplate, GameObject buttonTemplate = null)
    {
        _text = textTemplate;
        _button = buttonTemplate;
    }

    /// <summary>The font every widget uses (the template's TextMeshPro font asset).</summary>
    public TMP_FontAsset Font => _text.font;

    // ---- layout: anchored at the parent's top-left, pixel offsets downward (x right, y down) ----

    public static RectTransform Place(RectTransform rt, float x, float y, float w, float h)
    {
        // Anchors and pivot at the top-left make the offsets measure from the parent's corner. y
        // is negated because Unity's y grows upward. For example, Place(rt, 10, 30, 100, 20) sets
        // anchoredPosition (10, -30) and size 100 by 20.
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    public static RectTransform Place(Component c, float x, float y, float w, float h)
        => Place((RectTransform)c.transform, x, y, w, h);

    /// <summary>Stretch to the parent, inset on each side by the given amounts.</summary>
    public static RectTransform Stretch(RectTransform rt, float left, float top, float right, float bottom)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        // offsetMax points inward from the top-right, hence the negation. Stretch(rt, 4, 1, 4, 1)
        // leaves 4 px on each side and 1 px at top and bottom.
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
        return rt;
    }

    public static RectTransform NewRect(Transform parent, string name)
    {
        // The new object takes its parent's layer, so it renders and receives raycasts like its
        // siblings.
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static void SetLayer(GameObject go, int layer)
    {
        go.layer = layer;
        // Recursive, so every descendant of a cloned template ends up on the same layer.
        foreach (Transform c in go.transform) SetLayer(c.gameObject, layer);
    }

    // ---- widgets ----

    /// <summary>A text element: the template's TMP font at the given size, alignment and color, single
    /// line (autosize off, overflow masked), no raycasts (text never blocks a click below it).</summary>
    public TMP_Text Text(Transform parent, string name, float size, TextAlignmentOptions align,
                         Color? color = null)
    {
        var go = UnityEngine.Object.Instantiate(_text.gameObject, parent, false);
        go.name = name;
        // The clone keeps the template's active state, which may be off; activate it explicitly.
        go.SetActive(true);
        var t = go.GetComponent<TMP_Text>();
        t.enableAutoSizing = false;
        t.fontSize = size;
        t.alignment = align;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Masking;
        t.richText = true;
        t.raycastTarget = false;
        t.color = color ?? Color.white;
        t.margin = Vector4.zero;
        // Cleared so the template's own text never shows before the caller sets one.
        t.text = "";
        return t;
    }

    public static Image Image(Transform parent, string name, Color color, bool raycast = false)
    {
        var img = NewRect(parent, name).gameObject.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = raycast;
        return img;
    }

    /// <summary>A button (the game's button when we have a template, flat otherwise) with a label that
    /// fits it; the click is guarded: an exception inside the action is caught and logged, never thrown
    /// through Unity's event dispatch.</summary>
    public Button Button(Transform parent, string name, string label, float size, Action onClick,
                         bool vanilla = false)
    {
        GameObject go;
        // Vanilla is only honored when a template exists; otherwise the flat button is built even
        // when vanilla was asked for.
        if (vanilla && _button != null)
        {
            go = UnityEngine.Object.Instantiate(_button, parent, false);
            go.name = name;
            go.SetActive(true);
        }
        else
        {
            go = NewRect(parent, name).gameObject;
            var img = go.AddComponent<Image>();
            img.color = Color.white;
            var b = go.AddComponent<Button>();
            b.targetGraphic = img;
            var cols = b.colors;
            cols.normalColor = new Color(0.16f, 0.14f, 0.12f, 0.85f);
            cols.highlightedColor = new Color(0.36f, 0.28f, 0.18f, 0.95f);
            cols.pressedColor = new Color(0.55f, 0.40f, 0.20f, 1f);
            cols.selectedColor = cols.highlightedColor;
            cols.disabledColor = new Color(0.12f, 0.12f, 0.12f, 0.5f);
            cols.colorMultiplier = 1f;
            b.colors = cols;
            var l = Text(go.transform, "label", size, TextAlignmentOptions.Center);
            Stretch(l.transform as RectTransform, 4f, 1f, 4f, 1f);
        }

        var button = go.GetComponent<Button>();
        // A fresh event drops any listeners the cloned vanilla button carried, so a click runs
        // only this action.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Guard(name, onClick));

        // The vanilla button brings its own label: point it at our text, and thereafter the label's
        // text is ALL we set.
        var tmp = Label(button);
        if (tmp != null)
        {
            tmp.text = label;
            // Only the vanilla clone can arrive with autosizing on; the flat label already has it
            // off from Text.
            if (vanilla) tmp.enableAutoSizing = false;
            tmp.fontSize = size;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Masking;
        }
        return button;
    }

    /// <summary>The button's own text label (the vanilla button carries one; the flat one we built does
    /// too). Null if it has none.</summary>
    public static TMP_Text Label(Button b) => b.GetComponentInChildren<TMP_Text>(true);

    public static void Tint(Button b, Color normal)
    {
        var c = b.colors;
        c.normalColor = normal;
        // Lerp toward white brightens. For example, normal 0.2 gray gives highlighted 0.4 (t =
        // 0.25) and pressed 0.52 (t = 0.4).
        c.highlightedColor = Color.Lerp(normal, Color.white, 0.25f);
        c.selectedColor = normal;
        c.pressedColor = Color.Lerp(normal, Color.white, 0.4f);
        b.colors = c;
    }

    /// <summary>A text-entry field: a dark box, the template's font, an italic placeholder, the text
    /// masked to its box. Built inactive and activated once it is fully wired.</summary>
    public TMP_InputField Input(Transform parent, string name, string placeholder, float size, int limit)
    {
        var go = NewRect(parent, name);
        go.gameObject.SetActive(false);
        var bg = go.gameObject.AddComponent<Image>();
        bg.color = new Color(0, 0, 0, 0.6f);

        var area = NewRect(go, "Text Area");
        Stretch(area, 6f, 2f, 6f, 2f);
        area.gameObject.AddComponent<RectMask2D>();

        var ph = Text(area, "Placeholder", size, TextAlignmentOptions.Left, new Color(0.75f, 0.75f, 0.75f, 0.6f));
        ph.fontStyle = FontStyles.Italic;
        ph.text = placeholder;
        Stretch(ph.rectTransform, 0f, 0f, 0f, 0f);

        var txt = Text(area, "Text", size, TextAlignmentOptions.Left, Color.white);
        // The typed text overflows freely; the RectMask2D on the area does the clipping, so long
        // input stays visible as it scrolls.
        txt.overflowMode = TextOverflowModes.Overflow;
        // Off so typed angle brackets show literally instead of being parsed as tags.
        txt.richText = false;
        Stretch(txt.rectTransform, 0f, 0f, 0f, 0f);

        var f = go.gameObject.AddComponent<TMP_InputField>();
        f.targetGraphic = bg;
        f.textViewport = area;
        f.textComponent = txt;
        f.placeholder = ph;
        f.fontAsset = _text.font;
        f.pointSize = size;
        f.characterLimit = limit;
        f.lineType = TMP_InputField.LineType.SingleLine;
        f.contentType = TMP_InputField.ContentType.Standard;
        f.richText = false;
        f.caretColor = Color.white;
        f.customCaretColor = true;
        f.selectionColor = new Color(1f, 0.63f, 0.24f, 0.45f);
        go.gameObject.SetActive(true);
        return f;
    }

    // ---- plumbing ----

    /// <summary>Run a UI action and never let it take the frame's dispatch down (Unity logs its own
    /// exceptions; we add a line in OUR prefix so a failure is findable).</summary>
    public static void Guard(string what, Action a)
    {
        try { a(); }
        catch (Exception e) { Log.Warn("ui", what + " threw " + Log.Innermost(e)); }
    }

    /// <summary>A localized token, or null when the game doesn't know it (an unknown token
    /// localizes to a bracketed copy, which is then ignored).</summary>
    public static string TryLocalize(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var s = Localization.instance.Localize(token);
        // Any result wrapped in brackets is treated as unknown. This also nulls a real translation
        // that happens to start with "[" and end with "]".
        return string.IsNullOrEmpty(s) || (s.StartsWith("[", StringComparison.Ordinal) && s.EndsWith("]", StringComparison.Ordinal))
            ? null : s;
    }

    /// <summary>A localized token, as the game renders it.</summary>
    public static string L(string token) => Localization.instance.Localize(token);

    // ---- the palette: the game's own ----
    public static readonly Color Orange = new Color(1f, 0.631f, 0.235f, 1f);
    public static readonly Color Beige = new Color(0.853f, 0.725f, 0.533f, 1f);
    public static readonly Color Muted = new Color(0.72f, 0.72f, 0.72f, 1f);
    public static readonly Color Warn = new Color(1f, 0.55f, 0.3f, 1f);
}
