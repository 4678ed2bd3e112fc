using System.Collections.Generic;

namespace Hoard.Pieces
{
    /// <summary>
    /// The Rune Cache instances alive in this world, keyed by their live
    /// Inventory. A Container is registered once it wakes with the Rune Cache
    /// marker; an entry whose Container is gone does not count as holding
    /// items.
    /// </summary>
    internal static class RuneCaches
    {
        /// <summary>
        /// Keyed by the Inventory reference. The Container value can become a destroyed Unity
        /// object, and such entries are treated as gone.
        /// </summary>
        private static readonly Dictionary<Inventory, Container> Live = new Dictionary<Inventory, Container>();

        internal static int Count => Live.Count;

        /// <summary>Does any live Rune Cache hold this item?</summary>
        public static bool Holds(ItemDrop.ItemData item)
        {
            if (item == null || Live.Count == 0) return false;
            foreach (KeyValuePair<Inventory, Container> kv in Live)
                if (kv.Value != null && kv.Key.ContainsItem(item)) return true;
            return false;
        }

        /// <summary>Is this an Inventory a registered Rune Cache owns?</summary>
        public static bool IsRuneCache(Inventory inventory)
            => inventory != null && Live.Count > 0 && Live.ContainsKey(inventory);

        /// <summary>
        /// The live Rune Cache container at this inventory, for save paths
        /// that need the owner rather than the inventory.
        /// </summary>
        public static Container ContainerOf(Inventory inventory)
            => inventory != null && Live.TryGetValue(inventory, out Container c) && c != null ? c : null;

        /// <summary>
        /// Every registered Rune Cache with its inventory, for callers that
        /// need the relation itself rather than a predicate.
        /// </summary>
        public static IEnumerable<KeyValuePair<Inventory, Container>> All => Live;

        internal static void Register(Container container, Inventory inventory, RuneCacheMarker marker)
        {
            // A re-registration overwrites the entry. The marker keeps its inventory so the entry
            // can be unregistered later.
            Live[inventory] = container;
            marker.Registered = inventory;
        }

        /// <summary>
        /// Removing an unknown inventory does nothing.
        /// </summary>
        internal static void Unregister(Inventory inventory) => Live.Remove(inventory);
    }
}
