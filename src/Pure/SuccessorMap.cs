using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Hoard.Pure
{
    /// <summary>
    /// A reference-keyed successor map that holds nothing by itself: a weak
    /// table ties the links to the instance, so a forgotten object collects
    /// with its links. Keys are compared by identity; a successor is held
    /// strongly by the links of the item it came from.
    /// </summary>
    public sealed class SuccessorMap<TItem> where TItem : class
    {
        /// <summary>
        /// The table holds each key weakly, and holds its Links only while the key lives.
        /// </summary>
        private readonly ConditionalWeakTable<TItem, Links> _links = new ConditionalWeakTable<TItem, Links>();

        public int MaxLinks = 16;  // per old item; the newest links are kept
        public int MaxVisit = 256; // nodes walked per lookup, a cycle guard

        /// <summary>
        /// Give an item its link list. Link only adds links from an item that
        /// is followed.
        /// </summary>
        public void Follow(TItem item)
        {
            // An item already followed keeps its existing links.
            if (item != null) _links.GetValue(item, _ => new Links());
        }

        public bool IsFollowed(TItem item) => item != null && _links.TryGetValue(item, out _);

        public void Link(TItem from, TItem to)
        {
            // Links go only from a followed item, and self-links are ignored.
            if (from == null || to == null || ReferenceEquals(from, to) || !_links.TryGetValue(from, out Links l)) return;
            lock (l)
            {
                // A link already present is kept where it is, not moved to newest.
                for (int i = 0; i < l.Next.Count; i++) if (ReferenceEquals(l.Next[i], to)) return;
                // Past MaxLinks (at least 1), the oldest link is dropped.
                if (l.Next.Count >= System.Math.Max(1, MaxLinks)) l.Next.RemoveAt(0);
                l.Next.Add(to);
            }
            // The successor is followed too, so a chain can grow from it.
            Follow(to);
        }

        /// <summary>
        /// Breadth-first walk of the links whose first present node is the
        /// answer. gone is never returned even if still present — the caller
        /// wants somewhere else to be; newest links are tried first so the walk
        /// favours the object most recently made from this one.
        /// </summary>
        public TItem Find(TItem gone, System.Func<TItem, bool> present)
        {
            if (gone == null || present == null) return null;
            // gone starts in seen, so a link back to it is never queued again.
            var seen = new HashSet<TItem>(RefEq.Instance) { gone };
            var queue = new Queue<TItem>();
            queue.Enqueue(gone);
            int visited = 0;
            // visited counts dequeued nodes, so a lookup looks at no more than MaxVisit of them.
            while (queue.Count > 0 && visited++ < MaxVisit)
            {
                TItem item = queue.Dequeue();
                if (!ReferenceEquals(item, gone) && present(item)) return item;
                if (_links.TryGetValue(item, out Links l))
                {
                    TItem[] snap;
                    // The list is copied under its lock, and present runs outside it.
                    lock (l) snap = l.Next.ToArray();
                    // The walk runs from the end, so the newest link is queued first.
                    for (int i = snap.Length - 1; i >= 0; i--) if (seen.Add(snap[i])) queue.Enqueue(snap[i]);
                }
            }
            return null;
        }

        private sealed class Links { public readonly List<TItem> Next = new List<TItem>(); }

        private sealed class RefEq : IEqualityComparer<TItem>
        {
            public static readonly RefEq Instance = new RefEq();
            public bool Equals(TItem x, TItem y) => ReferenceEquals(x, y);
            public int GetHashCode(TItem obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
