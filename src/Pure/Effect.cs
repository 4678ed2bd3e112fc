using System;

namespace Hoard.Pure
{
    /// <summary>
    /// One item effect: its type and its value.
    /// </summary>
    public struct Effect
    {
        /// <summary>
        /// A mutable struct: changing a copy leaves the original as it was.
        /// </summary>
        public string Type;
        public float Value;
        public Effect(string type, float value) { Type = type; Value = value; }
    }
}
