using System.Collections.Generic;
using Hoard.Pure;
using UnityEngine;

namespace Hoard.UI
{
    // What the filter bar needs from its window (WindowView): what the list holds, the tooltip
    // prefab, the popups, and word of a change.
    internal interface IFilterHost
    {
        Availability Avail { get; }
        GameObject TooltipPrefab { get; }
        void FiltersChanged();
        void DrawerChanged(bool open);
        void OpenPopup(RectTransform anchor, List<PopupItem> items, float width);
        void OpenPicker(RectTransform anchor);
    }
}
