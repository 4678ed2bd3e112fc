/*
 * Plain data types for item counts and payments. AcbItem pairs a name and a prefab with an amount.
 * AcbInventoryView answers inventory counts through two supplied callbacks, shows no boxes and
 * refuses every pull. AcbTally, AcbPaid and AcbPayment hold parallel per-item arrays that share
 * one index, as AcbPaid.Taken shows.
 */
using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    public readonly struct AcbItem
    {
        public readonly string Name;
        public readonly string Prefab;
        public readonly int Amount;

        public AcbItem(string name, string prefab, int amount)
        {
            // A null name or prefab becomes an empty string, so readers never need a null check;
            // the amount is kept as given, even if zero or negative.
            Name = name ?? "";
            Prefab = prefab ?? "";
            Amount = amount;
        }
    }

    /// <summary>A view that sees only the player's inventory: no boxes, nothing to pull.</summary>
    public sealed class AcbInventoryView : IAcbView
    {
        /// <summary>
        /// One shared empty array backs Boxes, so reading it allocates nothing.
        /// </summary>
        private static readonly IAcbBox[] None = Array.Empty<IAcbBox>();
        private readonly Func<string, int> _count;
        private readonly Func<string, int> _countAll;

        public AcbInventoryView(Func<string, int> count, Func<string, int> countAll, bool unseen)
        {
            _count = count ?? throw new ArgumentNullException(nameof(count));
            _countAll = countAll ?? throw new ArgumentNullException(nameof(countAll));
            Unseen = unseen;
        }

        public bool Pulling { get { return false; } }
        public bool LeaveOne { get { return false; } }
        public int Inventory(string name) { return _count(name); }
        public int InventoryAll(string name) { return _countAll(name); }
        public IReadOnlyList<IAcbBox> Boxes { get { return None; } }
        public bool CanPull(string boxPrefab, string itemPrefab) { return false; }
        public bool Unseen { get; }
    }

    public sealed class AcbTally
    {
        internal bool Unseen;
        internal int[] Inventory = Array.Empty<int>();
        internal int?[][] Boxes = Array.Empty<int?[]>();
        internal bool[][] Could = Array.Empty<bool[]>();
        internal bool[] Deferred = Array.Empty<bool>();
    }

    public sealed class AcbPaid
    {
        public bool Unseen;
        public int[] Inventory = Array.Empty<int>();
        public int[] Boxes = Array.Empty<int>();
        public int[] Unmeasured = Array.Empty<int>();

        /// <summary>
        /// Sums the two sources for item i, for example Inventory[i] = 3 and Boxes[i] = 2 gives 5,
        /// and Unmeasured is not included. Both arrays must be longer than i, or this throws
        /// IndexOutOfRangeException.
        /// </summary>
        public int Taken(int i) { return Inventory[i] + Boxes[i]; }
    }

    public sealed class AcbPayment
    {
        public AcbPaid Paid;
        public int[] Shortfall = Array.Empty<int>();
        public string Text = "";

        public bool AnyShort { get { return AcbCount.AnyShort(Shortfall); } }
    }
}
