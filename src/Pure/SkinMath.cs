using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    // The pause skin's layout arithmetic.
    public static class SkinMath
    {
        /// <summary>
        /// Tolerance for float comparisons: the applied-value check in UnskinY and the Space
        /// comparison in Same.
        /// </summary>
        public const float Epsilon = 0.01f;

        public const float Hysteresis = 1f;

        // The panel's top above the canvas bottom, scaled by the unit ratio.
        public static float RestTopToBottom(float panelTop, float canvasBottom, float playerY, float playerRestY, float unitRatio)
        {
            // The player's rise above the rest height lowers the top. For example, panel top 500,
            // canvas bottom 100, player 2 above rest and ratio 2 give (500 - 2 - 100) * 2 = 796.
            return (panelTop - (playerY - playerRestY) - canvasBottom) * unitRatio;
        }

        // Grow the element by (1 - anchor) of the growth, then apply the shift.
        public static float SkinnedY(float vanillaY, float anchorY, float growth, float shift)
        {
            // For example, vanilla 100, anchor 0.25, growth 40 and shift 5 give 100 + 30 - 5 =
            // 125.
            return vanillaY + (1f - anchorY) * growth - shift;
        }

        // The inverse of SkinnedY without a shift.
        public static float VanillaY(float currentY, float anchorY, float growth)
        {
            return currentY - (1f - anchorY) * growth;
        }

        // Release: back to the captured original unless the value was changed since it was applied.
        public static float UnskinY(float currentY, float appliedY, float originalY, float anchorY, float growth)
        {
            // A value still within Epsilon of the applied one returns the captured original
            // exactly. Otherwise only the growth is removed and any shift stays.
            return Math.Abs(currentY - appliedY) <= Epsilon ? originalY : VanillaY(currentY, anchorY, growth);
        }

        // A child that keeps its top edge through the panel's growth.
        public static float KeepTopY(float y, float anchorY, float pivotY, float growth, float childGrowth)
        {
            return y + (1f - anchorY) * growth - (1f - pivotY) * childGrowth;
        }

        // How far the active children below the vanilla height extend past it.
        public static float ForeignBelow(IReadOnlyList<ChildBox> children, float vanillaHeight)
        {
            float below = 0;
            for (int i = 0; i < children.Count; i++)
            {
                ChildBox c = children[i];
                // Only children whose top is at or above the vanilla height count. Starting from
                // zero keeps the result non-negative.
                if (c.Active && c.Top >= vanillaHeight) below = Math.Max(below, c.Bottom - vanillaHeight);
            }
            return below;
        }

        // The left edge of content centred in the grid.
        public static float ContentLeft(float gridWidth, float contentWidth)
        {
            // Content wider than the grid pins to the left edge instead of going negative.
            return Math.Max(0f, (gridWidth - contentWidth) / 2f);
        }

        // The divider's rect: from the first cell's left edge to the eighth cell's right edge, and from the sixth row's bottom to the seventh row when there is one.
        public static LayoutRect DividerBand(in ShelfLayout.Layout l)
        {
            float left = l.CellX(0);
            float right = l.CellX(7) + l.ElementSide;
            float top = l.CellY(5) + l.ElementSide;
            // With six rows or fewer the band has zero height.
            float bottom = l.Rows > 6 ? l.CellY(6) : top;
            return new LayoutRect(left, top, right - left, bottom - top);
        }

        // Whether a computed layout is the one already applied.
        public static bool Same(in ShelfLayout.Layout a, in ShelfLayout.Layout b)
        {
            // Rows and fit must match exactly. Panel height only needs to be within half a unit.
            return a.Rows == b.Rows && a.Fit == b.Fit && Math.Abs(a.Space - b.Space) < Epsilon && Math.Abs(a.PanelHeight - b.PanelHeight) < 0.5f;
        }

        // The ghost outline shows only where the slot is unused and no icon is shown.
        public static bool GhostShown(bool used, bool iconShown)
        {
            return !used && !iconShown;
        }
    }
}
