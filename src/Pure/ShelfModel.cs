using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// A shelf entry as the pure layer sees it.
    /// </summary>
    public struct ShelfItem
    {
        public int    Id;
        /// <summary>
        /// Matching compares this localized name, not Prefab.
        /// </summary>
        public string Name;          // localized; display and signature only
        public string Prefab;        // null when only a shared name survived

        public int WorldLevel;
        public int Quality;
        public int MaxQuality;
        public int Stack;
        public int MaxStack;

        /// <summary>current position</summary>
        public int X;
        public int Y;

        public ShelfClass Class;
        public int Kind;             // Shelf only; -1 otherwise
        public int Rarity;

        /// <summary>where the item is now</summary>
        public ShelfCell Pos => new ShelfCell(X, Y);

        /// <summary>the cell this entry belongs at</summary>
        public ShelfCell ShelfCell => Class == ShelfClass.Shelf ? ShelfMap.CellOf(Kind, Rarity) : ShelfCell.None;

        /// <summary>
        /// Negative when Stack exceeds MaxStack; callers treat anything &lt;= 0 as full.
        /// </summary>
        public int Room => MaxStack - Stack;

        /// <summary>same name and world level, and same quality when quality matters</summary>
        public bool IsSameType(in ShelfItem other)
        {
            // Quality counts only for items with MaxQuality above 1. Prefab is never compared.
            return Name == other.Name
                && WorldLevel == other.WorldLevel
                && (MaxQuality <= 1 || Quality == other.Quality);
        }

        public bool IsSameMaterial(in ShelfItem other)
        {
            // Only two Shelf items can be the same material; Loose and Foreign entries never are.
            return Class == ShelfClass.Shelf && other.Class == ShelfClass.Shelf
                && Kind == other.Kind && Rarity == other.Rarity;
        }

        public override string ToString() =>
            "#" + Id + " " + (Prefab ?? Name) + " x" + Stack + "/" + MaxStack
            + " wl" + WorldLevel + " " + Class + "@" + X + "," + Y;
    }

    /// <summary>
    /// The shelf for one unit: the 5x6 material columns plus N loose rows.
    /// Entries keep their order; nothing sorts them.
    /// </summary>
    public sealed class ShelfGrid
    {
        public readonly int Height;
        public readonly List<ShelfItem> Items;

        // The first entry found at a cell keeps it.
        readonly Dictionary<ShelfCell, int> _at = new Dictionary<ShelfCell, int>();

        /// <summary>
        /// The list is stored by reference and indexed once here. Later changes to Items or item
        /// positions are not reflected in IndexAt.
        /// </summary>
        public ShelfGrid(int height, List<ShelfItem> items)
        {
            Height = height;
            Items  = items;
            for (int i = 0; i < items.Count; i++)
            {
                var c = items[i].Pos;
                // When two entries share a cell, the later one is unreachable through IndexAt and
                // IsEmpty.
                if (!_at.ContainsKey(c)) _at[c] = i;
            }
        }

        public int Width => ShelfMap.Width;

        /// <summary>index into Items at cell, or -1</summary>
        public int IndexAt(ShelfCell c)
        {
            return _at.TryGetValue(c, out int i) ? i : -1;
        }

        /// <summary>
        /// Cells outside the grid also report empty.
        /// </summary>
        public bool IsEmpty(ShelfCell c) => !_at.ContainsKey(c);
    }
}
