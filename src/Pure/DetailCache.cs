using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// The client's cache of detail answers, keyed by item id. Empty answers have a TTL:
    /// a remembered empty must not outlive a second.
    /// </summary>
    public sealed class DetailCache
    {
        /// <summary>A remembered empty detail is re-askable after this long.</summary>
        public const long EmptyMs = 1000;

        readonly int _max;
        readonly Dictionary<ulong, byte[]> _blobs = new Dictionary<ulong, byte[]>();
        readonly Dictionary<ulong, long> _emptyAt = new Dictionary<ulong, long>();

        public DetailCache(int max)
        {
            if (max <= 0) throw new ArgumentOutOfRangeException(nameof(max));
            _max = max;
        }

        public int Count => _blobs.Count;

        /// <summary>
        /// A stored blob wins. An empty entry is served only while fresh; an expired one is
        /// dropped. The returned array is the stored one - read it, never write into it.
        /// </summary>
        public bool TryGet(ulong itemId, long now, out byte[] blob)
        {
            if (_blobs.TryGetValue(itemId, out blob)) return true;
            if (_emptyAt.TryGetValue(itemId, out var at))
            {
                // The check now - at >= 0 treats a stamp from the future as expired and removes
                // it. With at = 5000, the empty is served for now 5000 to 5999 and dropped from
                // 6000.
                if (now - at >= 0 && now - at < EmptyMs)
                {
                    blob = Array.Empty<byte>();
                    return true;
                }
                _emptyAt.Remove(itemId);
            }
            blob = null;
            return false;
        }

        /// <summary>
        /// Remember an answer. Empty answers are recorded with a TTL. Room is made by
        /// dropping all entries: cheaper than an LRU and a re-ask is the worst case.
        /// </summary>
        public void Store(ulong itemId, byte[] blob, long now)
        {
            if (blob == null || blob.Length == 0)
            {
                // A stored blob would win in TryGet, so it must go for the new empty answer to be
                // seen.
                _blobs.Remove(itemId);
                // Each dictionary is bounded by _max separately. Overwriting an id already present
                // never clears.
                if (_emptyAt.Count >= _max && !_emptyAt.ContainsKey(itemId)) _emptyAt.Clear();
                _emptyAt[itemId] = now;
                return;
            }
            // A real answer supersedes any remembered empty for the same id.
            _emptyAt.Remove(itemId);
            if (_blobs.Count >= _max && !_blobs.ContainsKey(itemId)) _blobs.Clear();
            _blobs[itemId] = blob;
        }

        /// <summary>
        /// Forget the empty memories without dropping any blobs.
        /// </summary>
        public void ForgetEmpty() => _emptyAt.Clear();

        public void Clear()
        {
            _blobs.Clear();
            _emptyAt.Clear();
        }
    }
}
