/*
 * Decides whether a vault can go up one tier and, if not, why. Evaluate clamps the tier and reads
 * the next tier's slots, gate and cost from the table. It asks the count callback for each
 * material and returns an UpgradeState whose Reason is the first refusal found; an empty Reason
 * means CanUpgrade.
 */
using System;
using System.Collections.Generic;

namespace Hoard.Pure;

public sealed class UpgradeState
{
    public bool CanUpgrade;
    public int Tier, NextTier;
    public int Slots, NextSlots;
    public bool GateMet;
    public string Gate = "";
    public IReadOnlyList<Cost> Cost = Array.Empty<Cost>();
    public IReadOnlyList<int> Have = Array.Empty<int>();
    public string Reason = "";
}

public static class UpgradeRules
{
    public static UpgradeState Evaluate(
        int tier, TierTable table, Func<string, bool> hasKey,
        Func<string, int?> count, bool busy, string access)
    {
        if (table == null) throw new ArgumentNullException(nameof(table));
        // Out-of-range tiers are clamped, so -2 is evaluated as tier 0 and anything above MaxTier
        // as MaxTier.
        var t = Math.Max(0, Math.Min(tier, TierTable.MaxTier));
        var s = new UpgradeState { Tier = t, NextTier = t, Slots = table.SlotsFor(t), NextSlots = table.SlotsFor(t) };
        // At the top tier, NextTier and NextSlots keep the current values, and Cost and Have stay
        // empty.
        if (t >= TierTable.MaxTier) { s.Reason = "$hoard_upgrade_max"; return s; }
        int next = t + 1;
        s.NextTier = next;
        if (!table.CanReach(next)) { s.Reason = "$hoard_upgrade_invalid"; return s; }
        s.NextSlots = table.SlotsFor(next);
        s.Gate = table.Gate(next) ?? "";
        s.GateMet = s.Gate.Length == 0 || hasKey(s.Gate);

        var cost = table.Cost(next) ?? Array.Empty<Cost>();
        s.Cost = cost;
        var have = new int[cost.Count];
        bool unknown = false, short_ = false;
        for (int i = 0; i < cost.Count; i++)
        {
            var n = count(cost[i].Prefab);
            // Have lines up index by index with Cost. A null count is stored as -1 and makes the
            // whole request invalid.
            have[i] = n ?? -1;
            if (n is null) unknown = true;
            else if (n.Value < cost[i].Amount) short_ = true;
        }
        s.Have = have;

        // Uncountable costs first, then how the request would be refused. Precedence is load-bearing:
        // a player who has stacked a pile and is standing on busy/gate/access must be told
        // about those first.
        if (unknown) s.Reason = "$hoard_upgrade_invalid";
        else if (busy) s.Reason = "$hoard_upgrade_busy";
        else if (!s.GateMet) s.Reason = "$hoard_upgrade_gate";
        else if (access != null) s.Reason = access;
        else if (short_) s.Reason = "$hoard_upgrade_materials";

        s.CanUpgrade = s.Reason.Length == 0;
        return s;
    }
}
