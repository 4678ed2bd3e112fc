using System;

namespace Hoard.Pure
{
    /// <summary>
    /// One comparable diff between a server row and a client row for one stat
    /// (see <see cref="UiLogic.Drift"/>).
    /// </summary>
    public readonly struct StatDrift
    {
        /// <summary>
        /// Server and Client hold the raw row values, not the displayed ones the comparison used.
        /// </summary>
        public readonly Stat Stat;
        public readonly float Server;
        public readonly float Client;

        public StatDrift(Stat stat, float server, float client)
        {
            Stat = stat;
            Server = server;
            Client = client;
        }
    }

    /// <summary>
    /// An axis-aligned rectangle with Y up - the space the panel places itself in.
    /// Backend-neutral so <see cref="UiLogic.PlaceWindow"/> is testable without a GUI.
    /// </summary>
    public readonly struct UiBox
    {
        public readonly float XMin;
        public readonly float YMin;
        public readonly float XMax;
        public readonly float YMax;

        public UiBox(float xMin, float yMin, float xMax, float yMax)
        {
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
        }

        /// <summary>
        /// default(UiBox) and any zero-width or inverted box count as invalid.
        /// </summary>
        public bool Valid => XMax > XMin && YMax > YMin;

        /// <summary>
        /// An invalid side is ignored, so folding boxes into default(UiBox) yields just their
        /// bounds.
        /// </summary>
        public UiBox Union(UiBox o)
            => !Valid ? o
                : !o.Valid ? this
                : new UiBox(Math.Min(XMin, o.XMin), Math.Min(YMin, o.YMin),
                    Math.Max(XMax, o.XMax), Math.Max(YMax, o.YMax));

        /// <summary>
        /// Values are rounded to whole units.
        /// </summary>
        public override string ToString() => $"({XMin:0},{YMin:0})-({XMax:0},{YMax:0})";
    }

    /// <summary>
    /// Where the panel goes and how big it is. Left/Top are the coordinates of the
    /// panel's top-left corner; <see cref="Beside"/> says whether the candidate beside
    /// the player won.
    /// </summary>
    public readonly struct UiPlacement
    {
        public readonly float Left;
        public readonly float Top;
        public readonly float Scale;
        public readonly bool Beside;

        public UiPlacement(float left, float top, float scale, bool beside)
        {
            Left = left;
            Top = top;
            Scale = scale;
            Beside = beside;
        }

        /// <summary>True when repositioning is worth a move - a pixel of float noise is not.</summary>
        public bool Differs(UiPlacement o)
            => Math.Abs(Left - o.Left) > 0.5f || Math.Abs(Top - o.Top) > 0.5f
                || Math.Abs(Scale - o.Scale) > 0.002f || Beside != o.Beside;
    }

    /// <summary>
    /// What the remote panel remembers between chests - its window's view state,
    /// deliberately not <see cref="QuerySpec"/>'s filters.
    /// </summary>
    public sealed class UiPrefs
    {
        /// <summary>
        /// Newest belongs to no header column, so ColumnOf returns null for the default sort.
        /// </summary>
        public SortKey Sort = SortKey.Newest;
        public bool Reverse;
        public bool DrawerOpen;

        /// <summary>
        /// Every field is a value type, so the member-wise copy shares nothing with the original.
        /// </summary>
        public UiPrefs Clone() => (UiPrefs)MemberwiseClone();
    }
}
