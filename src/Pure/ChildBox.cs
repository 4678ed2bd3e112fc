/*
 * Holds a child element's vertical extent, Top and Bottom, with a flag saying whether it is
 * active.
 */
namespace Hoard.Pure
{
    public readonly struct ChildBox
    {
        public readonly float Top;
        public readonly float Bottom;
        public readonly bool Active;
        public ChildBox(float top, float bottom, bool active) { Top = top; Bottom = bottom; Active = active; }
    }
}
