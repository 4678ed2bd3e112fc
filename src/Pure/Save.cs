using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// The set of deposit request ids whose items left the character, as kept in the
    /// character file: lower-case hex ids, ascending, joined by ','. "" is the empty set.
    /// </summary>
    public static class SaveMarker
    {
        /// <summary>Null or "" gives an empty set; a part that isn't a hex id throws FormatException.</summary>
        public static HashSet<ulong> Decode(string s)
        {
            var set = new HashSet<ulong>();
            if (string.IsNullOrEmpty(s)) return set;
            foreach (string part in s.Split(','))
            {
                if (part.Length == 0 || part.Length > 16 || !ulong.TryParse(part, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong id))
                    throw new FormatException("bad request id '" + part + "' in the save marker");
                set.Add(id);
            }
            return set;
        }

        public static string Encode(HashSet<ulong> ids)
        {
            if (ids == null || ids.Count == 0) return "";
            var sorted = new List<ulong>(ids);
            sorted.Sort();
            var sb = new StringBuilder(sorted.Count * 17);
            foreach (ulong id in sorted)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(id.ToString("x", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Which items the character file holds as they are now: the last capture whose save
    /// reached the disk. An item is covered while it is the same object with the same save
    /// key; a null key (an item that can't be serialised) is never covered.
    /// </summary>
    public sealed class SaveCoverage<TItem> where TItem : class
    {
        private Dictionary<TItem, string> _captured;
        private Dictionary<TItem, string> _saved = new Dictionary<TItem, string>(ByReference.Instance);

        /// <summary>The character's items and their save keys as a save just captured them.</summary>
        public void Captured(IEnumerable<(TItem item, string key)> items)
        {
            var c = new Dictionary<TItem, string>(ByReference.Instance);
            foreach (var (item, key) in items)
                if (item != null && key != null) c[item] = key;
            _captured = c;
        }

        /// <summary>The save of the last capture reached the disk.</summary>
        public void SavedToDisk()
        {
            if (_captured == null) return;
            _saved = _captured;
            _captured = null;
        }

        public bool Covers(TItem item, string key) =>
            item != null && key != null && _saved.TryGetValue(item, out string had) && had == key;

        public void Clear()
        {
            _captured = null;
            _saved = new Dictionary<TItem, string>(ByReference.Instance);
        }

        private sealed class ByReference : IEqualityComparer<TItem>
        {
            public static readonly ByReference Instance = new ByReference();
            public bool Equals(TItem x, TItem y) => ReferenceEquals(x, y);
            public int GetHashCode(TItem obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// Whether a returning character save really reached the disk: a save can return true
    /// after its cloud write failed and was dumped to a local file instead.
    /// </summary>
    public sealed class SaveWriteCheck
    {
        private bool _dumped;

        /// <summary>A save captured the character (a write follows).</summary>
        public void Captured() { _dumped = false; }

        /// <summary>The pending write went somewhere else (a local dump of a failed cloud write).</summary>
        public void WrittenElsewhere() { _dumped = true; }

        /// <summary>A save returned; true when it reached the disk with what was captured.</summary>
        public bool Reached(bool returned)
        {
            bool ok = returned && !_dumped;
            _dumped = false;
            return ok;
        }
    }
}
