using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>One item's planned move. A move to the cell it is already in is not one.</summary>
    public readonly struct SlotMove
    {
        public readonly int Index;
        public readonly ShelfCell From;
        public readonly ShelfCell To;
        public SlotMove(int index, ShelfCell from, ShelfCell to) { Index = index; From = from; To = to; }
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0}{1}->{2}", Index, From, To); }
    }

    /// <summary>
    /// Plans the moves that bring each kind+rarity group of shelf items to its own shelf cell and the rest to loose cells, moving only what has to move.
    /// </summary>
    public static class Reslot
    {
        public static List<SlotMove> Plan(ShelfGrid grid)
        {
            var items = grid.Items;
            int n = items.Count;
            int h = grid.Height;
            // Every pass walks items by row, then column, so ties go to the item nearer the
            // top-left.
            var order = GridOrder(items);

            var target = new ShelfCell[n];
            for (int i = 0; i < n; i++) target[i] = ShelfCell.None;
            var occupied = new HashSet<ShelfCell>();
            var used = new Dictionary<int, int>();

            // A shelf item already at its own cell keeps it.
            foreach (int i in order)
            {
                var it = items[i];
                // A shelf item keeps its cell only if the grid reports it there; of two items
                // stacked on one cell only one qualifies.
                if (it.Class != ShelfClass.Shelf || it.Pos != it.ShelfCell) continue;
                if (grid.IndexAt(it.Pos) != i) continue;
                used[Key(it)] = i;
            }
            // A group without a keeper goes to its first shelf item in grid order; other items of
            // that group get no shelf cell and are placed in the loose pass.
            foreach (int i in order)
            {
                var it = items[i];
                if (it.Class != ShelfClass.Shelf) continue;
                if (used.ContainsKey(Key(it))) continue;
                used[Key(it)] = i;
            }
            foreach (var e in used)
            {
                var to = items[e.Value].ShelfCell;
                target[e.Value] = to;
                occupied.Add(to);
            }

            // A loose item stays at its cell unless another already holds it.
            foreach (int i in order)
            {
                if (!target[i].IsNone) continue;
                var c = items[i].Pos;
                // A loose item stays only if it is the grid's item at that cell and no group
                // target claimed the cell.
                if (ShelfMap.IsLooseCell(c, h) && grid.IndexAt(c) == i && !occupied.Contains(c))
                {
                    target[i] = c;
                    occupied.Add(c);
                }
            }

            var unprocessed = new Dictionary<ShelfCell, int>();
            // Counts pending items per cell so FirstFree can avoid cells someone still has to
            // leave.
            foreach (int i in order) if (target[i].IsNone) Bump(unprocessed, items[i].Pos, 1);

            // The rest take the next free loose cell, then their own cell if it is in bounds and free, then the first free cell.
            var loose = ShelfMap.LooseCells(h);
            var next = loose.GetEnumerator();
            bool go = true;
            foreach (int i in order)
            {
                if (!target[i].IsNone) continue;
                var from = items[i].Pos;
                // This item is leaving its cell, so the cell no longer counts as pending.
                Bump(unprocessed, from, -1);
                var to = ShelfCell.None;
                // One enumerator for all items: loose cells are handed out once in order, and once
                // they run out they are never tried again.
                while (go) { if (!next.MoveNext()) go = false; else if (!occupied.Contains(next.Current)) { to = next.Current; break; } }
                if (to.IsNone && ShelfMap.InBounds(from, h) && !occupied.Contains(from)) to = from;
                if (to.IsNone) to = FirstFree(h, occupied, unprocessed);
                if (to.IsNone) to = from;                                // a real grid is never full
                target[i] = to;
                occupied.Add(to);
            }

            var moves = new List<SlotMove>();
            foreach (int i in order)
            {
                // Only items whose target differs become moves.
                if (target[i] != items[i].Pos)
                    moves.Add(new SlotMove(i, items[i].Pos, target[i]));
            }
            return moves;
        }

        /// <summary>True when every item is in bounds on a cell of its own, every shelf group sits at its own shelf cell, and, where a shelf cell holds a stray item, every loose cell is taken.</summary>
        public static bool IsTidy(ShelfGrid grid)
        {
            var items = grid.Items;
            int h = grid.Height;
            var cells = new HashSet<ShelfCell>();
            var keys = new HashSet<int>();
            bool shelf = false;

            for (int k = 0; k < items.Count; k++)
            {
                var it = items[k];
                if (!ShelfMap.InBounds(it.Pos, h)) return false;
                if (!cells.Add(it.Pos)) return false;                    // two items on one cell
                if (it.Class == ShelfClass.Shelf) keys.Add(Key(it));
                // Set when a shelf cell holds a non-shelf item or a shelf item of another group.
                if (ShelfMap.IsShelfCell(it.Pos) && (it.Class != ShelfClass.Shelf || it.Pos != it.ShelfCell)) shelf = true;
            }
            foreach (var key in keys)
            {
                // Reverses Key: 20 gives Kind 3, Rarity 2.
                int i = grid.IndexAt(ShelfMap.CellOf(key / ShelfMap.ShelfRows, key % ShelfMap.ShelfRows));
                if (i < 0 || items[i].Class != ShelfClass.Shelf || Key(items[i]) != key) return false;
            }
            // Stray items on shelf cells are tidy only when every loose cell is full.
            if (!shelf) return true;
            foreach (var c in ShelfMap.LooseCells(h))
                if (!cells.Contains(c)) return false;
            return true;
        }

        /// <summary>The items with `moves` applied, every other item as it is.</summary>
        public static List<ShelfItem> Applied(ShelfGrid grid, List<SlotMove> moves)
        {
            var copy = new List<ShelfItem>(grid.Items);
            // Each item is changed through a local and written back at its index.
            foreach (var m in moves) { var it = copy[m.Index]; it.X = m.To.X; it.Y = m.To.Y; copy[m.Index] = it; }
            return copy;
        }

        /// <summary>
        /// Unique only for Rarity 0..5: Kind 3 and Rarity 2 give 20.
        /// </summary>
        private static int Key(in ShelfItem it) { return it.Kind * ShelfMap.ShelfRows + it.Rarity; }

        /// <summary>Item indices in grid order: by row, then column, then index.</summary>
        private static List<int> GridOrder(List<ShelfItem> items)
        {
            var o = new List<int>(items.Count);
            for (int i = 0; i < items.Count; i++) o.Add(i);
            o.Sort((a, b) =>
            {
                int c = items[a].Y.CompareTo(items[b].Y);
                if (c != 0) return c;
                c = items[a].X.CompareTo(items[b].X);
                return c != 0 ? c : a.CompareTo(b);
            });
            return o;
        }

        /// <summary>The first free cell no pending item still sits on; failing that, the first free cell.</summary>
        private static ShelfCell FirstFree(int h, HashSet<ShelfCell> taken, Dictionary<ShelfCell, int> unprocessed)
        {
            var soft = ShelfCell.None;
            for (int r = 0; r < h; r++)
                for (int c = 0; c < ShelfMap.Width; c++)
                {
                    var cell = new ShelfCell(c, r);
                    if (taken.Contains(cell)) continue;
                    if (!unprocessed.TryGetValue(cell, out int p) || p <= 0) return cell;
                    if (soft.IsNone) soft = cell;
                }
            return soft;
        }

        private static void Bump(Dictionary<ShelfCell, int> d, ShelfCell c, int by)
        {
            d.TryGetValue(c, out int v);
            d[c] = v + by;
        }
    }
}
