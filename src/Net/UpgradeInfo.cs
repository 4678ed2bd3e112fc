/*
 * What the upgrade button shows: next tier and slots, the gate and its display name, the cost and
 * counts held, a busy flag and the refusal reason.
 */
using System;
using System.Collections.Generic;
using Hoard.Pure;

namespace Hoard.Net
{
    internal sealed class UpgradeInfo
    {
        public bool CanUpgrade;
        public int NextTier;
        public int NextSlots;
        public bool GateMet;
        public bool Busy;
        public string Gate = "";
        public string GateName = "";
        public IReadOnlyList<Cost> Cost = Array.Empty<Cost>();
        public IReadOnlyList<int> Have = Array.Empty<int>();
        public string Reason = "";
    }
}
