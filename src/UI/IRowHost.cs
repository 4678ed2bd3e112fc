using UnityEngine.EventSystems;

namespace Hoard.UI
{
    // What a list row hands its pointer events to, with the row's global index (WindowView).
    internal interface IRowHost
    {
        void RowEnter(int index);
        void RowExit(int index);
        void RowPointerDown(int index, PointerEventData e);
        void RowClick(int index, PointerEventData e);
        void RowBeginDrag(int index, PointerEventData e);
        void RowDrag(PointerEventData e);
        void RowEndDrag(int index, PointerEventData e);
    }
}
