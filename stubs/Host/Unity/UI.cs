// Stand-in for UnityEngine.UI: Graphic/MaskableGraphic/Image, Selectable/Button/Scrollbar with
// ColorBlock, Mask, RectMask2D and LayoutRebuilder. They hold widget state and raise their events;
// Button.Press() (stand-in only) is how tests click. Nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A drawable UI element.</summary>
    public class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    /// <summary>Shows a sprite.</summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
    }

    /// <summary>Tint colours per interaction state.</summary>
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    /// <summary>Base of interactive widgets.</summary>
    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>Interactable, enabled, on an active object, and not inside a non-interactable CanvasGroup.</summary>
        public bool IsInteractable()
        {
            if (!interactable || !isActiveAndEnabled) return false;
            foreach (CanvasGroup g in GetComponentsInParent<CanvasGroup>(true))
                if (!g.interactable) return false;
            return true;
        }
    }

    /// <summary>A clickable button.</summary>
    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>Stand-in only: a click, which invokes onClick when the button is interactable and active.</summary>
        public void Press()
        {
            if (IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>A scroll bar: value 0..1, handle size, optional steps.</summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        float _value;
        float _size = 0.2f;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
        public float size { get => _size; set => _size = Mathf.Clamp01(value); }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        /// <summary>Setting raises onValueChanged when the (clamped, stepped) value changes.</summary>
        public float value { get => Stepped(_value); set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        float Stepped(float v) => numberOfSteps > 1 ? Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1) : v;
        void Set(float input, bool notify)
        {
            float old = value;
            _value = Mathf.Clamp01(input);
            if (notify && value != old) onValueChanged.Invoke(value);
        }
    }

    /// <summary>Clips children to the graphic's shape.</summary>
    public class Mask : UIBehaviour
    {
    }

    /// <summary>Clips children to the RectTransform.</summary>
    public class RectMask2D : UIBehaviour
    {
    }

    /// <summary>Stand-in for LayoutRebuilder: there are no layout groups, so rects are already current.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
