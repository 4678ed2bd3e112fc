/*
 * Counts the free inventory cells a take may rely on. By default it uses the game's own count.
 * When the AzuExtendedPlayerInventory plugin is loaded and its two API methods bind by reflection,
 * it counts only the cells that plugin lets an add use. Binding is tried once. After a failed
 * count it falls back to the game's count and warns once.
 */
using System;
using System.Reflection;
using Hoard.Compat;

namespace Hoard.Net
{
    /// <summary>How many free inventory cells a take may count on: the game's count, or with AzuExtendedPlayerInventory's API the cells an add can use.</summary>
    internal static class FreeCells
    {
        /// <summary>
        /// Set on the first call, so the lookup is tried once whether or not it succeeds.
        /// </summary>
        private static bool _bound;
        private static SlotAtFn _slotAt;
        private static QuickFn _quick;
        /// <summary>
        /// Set after the first failed count, so the warning appears only once and later failures
        /// fall back quietly.
        /// </summary>
        private static bool _reported;

        public static int Count(Inventory inv)
        {
            // A full inventory returns 0 before any binding is tried.
            if (!inv.HaveEmptySlot()) return 0;
            Bind();
            // Without the extension's API, the game's own count.
            if (_slotAt == null || _quick == null) return inv.GetEmptySlots();
            try
            {
                // Row by row: until a cell mapped to a slot has been found, every free cell counts; from then on only the free quick cells do.
                int w = inv.GetWidth(), h = inv.GetHeight();
                int count = 0; bool haveFirst = false;
                for (int y = 0; y < h; y++)
                {
                    // Scans each row until _slotAt first reports a mapped cell. haveFirst is set
                    // before that row is counted, so the row itself counts only quick cells.
                    if (!haveFirst) for (int x = 0; x < w && !haveFirst; x++) haveFirst = _slotAt(inv, new Vector2i(x, y), out int slot);
                    for (int x = 0; x < w; x++)
                    {
                        if (inv.GetItemAt(x, y) != null) continue;
                        // For example, if the first mapped cell is in row 2, every free cell in
                        // rows 0 and 1 counts, and in rows 2 onward only the free quick cells
                        // count.
                        if (!haveFirst || _quick(inv, x, y, out int s)) count++;
                    }
                }
                // At least 1, since HaveEmptySlot was true: free cells that all fall outside the
                // counted set still report one.
                return Math.Max(count, 1);
            }
            catch (Exception e)
            {
                if (!_reported) Log.Warn("txn", "counting free inventory cells through AzuExtendedPlayerInventory failed (" + Log.Innermost(e) + "); using the game's count");
                _reported = true;
                return inv.GetEmptySlots();
            }
        }

        private static void Bind()
        {
            if (_bound) return;
            _bound = true;
            Assembly asm = null;
            BepInEx.PluginInfo info;
            // The plugin is looked up by its GUID. If it is absent, both delegates stay null and
            // Count uses the game's count.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Azumatt.AzuExtendedPlayerInventory", out info) && info?.Instance != null) asm = info.Instance.GetType().Assembly;
            if (asm == null) return;
            try
            {
                Type api = asm.GetType("AzuEPI.API", false) ?? throw new MissingMemberException("type AzuEPI.API not found");
                // Both methods must match these exact parameter and return types, with a by-ref
                // int. Any mismatch throws and lands in the catch.
                MethodInfo slotAt = Hoard.Bind.Method(api, "TryGetSlotIndexAtGridPos", new[] { typeof(Inventory), typeof(Vector2i), typeof(int).MakeByRefType() }, typeof(bool), true);
                MethodInfo quick = Hoard.Bind.Method(api, "IsQuickCell", new[] { typeof(Inventory), typeof(int), typeof(int), typeof(int).MakeByRefType() }, typeof(bool), true);
                _slotAt = (SlotAtFn)Delegate.CreateDelegate(typeof(SlotAtFn), slotAt);
                _quick = (QuickFn)Delegate.CreateDelegate(typeof(QuickFn), quick);
                Log.Info("bind", "ok AzuExtendedPlayerInventory API.TryGetSlotIndexAtGridPos, IsQuickCell: a take counts the cells an add can use");
            }
            catch (Exception e)
            {
                // Both delegates are cleared together, so Count uses the plugin's API only when
                // both are bound.
                _slotAt = null; _quick = null;
                Log.Warn("bind", "failed AzuExtendedPlayerInventory cells: " + Log.Innermost(e) + ". A take counts every free cell (a grant may then wait for room)");
            }
        }

        private delegate bool SlotAtFn(Inventory inv, Vector2i pos, out int slot);

        private delegate bool QuickFn(Inventory inv, int x, int y, out int slot);
    }
}
