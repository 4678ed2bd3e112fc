using UnityEngine;
using UnityEngine.UI;

namespace Hoard.UI;

// Two preview boxes, one for the picked item and one for the equipped item.
// Each box is a clone of the game's item tooltip prefab, filled through its
// "Topic" and "Text" children.
sealed class CompareTooltip
{
    // Everything a filled tooltip owns, kept together
    sealed class Pane
    {
        public GameObject Root = null!;
        public RectTransform Box = null!;
        public TMPro.TMP_Text Topic = null!;
        public TMPro.TMP_Text Text = null!;
    }

    /// <summary>
    /// _a and _b are made on first use, so a tooltip that is never shown costs nothing. _reported
    /// keeps the failure warning to one line.
    /// </summary>
    readonly GameObject _prefab;
    readonly Transform _parent;
    Pane? _a;
    Pane? _b;
    bool _reported;

    public CompareTooltip(GameObject prefab, Transform canvasRoot)
    {
        _prefab = prefab;
        _parent = canvasRoot;
    }

    public bool Available => _prefab != null;

    /// <summary>
    /// Only the first box counts: the equipped box never shows without it.
    /// </summary>
    public bool Shown => _a != null && _a.Root.activeSelf;

    public void Hide()
    {
        if (_a != null)
        {
            _a.Root.SetActive(false);
        }

        if (_b != null)
        {
            _b.Root.SetActive(false);
        }
    }

    // Placed beside the window at the hovered row's height, kept on the
    // screen; with an item equipped in the same slot it gets a box of its own
    // to the right of the first
    public void Show(ItemDrop.ItemData item, ItemDrop.ItemData? equipped, RectTransform window, float rowTop)
    {
        // A failed Make leaves _a null, so every Show tries again. Report still warns only once.
        if (_a == null)
        {
            _a = Make("hoard_tooltip");
        }

        if (_a == null)
        {
            return;
        }

        Fill(_a, ElUi.DecoratedName(item), item);

        if (equipped != null)
        {
            if (_b == null)
            {
                _b = Make("hoard_tooltip_equipped");
            }

            if (_b != null)
            {
                Fill(_b, "<color=#aaaaaa><i>" + UiKit.L("$hoard_ui_equipped") + ":</i></color> " + ElUi.DecoratedName(equipped), equipped);
            }
        }
        else if (_b != null)
        {
            _b.Root.SetActive(false);
        }

        // When equipped is null, Arrange gets no second pane, even if one exists from an earlier
        // hover.
        Arrange(window, rowTop, equipped != null ? _b : null);
    }

    Pane? Make(string name)
    {
        if (_prefab == null)
        {
            return null;
        }

        try
        {
            GameObject obj = UnityEngine.Object.Instantiate(_prefab, _parent, false);
            obj.name = name;
            TMPro.TMP_Text? topic = Utils.FindChild(obj.transform, "Topic", Utils.IterativeSearchType.DepthFirst)?.GetComponent<TMPro.TMP_Text>();
            TMPro.TMP_Text? text = Utils.FindChild(obj.transform, "Text", Utils.IterativeSearchType.DepthFirst)?.GetComponent<TMPro.TMP_Text>();
            // The child-count test guards GetChild(0) below, which becomes the pane's Box.
            if (topic == null || text == null || obj.transform.childCount == 0)
            {
                UnityEngine.Object.Destroy(obj);
                Report("the item tooltip prefab has no Topic/Text");
                return null;
            }

            // No graphic in the clone takes raycasts, so the boxes never take pointer events from
            // the rows beneath them.
            foreach (Graphic graphic in obj.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }

            // Box, the first child, is what gets measured and moved. Root only carries scale and
            // position.
            return new Pane { Root = obj, Box = (RectTransform)obj.transform.GetChild(0), Topic = topic, Text = text };
        }
        catch (System.Exception ex)
        {
            Report(Log.Innermost(ex));
            return null;
        }
    }

    void Report(string why)
    {
        if (_reported)
        {
            return;
        }

        _reported = true;
        Log.Warn("ui", "hover tooltips are off: " + why + " (reported once)");
    }

    static void Fill(Pane p, string topic, ItemDrop.ItemData item)
    {
        string body;
        try
        {
            body = item.GetTooltip();
        }
        catch (System.Exception ex)
        {
            // A tooltip that throws shows the exception text as its body, not an empty box.
            body = Log.Innermost(ex);
        }

        p.Topic.text = topic;
        p.Text.text = Localization.instance.Localize(body);
        // This resets the scale before FitHeight measures, so a shrink from an earlier, taller
        // item never compounds.
        p.Root.transform.localScale = UnityEngine.Vector3.one; // the prefab can be baked at the game's zoom
        p.Root.SetActive(true); // the root was inactive while the prefab served as a template
        p.Root.transform.SetAsLastSibling();
        // The layout is rebuilt now, inner box first, so Arrange measures the new text in this
        // same frame rather than the previous item's size.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(p.Box);
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)p.Root.transform);
    }

    void Arrange(RectTransform window, float rowTop, Pane? b)
    {
        Pane a = _a!;
        Vector3[] corners = new Vector3[4];
        window.GetWorldCorners(corners);
        // 8 canvas units converted to world units through the window's scale.
        float gap = 8f * window.lossyScale.x;

        // Fitting comes before measuring, since a shrink changes the widths used below.
        FitHeight(a);
        if (b != null)
        {
            FitHeight(b);
        }

        Rect aRect = WorldRect(a.Box);
        Rect bRect = b != null ? WorldRect(b.Box) : default;
        // Both boxes side by side, e.g. 300 + 8 + 280 = 588.
        float width = aRect.width + (b != null ? gap + bRect.width : 0f);
        float left = corners[2].x + gap; // beside the window it would hide
        // Too wide for the right edge, the pair slides left but no further than 4 from the left
        // edge. With screen 1920, width 588 and left 1500, left becomes 1328.
        if (left + width > Screen.width - 4f)
        {
            left = Mathf.Max(4f, Screen.width - 4f - width);
        }

        float top = Mathf.Min(rowTop, Screen.height - 4f);
        MoveTo(a, left, top);
        if (b != null)
        {
            // The equipped box sits right of the first at the same top.
            MoveTo(b, left + aRect.width + gap, top);
        }
    }

    // Scaled down where one is taller than the screen
    static void FitHeight(Pane p)
    {
        Rect world = WorldRect(p.Box);
        // 4 units of margin top and bottom. A 1200-high box on a 1080 screen gets k = 1072 / 1200
        // ≈ 0.89.
        float room = Screen.height - 8f;
        if (world.height > room && world.height > 0f)
        {
            float k = room / world.height;
            p.Root.transform.localScale = new Vector3(k, k, 1f);
        }
    }

    // Moved by the measured offset of the box's top-left corner, so the box
    // lands there whatever its pivot
    static void MoveTo(Pane p, float left, float top)
    {
        Rect world = WorldRect(p.Box);
        // World y grows upward, so yMax is the top edge.
        Vector3 shift = new Vector3(left - world.xMin, top - world.yMax, 0f);
        p.Root.transform.position += shift;
        Utils.ClampUIToScreen(p.Box);
    }

    static Rect WorldRect(RectTransform rt)
    {
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        // Corner 0 is bottom-left and corner 2 is top-right.
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }
}
