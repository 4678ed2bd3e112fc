using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// A player's bucket of items awaiting a vault deposit, held until the vault answers or
    /// the walk gives up.
    ///
    /// Release() hands back the items still worth granting (still in the inventory, not
    /// equipped, and unchanged since they were held).
    ///
    /// Token fences a late answer against a later reopen: the bucket is tagged with the
    /// token of the walk that was running when its first item was held.
    /// </summary>
    public sealed class DepositHold<TItem> where TItem : class
    {
        readonly List<(TItem Item, string Key)> _items = new List<(TItem, string)>();

        public bool Active => _items.Count > 0;
        public int Count => _items.Count;
        public ulong Token { get; private set; }
        public long Since { get; private set; }

        /// <summary>
        /// Is this the same INSTANCE (reference equality) the hold is carrying? This also
        /// answers "was this drop accepted?" right after an Add.
        /// </summary>
        public bool Contains(TItem item)
        {
            return _items.Exists(x => ReferenceEquals(x.Item, item));
        }

        /// <summary>The stable identity used for matching: content (item key + position),
        /// not reference.</summary>
        public static string KeyAt(string itemKey, int x, int y)
        {
            // A null item key yields null, which Add treats as unkeyable. KeyAt("k", 2, 3) gives
            // "k@2,3".
            return itemKey == null ? null : itemKey + "@" + x + "," + y;
        }

        /// <summary>
        /// Does the hold cover a put attempt? An active bucket always does. Otherwise only a
        /// real walk (own != 0) whose owner is not the view itself, and which does not lead
        /// to the vault the player is standing at.
        /// </summary>
        public bool Applies(ulong own, ulong view, ulong standView, ulong standOwn)
        {
            // && binds tighter than ||, so an active bucket covers any attempt on its own.
            // Otherwise own must be nonzero and differ from view, and the stand pair must differ
            // from (view, own) in at least one half. With own = 7 and view = 7, the result is
            // false.
            return Active || own != 0 && own != view && (standView != view || standOwn != own);
        }

        /// <summary>
        /// Hold items dropped while a walk is running; the first item held stamps the token.
        /// Returns how many were accepted (null/duplicate instances and unkeyable items are
        /// skipped).
        /// </summary>
        public int Add(IEnumerable<TItem> items, Func<TItem, string> key, ulong token, long now)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (key == null) throw new ArgumentNullException(nameof(key));
            var taken = 0;
            foreach (var item in items)
            {
                if (item == null) continue;
                // Duplicates are found by reference. Two distinct instances with equal content are
                // both held.
                if (_items.Exists(x => ReferenceEquals(x.Item, item))) continue;
                var k = key(item);
                if (k == null) continue;
                // Token and Since are stamped only by the first item into an empty bucket. Later
                // Adds under another token keep the first stamp, which is why Offer drops a
                // mismatched bucket before adding.
                if (_items.Count == 0)
                {
                    Token = token;
                    Since = now;
                }
                _items.Add((item, k));
                taken++;
            }
            return taken;
        }

        /// <summary>
        /// The whole drop-to-hold transition. A bucket held under another token is dropped
        /// first (staleDropped gets the count). Returns null when the hold does not apply and
        /// the caller falls through to the normal deposit path; Held when any offered item is
        /// now in the bucket, Empty otherwise. firstHeld runs when a fresh bucket took items.
        /// </summary>
        public PutStart? Offer(IList<TItem> items, Func<TItem, string> key, ulong view,
            ulong own, ulong standView, ulong standOwn, long now,
            Action<int> staleDropped, Action firstHeld)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            // staleDropped is invoked only on this path, so a null callback throws only when a
            // bucket from another token is present.
            if (Active && Token != view) staleDropped(Drop());
            if (!Applies(own, view, standView, standOwn)) return null;

            // Captured before Add, because Add makes the bucket active.
            var freshHold = !Active;
            var taken = Add(items, key, view, now);
            if (freshHold && taken > 0) firstHeld();
            // Held also covers an instance that an earlier Offer already holds: Add skipped it as
            // a duplicate, but it is still in the bucket.
            foreach (var it in items)
                if (it != null && Contains(it)) return PutStart.Held;
            return PutStart.Empty;
        }

        /// <summary>
        /// Items still worth granting: still in the inventory, not equipped, and with the
        /// same key as when they were held. The bucket is cleared either way. A throwing
        /// predicate counts as "not wanted". changed = entries not granted.
        /// </summary>
        public List<TItem> Release(Func<TItem, bool> inInventory, Func<TItem, bool> equipped,
            Func<TItem, string> keyNow, out int changed)
        {
            var survivors = new List<TItem>();
            changed = 0;
            foreach (var (item, key) in _items)
            {
                bool want;
                try
                {
                    // Short-circuit evaluation means equipped and keyNow are not called once an
                    // earlier test fails.
                    want = inInventory(item) && !equipped(item) && keyNow(item) == key;
                }
                catch (Exception) { want = false; }
                if (want) survivors.Add(item);
                else changed++;
            }
            // The bucket is emptied and Token reset to 0 even when every item survives.
            Drop();
            return survivors;
        }

        /// <summary>Abandon the bucket. Returns how many items were being held.</summary>
        public int Drop()
        {
            var n = _items.Count;
            _items.Clear();
            Token = 0;
            Since = 0;
            return n;
        }
    }
}
