/*
 * Lays the five material kinds and six rarities out as a 5 by 6 shelf block at the top-left of an
 * eight-column grid, and treats every other in-bounds cell as loose. A prefab name is recognized
 * only by exact lookup in a table built from the kind and rarity names, and its cell code, kind *
 * ShelfRows + rarity, is split back into column and row. Classify weighs that lookup against
 * admission facts, or uses the SharedNameMap fallback when no prefab is known. SharedNameMap keeps
 * only the shared names whose pairs all agree on one cell.
 */
using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// A grid position; on the shelf block X is the kind column and Y the rarity row.
    /// </summary>
    public readonly struct ShelfCell : IEquatable<ShelfCell>
    {
        public readonly int X;
        public readonly int Y;

        public ShelfCell(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>no cell</summary>
        public static readonly ShelfCell None = new ShelfCell(-1, -1);

        /// <summary>
        /// Any negative coordinate counts as no cell, not only the None value itself.
        /// </summary>
        public bool IsNone          => X < 0 || Y < 0;
        public bool Equals(ShelfCell other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is ShelfCell c && Equals(c);
        public override int GetHashCode() => X * 397 ^ Y;
        public static bool operator ==(ShelfCell a, ShelfCell b) => a.Equals(b);
        public static bool operator !=(ShelfCell a, ShelfCell b) => !a.Equals(b);
        public override string ToString() => "(" + X + "," + Y + ")";
    }

    public static class ShelfMap
    {
        public const int Width = 8;
        public const int ShelfColumns = 5;
        public const int ShelfRows = 6;
        public const int ShelfCells = ShelfColumns * ShelfRows;
        public const int MinFreeRows = 0;
        public const int MaxFreeRows = 8;
        public const int DefaultFreeRows = 2;
        public const int RunestoneKind = 4;

        public static readonly string[] Kinds = { "Dust", "Essence", "Reagent", "Shard", "Runestone" };
        public static readonly string[] Rarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };

        /// <summary>
        /// Filled once when the type initializes; lookups are ordinal and therefore case-sensitive.
        /// </summary>
        static readonly Dictionary<string, int> ByPrefab = BuildPrefabs();

        // ---------------------------------------------------------------- cell

        static Dictionary<string, int> BuildPrefabs()
        {
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            // Codes run from 0 to 29; for example, ShardRare is kind 3, rarity 1, so its code is 3
            // * 6 + 1 = 19.
            for (int k = 0; k < ShelfColumns; k++)
                for (int r = 0; r < ShelfRows; r++)
                    d[Kinds[k] + Rarities[r]] = k * ShelfRows + r;
            return d;
        }

        public static int Height(int freeRows)
        {
            // Free rows are clamped to 0..MaxFreeRows before the six shelf rows are added: 2 gives
            // 8, 12 gives 14 and -1 gives 6.
            return ShelfRows + Math.Max(0, Math.Min(MaxFreeRows, freeRows));
        }

        /// <summary>prefab name from indices</summary>
        public static string PrefabName(int kind, int rarity)
        {
            return Kinds[kind] + Rarities[rarity];
        }

        /// <summary>
        /// Inverse of PrefabName.  Recognition is the literal string table and
        /// nothing else.
        /// </summary>
        public static bool TryParse(string prefab, out int kind, out int rarity)
        {
            kind = rarity = -1;
            if (prefab == null || !ByPrefab.TryGetValue(prefab, out int cell))
                return false;
            // Splits the code back out, so 19 / 6 gives kind 3 and 19 % 6 gives rarity 1.
            kind   = cell / ShelfRows;
            rarity = cell % ShelfRows;
            return true;
        }

        public static ShelfCell CellOf(int kind, int rarity) => new ShelfCell(kind, rarity);

        public static bool IsShelfCell(int x, int y)
        {
            // Only columns 0 to 4 and rows 0 to 5 form the shelf block, whatever the grid height.
            return x >= 0 && x < ShelfColumns && y >= 0 && y < ShelfRows;
        }

        public static bool IsShelfCell(ShelfCell c) => IsShelfCell(c.X, c.Y);

        /// <summary>on the grid and not a shelf cell</summary>
        public static bool IsLooseCell(ShelfCell c, int height)
        {
            // Loose cells are columns 5 to 7 of the shelf rows plus every column of rows 6 and
            // below, up to height.
            return c.X >= 0 && c.X < Width && c.Y >= 0 && c.Y < height && !IsShelfCell(c);
        }

        public static bool InBounds(ShelfCell c, int height)
        {
            return c.X >= 0 && c.X < Width && c.Y >= 0 && c.Y < height;
        }

        /// <summary>loose cells in order, shelf cells skipped</summary>
        public static IEnumerable<ShelfCell> LooseCells(int height)
        {
            // Row-major order: at height 8 this yields (5,0), (6,0), (7,0), (5,1) and so on
            // through the shelf rows, then all eight cells of rows 6 and 7, 34 cells in all.
            // RouteLoose takes its first free cell in this order.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < Width; x++)
                    if (!IsShelfCell(x, y))
                        yield return new ShelfCell(x, y);
        }

        // ------------------------------------------------------ classification

        /// <summary>
        /// The shared-name fallback, consulted only when the prefab string is
        /// absent.  It defines no kind on its own: it reports a cell only when
        /// every prefab mapped to that name agreed.
        /// </summary>
        public static bool TryShelf(string prefab, string sharedName, SharedNameMap sharedNames,
            out int kind, out int rarity)
        {
            // A non-null prefab is decided by the string table alone; if it is not recognized, the
            // shared name is not tried.
            if (prefab != null) return TryParse(prefab, out kind, out rarity);

            kind = rarity = -1;
            return sharedNames != null && sharedName != null
                && sharedNames.TryGet(sharedName, out kind, out rarity);
        }

        /// <summary>
        /// The identity rule.  The runestone kind needs IsRunestone, every
        /// other kind needs IsMaterial.
        /// </summary>
        public static ShelfClass Classify(string prefab, string sharedName, in AdmissionFacts facts,
            SharedNameMap sharedNames, out int kind, out int rarity)
        {
            kind = rarity = -1;
            if (!facts.ApiAvailable)
                return ShelfClass.Loose;     // without the API nothing is judged

            if (TryShelf(prefab, sharedName, sharedNames, out int k, out int r))
            {
                // Kind 4 needs the runestone fact and kinds 0 to 3 need the material fact; a
                // parsed cell that fails its fact falls through to the checks below.
                bool convinced = k == RunestoneKind ? facts.IsRunestone : facts.IsMaterial;
                if (convinced) { kind = k; rarity = r; return ShelfClass.Shelf; }
            }

            // Enchanting material without a shelf cell stays loose.
            if (facts.IsEnchantingMaterial) return ShelfClass.Loose;
            // Reached when no cell was confirmed and the item is not an enchanting material, for
            // example a recognized prefab whose facts deny both material and runestone.
            return ShelfClass.Foreign;
        }
    }

    /// <summary>
    /// A shared-name fallback.  First writer wins; equal content returns
    /// quietly; unequal content goes to Ambiguous, and a name recorded there is
    /// never trusted.
    /// </summary>
    public sealed class SharedNameMap
    {
        /// <summary>
        /// Shared name to cell code, using the same kind * ShelfRows + rarity encoding as ShelfMap.
        /// </summary>
        readonly Dictionary<string, int> _cells = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<string> Ambiguous = new List<string>();

        public static SharedNameMap Build(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            var map = new SharedNameMap();
            var bad = new HashSet<string>(StringComparer.Ordinal);

            foreach (var p in pairs)
            {
                // Pairs with an empty shared name, or with a key that is not a recognized prefab,
                // are ignored.
                if (string.IsNullOrEmpty(p.Value)) continue;
                if (!ShelfMap.TryParse(p.Key, out int kind, out int rarity)) continue;

                int code = kind * ShelfMap.ShelfRows + rarity;
                // A name already present keeps its first code; a differing code only marks the
                // name bad, and later agreeing pairs cannot clear that mark.
                if (map._cells.TryGetValue(p.Value, out int existing))
                {
                    if (existing != code) bad.Add(p.Value);
                    continue;
                }
                map._cells[p.Value] = code;
            }

            // Bad names are removed only after every pair has been read, so a later pair repeating
            // the first code cannot put a conflicting name back.
            foreach (var name in bad)
            {
                map._cells.Remove(name);
                map.Ambiguous.Add(name);
            }
            return map;
        }

        public int Count => _cells.Count;

        public bool TryGet(string sharedName, out int kind, out int rarity)
        {
            kind = rarity = -1;
            if (!_cells.TryGetValue(sharedName, out int c)) return false;
            kind   = c / ShelfMap.ShelfRows;
            rarity = c % ShelfMap.ShelfRows;
            return true;
        }
    }
}
