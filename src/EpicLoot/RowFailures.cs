using System;
using System.Collections.Generic;

namespace Hoard.EpicLoot
{
    // Why each recorded row failed.
    internal sealed class RowFailures
    {
        // label -> how many items missed that row, and the first reason
        public readonly Dictionary<string, Entry> ByLabel = new(StringComparer.Ordinal);
        public int Items;

        /// <summary>
        /// Rows already noted for the current item; BeginItem empties it, so a row is counted at
        /// most once per item.
        /// </summary>
        private readonly HashSet<string> _thisItem = new(StringComparer.Ordinal);

        // once per item per row, so the diagnosis says how many items a row
        // rolled for and missed
        public void BeginItem()
        {
            Items++;
            _thisItem.Clear();
        }

        // the first failure for a row names it; the rest only count
        public void Note(string label, string reason)
        {
            // A second failure of the same row on the same item neither counts again nor replaces
            // the reason.
            if (!_thisItem.Add(label))
            {
                return;
            }
            if (!ByLabel.TryGetValue(label, out Entry? entry))
            {
                ByLabel[label] = entry = new Entry();
            }
            entry.Count++;
            // An empty reason leaves First open, so a later non-empty reason for that row fills
            // it.
            if (entry.First.Length == 0)
            {
                entry.First = reason;
            }
        }

        public void Note(string label, Exception ex)
        {
            Note(label, Log.Innermost(ex));
        }

        public void Clear()
        {
            ByLabel.Clear();
            Items = 0;
            _thisItem.Clear();
        }

        internal sealed class Entry
        {
            public int Count;
            public string First = "";
        }
    }
}
