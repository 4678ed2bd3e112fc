using System;

namespace Hoard.Pure
{
    /// <summary>
    /// Grid-local geometry for the cache panel.  Kept value-typed and
    /// Unity-free so the fit arithmetic is unit-testable.
    /// </summary>
    public readonly struct LayoutRect
    {
        public readonly float X;
        public readonly float Y;
        public readonly float W;
        public readonly float H;

        public LayoutRect(float x, float y, float w, float h)
        {
            X = x; Y = y; W = w; H = h;
        }

        public float Right  => X + W;
        public float Bottom => Y + H;

        public override string ToString() =>
            "[" + X.ToString("0.#") + "," + Y.ToString("0.#") + " " +
            W.ToString("0.#") + "x" + H.ToString("0.#") + "]";
    }

    /// <summary>how much of the shelf a layout can show at once</summary>
    public enum ShelfFit
    {
        /// <summary>the whole panel fits</summary>
        Fits,

        /// <summary>the shelf block is fully visible; the loose rows scroll below it</summary>
        LooseScroll,

        /// <summary>spacing fell so the whole shelf block still fits</summary>
        Shrunk,

        /// <summary>everything scrolls at the minimum spacing</summary>
        AllScroll,
    }

    public static class ShelfLayout
    {
        /// <summary>
        /// Spacing at scale 1; a 64-wide element sits in a 70-wide cell.
        /// </summary>
        public const float VanillaSpace = 70f;
        public const float ElementSize  = 64f;
        public const float LabelColumn  = 64f;
        public const float SideGap      = 8f;

        public const float HeaderRow  = 20f;      // column header height
        public const float LooseGap   = 10f;      // gap between shelf block and loose slots
        public const float TitleBand  = 46f;
        public const float BottomPad  = 8f;
        public const float EdgePad    = 10f;

        public const float VanillaPanelWidth  = 570f;
        public const float VanillaPanelHeight = 340f;

        public const float MinSpace = 48f;

        public const float ScreenMargin = 10f;

        /// <summary>
        /// Floor, never round; never wider than the vanilla spacing.
        /// </summary>
        public static float Spacing(float panelWidth)
        {
            // The divisor 8 is the column count. Width 570: (570 - 10 - 64 - 8) / 8 = 61. Width
            // 700: 77.25 floors to 77, capped at 70. Narrow panels can yield less than MinSpace.
            return Math.Min(VanillaSpace, (float)Math.Floor((panelWidth - EdgePad - LabelColumn - SideGap) / ShelfMap.Width));
        }

        /// <summary>
        /// Height below the panel top that stays free, minus whatever a foreign
        /// element claims below the vanilla panel.
        /// </summary>
        public static float Available(float panelTopToCanvasBottom, float foreignBelowVanillaPanel)
        {
            // A negative foreign extent claims nothing.
            return panelTopToCanvasBottom - EdgePad - Math.Max(0f, foreignBelowVanillaPanel);
        }

