using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>One cost line: a prefab and an amount.</summary>
    public readonly struct Cost : IEquatable<Cost>
    {
        public readonly string Prefab;
        public readonly int Amount;
        public Cost(string prefab, int amount) { Prefab = prefab; Amount = amount; }
        /// <summary>
        /// String == is ordinal and case-sensitive.
        /// </summary>
        public bool Equals(Cost other) => Prefab == other.Prefab && Amount == other.Amount;
        public override bool Equals(object obj) => obj is Cost c && Equals(c);
        /// <summary>
        /// A null Prefab hashes as 0. For example, (null, 5) hashes to 5.
        /// </summary>
        public override int GetHashCode() => (Prefab?.GetHashCode() ?? 0) * 31 + Amount;
        public override string ToString() => Prefab + ":" + Amount;
    }

    /// <summary>
    /// One chain level: its tier, slots, gate and cost lines. A tier that can't be
    /// built gets Valid = false and a word in Error.
    /// </summary>
    public sealed class TierLine
    {
        public int Tier;
        public int Slots;
        public string Gate = "";
        public List<Cost> Costs = new List<Cost>();
        /// <summary>
        /// Valid starts false, so a line counts as buildable only once something sets it.
        /// </summary>
        public bool Valid;
        public string Error = "";
        public string Text = "";
    }
}
