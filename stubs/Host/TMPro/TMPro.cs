// Stand-in for TextMeshPro (TMPro): TMP_Text / TextMeshProUGUI holding text and its settings with a
// plain size estimate, TMP_FontAsset, TMP_InputField (text, focus and its events; Focus() is
// stand-in only), TMP_DefaultControls.CreateScrollbar, and the enums. Nothing is drawn.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// The enums use TextMeshPro's numeric values. TMP_InputField truncates the text to
    /// characterLimit and updates the text component and the placeholder. It raises onValueChanged
    /// only when the value changed and the text was not set through SetTextWithoutNotify.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    /// <summary>
    /// This enum lacks TextMeshPro's Superscript, Subscript and Highlight flags.
    /// </summary>
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    /// <summary>A font asset (name only).</summary>
    public class TMP_FontAsset : ScriptableObject { }

    /// <summary>Text with its layout settings.</summary>
    public class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool richText { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public Vector4 margin { get; set; }

        static readonly Regex Tags = new Regex("<[^<>]*>");

        /// <summary>An estimate of the unwrapped text size: 0.55 em per character, 1.2 em per line, plus margins.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            // The font asset, fontStyle, alignment and wrapping play no part here, whereas
            // TextMeshPro lays out the font asset's glyphs. With richText off, tags count as
            // characters. Example: "ab\ncde" at size 20 with zero margins gives 3*20*0.55 = 33
            // wide and 2*20*1.2 = 48 high.
            string s = richText ? Tags.Replace(text ?? "", "") : text ?? "";
            string[] lines = s.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.55f + margin.x + margin.z, lines.Length * fontSize * 1.2f + margin.y + margin.w);
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
    }

    /// <summary>The UI (canvas) text component.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A text-entry field.</summary>
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public bool richText { get; set; } = true;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        /// <summary>True while the field takes typing (see Focus / DeactivateInputField).</summary>
        public bool isFocused { get; private set; }

        /// <summary>Setting raises onValueChanged when the (limited) text changes.</summary>
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (notify) onValueChanged.Invoke(value);
        }

        /// <summary>Stand-in only: the user clicks into the field (when it can take input).</summary>
        public void Focus()
        {
            if (IsInteractable()) isFocused = true;
        }

        /// <summary>Ends editing: a focused field loses focus and raises onEndEdit with its text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        void OnDisable() => DeactivateInputField();
    }

    /// <summary>Builds default TextMeshPro widgets.</summary>
    public static class TMP_DefaultControls
    {
        /// <summary>Sprites for the built widgets (all optional).</summary>
        public struct Resources
        {
            public Sprite standard, background, inputField, knob, checkmark, dropdown, mask;
        }

        /// <summary>"Scrollbar" (Image + Scrollbar) › "Sliding Area" › "Handle" (Image, the scrollbar's target graphic).</summary>
        public static GameObject CreateScrollbar(Resources resources)
        {
            var root = new GameObject("Scrollbar", typeof(RectTransform));
            var area = new GameObject("Sliding Area", typeof(RectTransform));
            var handle = new GameObject("Handle", typeof(RectTransform));
            area.transform.SetParent(root.transform, false);
            handle.transform.SetParent(area.transform, false);

            var bg = root.AddComponent<Image>();
            bg.sprite = resources.background;
            bg.type = Image.Type.Sliced;
            bg.color = Color.white;
            var hi = handle.AddComponent<Image>();
            hi.sprite = resources.standard;
            hi.type = Image.Type.Sliced;
            hi.color = Color.white;

            var art = (RectTransform)area.transform;
            art.anchorMin = Vector2.zero; art.anchorMax = Vector2.one;
            art.sizeDelta = new Vector2(-20, -20);
            var hrt = (RectTransform)handle.transform;
            hrt.sizeDelta = new Vector2(20, 20);
            ((RectTransform)root.transform).sizeDelta = new Vector2(160, 20);

            var bar = root.AddComponent<Scrollbar>();
            bar.handleRect = hrt;
            bar.targetGraphic = hi;
            return root;
        }
    }
}
