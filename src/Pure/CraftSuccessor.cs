using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// Picks the one fresh item whose data holds every consumed key with the
    /// same string value. When more than one item fits, none is picked.
    /// </summary>
    public static class CraftSuccessor
    {
        public static TItem Pick<TItem>(IReadOnlyList<TItem> fresh,
            System.Func<TItem, IDictionary<string, string>> data,
            IDictionary<string, string> consumed) where TItem : class
        {
            TItem found = null;
            foreach (TItem item in fresh)
            {
                if (!Holds(data(item), consumed)) continue;
                if (found != null) return null; // two plausible heirs: guessing wrong puts the data into the wrong one
                found = item;
            }
            return found;
        }

        private static bool Holds(IDictionary<string, string> have, IDictionary<string, string> need)
        {
            // A null or empty consumed set fits every item, so with two or more fresh items
            // nothing is picked.
            if (need == null || need.Count == 0) return true;
            if (have == null) return false;
            foreach (var kv in need)
            {
                string v;
                // Values are compared ordinally, and extra keys in have don't matter.
                if (!have.TryGetValue(kv.Key, out v) || v != kv.Value) return false;
            }
            return true;
        }
    }
}
