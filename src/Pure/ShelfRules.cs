/*
 * Turns shelf state into decisions without changing it. RouteAdd plans how an incoming stack
 * splits into top-ups and a placement, RouteCell trims that plan to its first useful leg, and Room
 * and CanAdd ask how much would fit. Drop judges a drag into, out of or within the cache, using
 * RouteCell to pick a target, and answers with a target cell and swap flag or a Refusal token.
 * Open and InSync compare stored and current revision numbers, and LoadComplete checks that a load
 * returned every saved entry.
 */
using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
    /// <summary>
    /// One leg of an add: a top-up of an existing stack or a place into a free cell.
    /// </summary>
    public readonly struct AddStep
    {
        public readonly StepKind Kind;
        public readonly ShelfCell Cell;
        public readonly int Target;      // Items index for TopUp, -1 for Place
        public readonly int Planned;     // amount this leg is planned to absorb

        public AddStep(StepKind kind, ShelfCell cell, int target, int planned)
        {
            Kind = kind; Cell = cell; Target = target; Planned = planned;
        }

        public override string ToString() => Kind + "" + Cell + ":" + Planned;
    }

    /// <summary>
    /// Outcome of routing an add: Steps are applied in order, Absorbed is the sum of their planned
    /// amounts and may fall short of Stack, and a refused plan carries no steps.
    /// </summary>
    public sealed class AddPlan
    {
        public int Stack;

        /// <summary>how much of the stack the steps absorb</summary>
        public int Absorbed;

        public Refusal Refusal = Refusal.None;

        public readonly List<AddStep> Steps = new List<AddStep>();

        public bool Refused => !Refusal.IsNone;
        /// <summary>
        /// Whole means the steps take every unit; for example, a stack of 20 topped up onto a
        /// 95/100 stack absorbs only 5, so it is not whole.
        /// </summary>
        public bool Whole   => !Refused && Absorbed >= Stack;
        public ShelfCell FirstCell => Steps.Count > 0 ? Steps[0].Cell : ShelfCell.None;

        public override string ToString() =>
            Refused ? "refuse " + Refusal :
            Absorbed + "/" + Stack + " [" + string.Join(", ", Steps.ConvertAll(s => s.ToString()).ToArray()) + "]";
    }

    /// <summary>
    /// The constructor is private, so values come only from Ok and No, and a refusal always carries
    /// ShelfCell.None as its position.
    /// </summary>
    public readonly struct DropDecision
    {
        public readonly bool Allow;
        public readonly ShelfCell Pos;
        public readonly Refusal Refusal;
        public readonly bool Swap;

        DropDecision(bool allow, ShelfCell pos, Refusal refusal, bool swap)
        {
            Allow = allow; Pos = pos; Refusal = refusal; Swap = swap;
        }

        public static DropDecision Ok(ShelfCell pos, bool swap = false) =>
            new DropDecision(true, pos, Refusal.None, swap);

        public static DropDecision No(Refusal r) =>
            new DropDecision(false, ShelfCell.None, r, false);

        public override string ToString() =>
            Allow ? "allow" + Pos + (Swap ? " swap" : "") : "refuse " + Refusal;
    }

    public static class ShelfRules
    {
        // Refusal tokens.
        public const string Full        = "$hoard_shelf_full";
        /// <summary>
        /// Tokens travel unlocalized inside a Refusal; Full, OtherStack, Stays and OwnSlot take the
        /// item name, and Blocked also takes the occupant's name.
        /// </summary>
        public const string Blocked     = "$hoard_shelf_blocked";
        public const string OtherStack  = "$hoard_shelf_otherstack";
        public const string Stays       = "$hoard_shelf_stays";
        public const string LooseOnly   = "$hoard_shelf_looseonly";
        public const string NoFree      = "$hoard_shelf_nofree";
        public const string OwnSlot     = "$hoard_shelf_ownslot";
        public const string InUse       = "$hoard_shelf_inuse";
        public const string Busy        = "$hoard_shelf_busy";
        public const string NoReclaim   = "$hoard_shelf_noreclaim";
        public const string Incomplete  = "$hoard_shelf_incomplete";

        // ================================================================ add

        /// <summary>
        /// Only the first leg of RouteAdd that absorbs anything, or the first
        /// leg when none does.
        /// </summary>
        public static AddPlan RouteCell(ShelfGrid grid, in ShelfItem item, ShelfCell requested)
        {
            var full = RouteAdd(grid, item, requested);
            // A plan that is refused, or that has at most one step, is already its own first leg.
            if (full.Refused || full.Steps.Count <= 1) return full;

            var first = new AddPlan { Stack = item.Stack };
            foreach (var s in full.Steps)
            {
                // Zero-planned legs are skipped because RouteLoose keeps adding top-ups planned at
                // 0 after the stack is used up, and may place a zero leg. For a stack of 30 routed
                // as TopUp 10, TopUp 2, Place 18, only TopUp 10 is kept and Absorbed becomes 10.
                if (s.Planned <= 0) continue;
                first.Steps.Add(s);
                first.Absorbed = s.Planned;
                return first;
            }
            first.Steps.Add(full.Steps[0]);
            first.Absorbed = full.Steps[0].Planned;
            return first;
        }

        public static AddPlan RouteAdd(ShelfGrid grid, in ShelfItem item, ShelfCell requested)
        {
            var plan = new AddPlan { Stack = item.Stack };
            // Foreign items are refused outright, Shelf items may only go to their own cell, and
            // any other class takes the loose path.
            switch (item.Class)
            {
                case ShelfClass.Foreign:
                    plan.Refusal = new Refusal("$hoard_refuse_runecache");
                    return plan;
                case ShelfClass.Shelf:
                    RouteShelf(grid, item, plan);
                    return plan;
                default:
                    RouteLoose(grid, item, requested, plan);
                    return plan;
            }
        }

        static void RouteShelf(ShelfGrid grid, in ShelfItem item, AddPlan plan)
        {
            // A shelf item is never routed anywhere but the cell for its own kind and rarity.
            var cell  = item.ShelfCell;
            int index = grid.IndexAt(cell);

            if (index < 0)
            {
                plan.Steps.Add(new AddStep(StepKind.Place, cell, -1, item.Stack));
                plan.Absorbed = item.Stack;
                return;
            }

            var occupant = grid.Items[index];

            // A stack of the same type is topped up; world level and quality
            // stay part of identity, so stacks of different quality never merge.
            if (occupant.IsSameType(item))
            {
                int room = occupant.Room;
                if (room <= 0)
                {
                    plan.Refusal = new Refusal(Full, item.Name);
                    return;
                }
                // Only this one leg is planned, so any excess stays behind: 20 onto a 95/100 stack
                // plans TopUp 5 with Absorbed 5.
                int top = Math.Min(item.Stack, room);
                plan.Steps.Add(new AddStep(StepKind.TopUp, cell, index, top));
                plan.Absorbed = top;
                return;
            }

            // An occupant of the same kind and rarity but not the same type, such as a different
            // world level or quality, gives OtherStack; anything else in the cell gives Blocked
            // with both names.
            plan.Refusal = occupant.IsSameMaterial(item)
                ? new Refusal(OtherStack, item.Name)
                : new Refusal(Blocked, item.Name, occupant.Name);
        }

        static void RouteLoose(ShelfGrid grid, in ShelfItem item, ShelfCell requested, AddPlan plan)
        {
            int remaining = item.Stack;

            // ShelfCell.None, shelf cells and out-of-bounds cells are not loose, so such requests
            // go straight to the scan.
            bool requestedIsLoose = ShelfMap.IsLooseCell(requested, grid.Height);

            // 1. the requested cell, when it is a loose cell
            if (requestedIsLoose)
            {
                int index = grid.IndexAt(requested);
                if (index < 0)
                {
                    // An empty requested cell takes the whole stack at once, and no other cell is
                    // consulted.
                    plan.Steps.Add(new AddStep(StepKind.Place, requested, -1, remaining));
                    plan.Absorbed = remaining;
                    return;
                }

                var occ = grid.Items[index];
                if (occ.IsSameType(item) && occ.Room > 0)
                {
                    int top = Math.Min(remaining, occ.Room);
                    plan.Steps.Add(new AddStep(StepKind.TopUp, requested, index, top));
                    // The flag stays set, so the scan below skips this cell instead of topping it
                    // up a second time.
                    remaining -= top;
                }
                else
                {
                    // it cannot take more: fall through to the remaining
                    // loose cells, never to a shelf slot
                    requestedIsLoose = false;
                }
            }

            // 2. every other loose cell; the shelf cells are skipped entirely
            var firstFree = ShelfCell.None;
            // Every same-type stack with room is topped up in scan order, even after remaining
            // reaches 0, and the first empty cell is remembered for the rest. With 30 units, (5,0)
            // at 90/100, (6,0) at 98/100 and (7,0) empty, this gives TopUp 10, TopUp 2, then Place
            // 18 at (7,0).
            foreach (var c in ShelfMap.LooseCells(grid.Height))
            {
                if (requestedIsLoose && c == requested) continue;

                int index = grid.IndexAt(c);
                if (index < 0)
                {
                    if (firstFree.IsNone) firstFree = c;
                    continue;
                }

                var occ = grid.Items[index];
                if (!occ.IsSameType(item) || occ.Room <= 0) continue;

                int top = Math.Min(remaining, occ.Room);
                plan.Steps.Add(new AddStep(StepKind.TopUp, c, index, top));
                remaining -= top;
            }

            // 3. the first empty loose cell
            if (!firstFree.IsNone)
            {
                // The remainder, which may be 0, goes to a single free cell; at most one Place leg
                // is ever added.
                plan.Steps.Add(new AddStep(StepKind.Place, firstFree, -1, remaining));
                remaining = 0;
            }

            // Absorbed is what the legs took; with no free cell it is only the sum of the top-ups,
            // which can be less than the stack.
            plan.Absorbed = item.Stack - remaining;
            if (plan.Absorbed <= 0)
            {
                // Nothing can move: full stacks everywhere and no free cell.
                plan.Steps.Clear();
                plan.Absorbed = 0;
                plan.Refusal  = new Refusal(NoFree);
            }
        }

        /// <summary>
        /// How much of n the grid can absorb, without placing anything.
        /// </summary>
        public static int Room(ShelfGrid grid, in ShelfItem item, int n)
        {
            if (n <= 0) return 0;

            switch (item.Class)
            {
                case ShelfClass.Foreign:
                    return 0;

                case ShelfClass.Shelf:
                {
                    int index = grid.IndexAt(item.ShelfCell);
                    if (index < 0) return n;
                    var occ = grid.Items[index];
                    return occ.IsSameType(item) ? Math.Max(0, Math.Min(n, occ.Room)) : 0;
                }

                default:
                {
                    // A free loose cell takes all of n; otherwise the room
                    // left on stacks of the same type counts.
                    long room = 0;
                    // Unlike RouteLoose, this ignores any requested cell and returns n as soon as
                    // one empty loose cell appears; the room is summed as a long so that many
                    // large stacks cannot overflow before the cap at n.
                    foreach (var c in ShelfMap.LooseCells(grid.Height))
                    {
                        int index = grid.IndexAt(c);
                        if (index < 0) return n;
                        var occ = grid.Items[index];
                        if (occ.IsSameType(item) && occ.Room > 0) room += occ.Room;
                    }
                    return (int)Math.Min(n, room);
                }
            }
        }

        public static bool CanAdd(ShelfGrid grid, in ShelfItem item, int n)
        {
            // Only a fit for the whole of n counts; a partial fit gives false.
            return n > 0 && Room(grid, item, n) >= n;
        }

        // =============================================================== drag

        /// <summary>
        /// A stack that will not merge with what it is going on top of, while
        /// the whole dragged stack is moved.
        /// </summary>
        public static bool IsSwap(in ShelfItem dragged, ShelfItem? occupant, int amount)
        {
            if (!occupant.HasValue) return false;
            var o = occupant.Value;
            // The occupant counts as different when its name differs, when quality matters for the
            // dragged type and differs, or when it cannot stack at all; even then, a partial drag
            // is never a swap.
            return (o.Name != dragged.Name || (dragged.MaxQuality > 1 && o.Quality != dragged.Quality) || o.MaxStack == 1)
                && dragged.Stack == amount;
        }

        public static bool Acceptable(in ShelfItem item, ShelfCell cell, int height)
        {
            // Non-shelf items may rest only on loose cells, and shelf items only on their own
            // cell.
            if (item.Class != ShelfClass.Shelf) return ShelfMap.IsLooseCell(cell, height);
            return cell == item.ShelfCell;
        }

        static Refusal NotAcceptable(in ShelfItem item)
        {
            if (item.Class == ShelfClass.Shelf)
                return new Refusal(OwnSlot, item.Name);
            return item.Class == ShelfClass.Foreign
                ? new Refusal("$hoard_refuse_runecache")
                : new Refusal(LooseOnly);
        }

        /// <param name="grid">the source grid, unmodified</param>
        public static DropDecision Drop(ShelfGrid grid, in DropInput d)
        {
            // The NonOwnerNoMuc mode refuses every drop before anything else is checked.
            if (d.Mode == ShelfMode.NonOwnerNoMuc)
                return DropDecision.No(new Refusal(InUse));

            var dragged = d.Dragged;

            switch (d.Side)
            {
                case DropSide.IntoCache:
                {
                    if (dragged.Class == ShelfClass.Foreign)
                        return DropDecision.No(new Refusal("$hoard_refuse_runecache"));

                    bool swap = false;
                    ShelfCell target;

                    // Only a loose item aimed at a loose cell keeps the cell it was dropped on.
                    if (dragged.Class == ShelfClass.Loose && ShelfMap.IsLooseCell(d.Pos, grid.Height))
                    {
                        // Dropping straight on a loose cell; a different stack
                        // there swaps with it.
                        int at = grid.IndexAt(d.Pos);
                        swap = at >= 0 && IsSwap(dragged, grid.Items[at], d.Amount);
                        target = d.Pos;
                    }
                    else
                    {
                        // Otherwise the dropped position is ignored: a copy sized to the dragged
                        // amount, at least 1, is routed and lands on the first cell that plan
                        // would fill, such as its own shelf cell or a loose stack with room; a
                        // routing refusal is returned before the ownership check.
                        var item = dragged;
                        item.Stack = Math.Max(1, d.Amount);
                        var plan = RouteCell(grid, item, ShelfCell.None);
                        if (plan.Refused) return DropDecision.No(plan.Refusal);
                        target = plan.FirstCell;
                    }

                    // A non-owner may only move stacks it owns.
                    if (d.Mode == ShelfMode.NonOwnerMuc && !d.DraggedOwned)
                        return DropDecision.No(new Refusal(InUse));

                    // Swap can only be set on the direct loose-cell path; routed targets never
                    // swap.
                    return DropDecision.Ok(target, swap);
                }

                case DropSide.OutOfCache:
                {
                    // Dropping onto an empty cell, onto a mergeable stack or with a partial amount
                    // is allowed at once; only a swap brings the occupant back into the cache.
                    if (!IsSwap(dragged, d.Occupant, d.Amount))
                        return DropDecision.Ok(d.Pos);

                    var back = d.Occupant.Value;
                    if (back.Class == ShelfClass.Foreign)
                        return DropDecision.No(new Refusal("$hoard_refuse_runecache"));
                    // The occupant would land where the dragged item sat, so it must be acceptable
                    // at dragged.Pos.
                    if (!Acceptable(back, dragged.Pos, grid.Height))
                        return DropDecision.No(NotAcceptable(back));
                    // In NonOwnerMuc mode the stack coming back must also be owned.
                    if (d.Mode == ShelfMode.NonOwnerMuc && !d.OccupantOwned)
                        return DropDecision.No(new Refusal(InUse));

                    return DropDecision.Ok(d.Pos, swap: true);
                }

                default:
                {
                    // Onto its own cell is a no-op whatever the item is.
                    int at = grid.IndexAt(d.Pos);
                    if (at >= 0 && grid.Items[at].Id == dragged.Id)
                        return DropDecision.Ok(d.Pos);

                    if (dragged.Class == ShelfClass.Shelf)
                    {
                        // A shelf item already in its own cell has nowhere else to go, so a drop
                        // on any other cell is refused with Stays.
                        if (dragged.Pos == dragged.ShelfCell)
                            return DropDecision.No(new Refusal(Stays, dragged.Name));

                        var item = dragged;
                        item.Stack = Math.Max(1, d.Amount);
                        // A misplaced shelf item is routed back toward its own cell, whatever cell
                        // it was dropped on.
                        var plan = RouteCell(grid, item, ShelfCell.None);
                        if (plan.Refused) return DropDecision.No(plan.Refusal);
                        return DropDecision.Ok(plan.FirstCell);
                    }

                    // Loose items may not be dropped onto the shelf block.
                    if (ShelfMap.IsShelfCell(d.Pos))
                        return DropDecision.No(new Refusal(LooseOnly));

                    ShelfItem? occ = at < 0 ? (ShelfItem?)null : grid.Items[at];
                    if (IsSwap(dragged, occ, d.Amount))
                    {
                        var back = occ.Value;
                        // The displaced stack must be allowed where the
                        // dragged one came from.
                        if (!Acceptable(back, dragged.Pos, grid.Height))
                            return DropDecision.No(NotAcceptable(back));
                        return DropDecision.Ok(d.Pos, swap: true);
                    }

                    // An empty cell, a mergeable stack or a partial amount takes the drop where it
                    // was aimed.
                    return DropDecision.Ok(d.Pos);
                }
            }
        }

        // =========================================================== reclaim

        /// <summary>
        /// The saved count is known and every saved entry came back.
        /// </summary>
        public static bool LoadComplete(int loaded, int saved)
        {
            // A negative saved count means the count is unknown, which is never complete; loading
            // more than was saved still passes, so saved 12 with loaded 12 or 13 is complete.
            return saved >= 0 && loaded >= saved;
        }

        // =============================================== open-time reconcile

        /// <summary>
        /// What is recorded about the revisions when a shelf view opens: whether
        /// they were in sync, and the revision expected from then on.
        /// </summary>
        public static OpenRecord Open(uint lastRevision, uint dataRevision, bool inUseWasOne)
        {
            bool synced = lastRevision == dataRevision;
            // When inUseWasOne is false the next revision is expected one ahead; at uint.MaxValue
            // the sum wraps to 0 under C#'s default unchecked arithmetic.
            uint expected = inUseWasOne ? dataRevision : dataRevision + 1;
            return new OpenRecord(synced, expected);
        }

        /// <summary>
        /// Whether our view is the unit, for every later adoption decision.
        /// </summary>
        public static bool InSync(bool inUse, bool hasRecord, OpenRecord record,
            uint lastRevision, uint dataRevision)
        {
            // Outside use, sync is plain revision equality; in use, a view without an open record
            // is never in sync.
            if (!inUse) return lastRevision == dataRevision;
            if (!hasRecord) return false;
            // The view must have been synced at open, and the data revision must match either the
            // expected one or the last one seen. Opening with data 7 and inUseWasOne false gives
            // expected 8, so data 8 keeps sync, as does data equal to lastRevision, while data 9
            // does not.
            return record.SyncedAtOpen &&
                   (dataRevision == record.ExpectedRev || dataRevision == lastRevision);
        }
    }

    /// <summary>
    /// Pairs the open-time sync flag with the revision expected afterward, as Open produces it and
    /// InSync reads it.
    /// </summary>
    public readonly struct OpenRecord
    {
        public readonly bool SyncedAtOpen;
        public readonly uint ExpectedRev;

        public OpenRecord(bool syncedAtOpen, uint expectedRev)
        {
            SyncedAtOpen = syncedAtOpen; ExpectedRev = expectedRev;
        }

        public override string ToString() =>
            "synced=" + SyncedAtOpen + " expected=" + ExpectedRev;
    }
}