        public readonly struct Layout
        {
            public readonly float Space;
            public readonly int   Rows;
            public readonly ShelfFit Fit;
            public readonly float PanelHeight;

            public Layout(float space, int rows, ShelfFit fit, float panelHeight)
            {
                Space = space; Rows = rows; Fit = fit; PanelHeight = panelHeight;
            }

            /// <summary>
            /// For example, space 61 gives scale 61 / 70 ≈ 0.871.
            /// </summary>
            public float Scale => Space / VanillaSpace;
            public float ElementSide => ElementSize * Scale;

            public float ContentWidth  => LabelColumn + ShelfMap.Width * Space + SideGap;
            public float ContentHeight => ShelfLayout.ContentHeight(Space, Rows);
            public float ViewHeight    => PanelHeight - TitleBand - BottomPad;

            /// <summary>
            /// The half-pixel tolerance keeps float rounding from turning on scrolling.
            /// </summary>
            public bool Scrolls => ContentHeight > ViewHeight + 0.5f;
            /// <summary>
            /// How far the panel reaches past the vanilla height; this feeds ChildShift.
            /// </summary>
            public float Growth => Math.Max(0f, PanelHeight - VanillaPanelHeight);

            /// <summary>
            /// Loose columns 5..7 sit SideGap further right. At space 61, CellX(5) = 64 + 305 + 8 =
            /// 377.
            /// </summary>
            public float CellX(int x) => LabelColumn + x * Space + (x >= ShelfMap.ShelfColumns ? SideGap : 0f);
            /// <summary>
            /// Loose rows 6 and below sit LooseGap further down.
            /// </summary>
            public float CellY(int y) => HeaderRow + y * Space + (y >= ShelfMap.ShelfRows ? LooseGap : 0f);

            public LayoutRect Cell(int x, int y) => new LayoutRect(CellX(x), CellY(y), Space, Space);

            public LayoutRect ColumnHeader(int kind) => new LayoutRect(CellX(kind), 0f, Space, HeaderRow);
            /// <summary>
            /// Starts at the first loose column and spans all three.
            /// </summary>
            public LayoutRect LooseHeader            => new LayoutRect(CellX(5), 0f, 3f * Space, HeaderRow);
            public LayoutRect RowLabel(int rarity)   => new LayoutRect(0f, CellY(rarity), LabelColumn, Space);

            /// <summary>the blank gap between the shelf block and the loose slots</summary>
            public LayoutRect Divider => new LayoutRect(0f, HeaderRow + ShelfMap.ShelfRows * Space, ContentWidth,
                Rows > ShelfMap.ShelfRows ? LooseGap : 0f);

            public override string ToString() =>
                "s=" + Space.ToString("0.#") + " scale=" + Scale.ToString("0.###") +
                " rows=" + Rows + " fit=" + Fit + " panel=" + PanelHeight.ToString("0.#") +
                " view=" + ViewHeight.ToString("0.#") +
                " content=" + ContentWidth.ToString("0.#") + "x" + ContentHeight.ToString("0.#") +
                " scrolls=" + Scrolls;
        }

        public static Layout Compute(float panelWidth, int rows, float available)
        {
            // Fewer than six rows is raised to six; the shelf block is always laid out.
            rows = Math.Max(ShelfMap.ShelfRows, rows);

            float space = Spacing(panelWidth);
            // Width 570, 8 rows: space 61, panel 46 + (20 + 488 + 10) + 8 = 572. With 600
            // available this fits.
            float h = PanelFor(space, rows);
            if (h <= available)
                return new Layout(space, rows, ShelfFit.Fits, Math.Max(VanillaPanelHeight, h));

            // Same case with 450 available: 46 + 20 + 366 + 8 = 440 fits, so only the loose rows
            // scroll.
            if (TitleBand + ShelfBlock(space) + BottomPad <= available)
                return new Layout(space, rows, ShelfFit.LooseScroll, Math.Max(VanillaPanelHeight, available));

            // Reached only when the shelf block did not fit at space, so shrunk is below space.
            // With 400 available: floor(326 / 6) = 54, giving Shrunk at panel height min(400, 516)
            // = 400. With 360 available: 47 < 48, giving AllScroll.
            float shrunk = (float)Math.Floor((available - TitleBand - BottomPad - HeaderRow) / ShelfMap.ShelfRows);
            if (shrunk >= MinSpace)
                return new Layout(shrunk, rows, ShelfFit.Shrunk,
                    Math.Max(VanillaPanelHeight, Math.Min(available, PanelFor(shrunk, rows))));

            // In every tier the panel height is at least VanillaPanelHeight, even when available
            // is smaller.
            return new Layout(MinSpace, rows, ShelfFit.AllScroll, Math.Max(VanillaPanelHeight, available));
        }

        /// <summary>header band plus the six shelf rows</summary>
        public static float ShelfBlock(float s)   => HeaderRow + ShelfMap.ShelfRows * s;

        /// <summary>header band, all rows and the gap before the loose rows</summary>
        public static float ContentHeight(float s, int rows)
        {
            // The gap exists only when there are loose rows.
            return HeaderRow + rows * s + (rows > ShelfMap.ShelfRows ? LooseGap : 0f);
        }

        /// <summary>panel height at spacing s</summary>
        public static float PanelFor(float s, int rows)
        {
            return TitleBand + ContentHeight(s, rows) + BottomPad;
        }

        /// <summary>
        /// How far a child at or above the vanilla panel height must shift;
        /// zero below that line.
        /// </summary>
        public static float ChildShift(float childTop, float vanillaPanelHeight, float growth)
        {
            // A child whose top is at or past the vanilla height moves by growth. Negative growth
            // moves nothing.
            return childTop >= vanillaPanelHeight ? Math.Max(0f, growth) : 0f;
        }
    }
}
