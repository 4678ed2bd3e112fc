namespace Hoard.Pure
{
    /// <summary>
    /// The running account of an add as its legs are applied.
    /// </summary>
    public struct AddAccount
    {
        public int Entry;
        public int Remaining;
        public int Moved;
        public bool Placed;

        /// <summary>
        /// Moved starts at 0 and Remaining at the full stack.
        /// </summary>
        public static AddAccount Start(int stack) => new AddAccount { Entry = stack, Remaining = stack };

        /// <summary>
        /// A top-up moves the difference between the stack before and after.
        /// </summary>
        public int TopUp(int before, int after)
        {
            // Before 10 and after 4 moves 6. A rise is clamped to 0, but Remaining still takes the
            // after value.
            int moved = before - after;
            if (moved < 0) moved = 0;
            Moved += moved;
            Remaining = after;
            return moved;
        }

        public void Place() => Placed = true;

        public bool Nothing => !Placed && Moved == 0;

        /// <summary>
        /// Success when something was placed, or when top-ups moved the whole stack.
        /// </summary>
        public bool Result => Placed || (Moved > 0 && Remaining <= 0);

        /// <summary>
        /// When top-ups left nothing, the entry count is reported instead of 0.
        /// </summary>
        public int FinalStack => Placed ? Remaining : (Remaining > 0 ? Remaining : Entry);

        public override string ToString() =>
            "entry " + Entry + " moved " + Moved + " remaining " + Remaining +
            (Placed ? " placed" : "") + " -> " + (Result ? "true" : "false") + ", stack " + FinalStack;
    }
}
