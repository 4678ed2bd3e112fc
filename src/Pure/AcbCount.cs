using System;
using System.Collections.Generic;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// How many of an item an upgrade asks for, and how to count what it took.
    /// </summary>
    public static class AcbCount
    {
        /// <summary>
        /// The token used in the text that spells out an upgrade's cost.
        /// </summary>
        public const string ShortToken = "$hoard_upgrade_short";

        /// <summary>
        /// How many the upgrade takes from a pool holding <paramref name="count"/>, leaving one
        /// behind if asked.
        /// </summary>
        public static int Pullable(int count, bool leaveOne)
        {
            // Leaving one only applies to a positive count: 5 gives 4, 1 gives 0, and 0 stays 0.
            return count > 0 && leaveOne ? count - 1 : count;
        }

        /// <summary>
        /// How many of <paramref name="item"/> are available for an upgrade: the upgrader's own
        /// inventory, plus what could be pulled from reachable boxes while pulling is on.
        /// </summary>
        public static int Have(AcbItem item, IAcbView view)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (item.Name.Length == 0) return 0;
            // Total is a long so that adding many boxes cannot overflow. A negative inventory
            // reading counts as zero. The result is capped back to int below.
            long total = Math.Max(0, view.Inventory(item.Name));
            if (view.Pulling)
                foreach (IAcbBox box in view.Boxes)
                    if (Could(item, box, view))
                        total += Pullable(box.Count(item.Name), view.LeaveOne);
            return (int)Math.Min(int.MaxValue, total);
        }

        /// <summary>
        /// Whether the item's row can draw on the box at all.
        /// </summary>
        private static bool Could(AcbItem item, IAcbBox box, IAcbView view)
        {
            // A box whose pullable count is zero is excluded, for example one holding a single
            // item while LeaveOne is on.
            return view.Pulling && item.Name.Length > 0 && view.CanPull(box.Prefab, item.Prefab)
                && Pullable(box.Count(item.Name), view.LeaveOne) > 0;
        }

        /// <summary>
        /// Each item's count in the upgrader's inventory, and each box's count for each item.
        /// </summary>
        public static AcbTally Tally(IReadOnlyList<AcbItem> items, IAcbView view)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (view == null) throw new ArgumentNullException(nameof(view));
            IReadOnlyList<IAcbBox> boxes = view.Boxes;
            var tally = new AcbTally
            {
                Inventory = new int[items.Count],
                Boxes = new int?[items.Count][],
                Could = new bool[items.Count][],
                Deferred = new bool[boxes.Count],
                Unseen = view.Unseen
            };
            for (int d = 0; d < boxes.Count; d++) tally.Deferred[d] = boxes[d].Deferred;
            for (int i = 0; i < items.Count; i++)
            {
                AcbItem item = items[i];
                // A row with an empty name reads zero everywhere and never marks a box as
                // drawable, so it can never be unmeasured.
                bool any = item.Name.Length > 0;
                tally.Inventory[i] = any ? view.InventoryAll(item.Name) : 0;
                tally.Boxes[i] = new int?[boxes.Count];
                tally.Could[i] = new bool[boxes.Count];
                for (int j = 0; j < boxes.Count; j++)
                {
                    tally.Boxes[i][j] = any ? boxes[j].CountAll(item.Name) : 0;
                    tally.Could[i][j] = any && Could(item, boxes[j], view);
                }
            }
            return tally;
        }

        /// <summary>
        /// What an upgrade paid, by comparing two tallies: what came out of the upgrader's
        /// inventory, what came out of each container it could draw on, and where that is
        /// unknown.
        /// </summary>
        public static AcbPaid Taken(AcbTally before, AcbTally after)
        {
            if (before == null) throw new ArgumentNullException(nameof(before));
            if (after == null) throw new ArgumentNullException(nameof(after));
            int items = before.Inventory.Length;
            // Only the sizes are checked. Index j must name the same box in both tallies, so
            // view.Boxes has to keep its order between the two readings.
            if (after.Inventory.Length != items || after.Deferred.Length != before.Deferred.Length)
                throw new ArgumentException("the two tallies are not of the same items and boxes");
            var paid = new AcbPaid
            {
                Inventory = new int[items],
                Boxes = new int[items],
                Unmeasured = new int[items],
                Unseen = before.Unseen || after.Unseen
            };
            for (int i = 0; i < items; i++)
            {
                // A rise in inventory counts as nothing paid, never as a negative payment.
                paid.Inventory[i] = Math.Max(0, before.Inventory[i] - after.Inventory[i]);
                for (int j = 0; j < before.Deferred.Length; j++)
                {
                    int? was = before.Boxes[i][j];
                    int? now = after.Boxes[i][j];
                    // A box counts as measured when both readings exist and either it was not
                    // deferred or its count fell. For example, a deferred box that stays at 10
                    // gives no payment. If the row could draw on it, it is counted as unmeasured
                    // instead.
                    if (was != null && now != null && (!before.Deferred[j] || now.Value < was.Value))
                        paid.Boxes[i] += Math.Max(0, was.Value - now.Value);
                    else if (before.Could[i][j])
                        paid.Unmeasured[i]++;
                }
            }
            return paid;
        }

        /// <summary>
        /// The whole of an upgrade's count: read what is before it, let it do its work with
        /// <paramref name="pay"/>, read what is after, and account for what came out. A count
        /// that throws becomes an unmeasured payment.
        /// </summary>
        public static AcbPayment PayAndMeasure(IReadOnlyList<AcbItem> items, IAcbView view, Action pay)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (pay == null) throw new ArgumentNullException(nameof(pay));
            string error = null;
            AcbTally before = TryTally(items, view, ref error);
            // This runs even if the first reading failed, and any exception it throws is not
            // caught here. The second reading is skipped when the first failed, because there is
            // nothing to compare it with.
            pay();
            AcbTally after = before == null ? null : TryTally(items, view, ref error);
            if (before == null || after == null)
            {
                var paid = new List<string>();
                foreach (AcbItem i in items) paid.Add(string.Format("{0} {1}", i.Prefab, i.Amount));
                // Without a measurement the text repeats the requested amounts. The shortfall is
                // all zeros, so nothing is reported short.
                return new AcbPayment
                {
                    Shortfall = new int[items.Count],
                    Text = "paid for " + string.Join(", ", paid.ToArray()) + "; not measured (" + error + ")"
                };
            }
            AcbPaid taken = Taken(before, after);
            int[] shortfall = Shortfall(items, taken);
            return new AcbPayment { Paid = taken, Shortfall = shortfall, Text = Describe(items, taken, shortfall) };
        }

        /// <summary>
        /// A reading that may throw becomes a failure message instead, without losing the first
        /// failure.
        /// </summary>
        private static AcbTally TryTally(IReadOnlyList<AcbItem> items, IAcbView view, ref string error)
        {
            try { return Tally(items, view); }
            catch (Exception ex)
            {
                // Only the first failure's message is kept.
                if (error == null) error = "the count threw " + ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// How much of each row is still missing after what was paid. A row with unmeasured
        /// containers, or a payment where containers went unseen, is not found short.
        /// </summary>
        public static int[] Shortfall(IReadOnlyList<AcbItem> items, AcbPaid paid)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (paid == null) throw new ArgumentNullException(nameof(paid));
            var shortfall = new int[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                int left = items[i].Amount - paid.Taken(i);
                // Any unmeasured container, or unseen containers anywhere, means the row is never
                // reported short. Overpaying leaves left at zero or below, which also counts as
                // not short.
                if (left > 0 && !paid.Unseen && paid.Unmeasured[i] == 0) shortfall[i] = left;
            }
            return shortfall;
        }

        /// <summary>
        /// Whether the upgrade found any shortfall at all.
        /// </summary>
        public static bool AnyShort(int[] shortfall)
        {
            foreach (int left in shortfall) if (left > 0) return true;
            return false;
        }

        /// <summary>
        /// What was paid, for the log line.
        /// </summary>
        public static string Describe(IReadOnlyList<AcbItem> items, AcbPaid paid, int[] shortfall)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (paid == null) throw new ArgumentNullException(nameof(paid));
            // This returns before shortfall is read.
            if (items.Count == 0) return "paid nothing (a free tier)";
            var text = new StringBuilder("paid ");
            bool shared = false;
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) text.Append(", ");
                AcbItem item = items[i];
                text.Append(item.Prefab).Append(' ').Append(paid.Taken(i)).Append('/').Append(item.Amount);
                // A row with an empty name still shows taken/amount but gets no breakdown.
                if (item.Name.Length == 0) { text.Append(" (not an item in this game)"); continue; }
                var parts = new List<string>();
                // The breakdown appears only when containers paid or could not be measured.
                if (paid.Boxes[i] > 0 || paid.Unmeasured[i] > 0)
                    parts.Add(string.Format("inventory {0} + containers {1}", paid.Inventory[i], paid.Boxes[i]));
                if (paid.Unmeasured[i] > 0)
                    parts.Add(string.Format("{0} container(s) not measured", paid.Unmeasured[i]));
                else if (paid.Unseen && paid.Taken(i) < item.Amount)
                    parts.Add("containers not measured");
                if (parts.Count > 0) text.Append(" (").Append(string.Join("; ", parts.ToArray())).Append(')');
                // Only measured container payments mark the result as shared.
                shared |= paid.Boxes[i] > 0;
            }
            if (AnyShort(shortfall))
                text.Append(" (short: not all of it was there any more, or an effect such as Lucky Craft" +
                    " spared it; the missing part of this tier is free)");
            if (shared) text.Append(" (as counted in this game: a container another player's game holds" +
                " can still undo its part)");
            return text.ToString();
        }

        /// <summary>
        /// The words a message shows for what a tier is still short of.
        /// </summary>
        public static string ShortWords(IReadOnlyList<AcbItem> items, AcbPaid paid, int[] shortfall, Func<AcbItem, string> nameOf)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (paid == null) throw new ArgumentNullException(nameof(paid));
            if (nameOf == null) throw new ArgumentNullException(nameof(nameOf));
            var parts = new List<string>();
            for (int i = 0; i < items.Count; i++)
                if (shortfall[i] > 0)
                    parts.Add(string.Format("{0} {1}/{2}", nameOf(items[i]), paid.Taken(i), items[i].Amount));
            return string.Join(", ", parts.ToArray());
        }
    }
}
