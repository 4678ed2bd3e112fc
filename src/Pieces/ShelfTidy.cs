using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Hoard.Pure;
using UnityEngine;
using static Hoard.Pure.ShelfRules;

namespace Hoard.Pieces
{
    // Migration + Sort route for the Rune Cache shelf.
    //
    // A Rune Cache saved before the shelf holds its items wherever they were left. The owner converts
    // it once, when this copy is the saved state (ShelfRules.InSync): the layout is planned, the items
    // re-slotted, the container marked and the inventory-changed signal raised. A load that isn't the
    // whole saved chest is left alone.
    //
    // Sort: QuickStackStore's SortInternal is wrapped, so a Rune Cache's sort is planned and sent
    // through the same route instead.
    internal static class ShelfTidy
    {
        internal const string QssSortModule = "QuickStackStore.SortModule";

        /// <summary>
        /// One open record per Rune Cache, taken when this owner opens it and dropped on close or
        /// once the container is destroyed.
        /// </summary>
        static readonly Dictionary<Container, OpenRecord> Records = new Dictionary<Container, OpenRecord>();
        static readonly HashSet<Container> Waiting = new HashSet<Container>();
        /// <summary>
        /// A chest whose conversion threw is skipped for the rest of the session. It only leaves
        /// this set when the container is destroyed.
        /// </summary>
        static readonly HashSet<Container> Failed = new HashSet<Container>();
        /// <summary>
        /// Keeps the incomplete-load warning to once per chest.
        /// </summary>
        static readonly HashSet<Container> WarnedIncomplete = new HashSet<Container>();
        /// <summary>
        /// Reused copy of the keys, because the loop below removes entries from Records while it
        /// walks them.
        /// </summary>
        static readonly List<Container> Scratch = new List<Container>();
        internal static string QssState { get; private set; } = "not bound yet";

        static AccessTools.FieldRef<Container, uint> _lastRevision;
        static AccessTools.FieldRef<Container, bool> _inUse;
        static AccessTools.FieldRef<Container, ZNetView> _nview;
        static AccessTools.FieldRef<InventoryGui, Container> _currentContainer;
        static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> _dragItem;

        internal static string Patch(Harmony harmony)
        {
            try
            {
                _lastRevision = Bind.FieldRef<Container, uint>("m_lastRevision");
                _inUse = Bind.FieldRef<Container, bool>("m_inUse");
                _nview = Bind.FieldRef<Container, ZNetView>("m_nview");
                _dragItem = Bind.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");

                var setInUse = Bind.Method(typeof(Container), "SetInUse", new[] { typeof(bool) },
                    typeof(void), false);
                // Priority.First runs this prefix ahead of prefixes at normal priority.
                harmony.Patch(setInUse, prefix: new HarmonyMethod(AccessTools.Method(typeof(ShelfTidy),
                    nameof(SetInUsePrefix)), Priority.First));
            }
            catch (Exception e) { return Log.Innermost(e); }

            // The tick and the QuickStackStore route are hooked only after every binding
            // succeeded. A failed bind returns its error and hooks nothing.
            Plugin.Tick += Tick;
            PatchQss(harmony);
            return null;
        }

        // Container.SetInUse: the owner's open record is refreshed on every call while in use, and
        // dropped on close.
        static void SetInUsePrefix(Container __instance, bool inUse)
        {
            if (__instance == null || __instance.GetComponent<RuneCacheMarker>() == null) return;
            // Closing drops the record, so a later write can't be judged against a stale open.
            if (!inUse) { Records.Remove(__instance); Waiting.Remove(__instance); return; }

            ZNetView nview = _nview(__instance);
            // A prefix sees m_inUse before SetInUse writes it, so a record is taken only on the
            // call where the field is still false.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || _inUse(__instance)) return;

            ZDO zdo = nview.GetZDO();
            // Whether the ZDO already said "in use" at this open is part of the record.
            OpenRecord record = ShelfRules.Open(_lastRevision(__instance), zdo.DataRevision,
                zdo.GetInt(ZDOVars.s_inUse) == 1);
            Records[__instance] = record;
            // A fresh open lets the "waits" message log again.
            Waiting.Remove(__instance);
            Log.Debug("runecache", $"open record: {record} (lastRevision {_lastRevision(__instance)}, " +
                $"DataRevision {zdo.DataRevision})");
        }

        internal static bool HasRecord(Container c) => Records.ContainsKey(c);

        // True when this copy is the saved state: owned, and the open record still holds.
        internal static bool InSync(Container c)
        {
            ZNetView nview = _nview(c);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return false;
            bool hasRecord = Records.TryGetValue(c, out OpenRecord record);
            return ShelfRules.InSync(_inUse(c), hasRecord, record, _lastRevision(c), nview.GetZDO().DataRevision);
        }

        static void Tick()
        {
            // Only chests with an open record are considered, so conversion happens only for one
            // this owner has opened.
            if (Records.Count == 0 || !ShelfRouting.Active) return;
            Scratch.Clear();
            Scratch.AddRange(Records.Keys);
            foreach (Container c in Scratch)
            {
                // A destroyed Unity object compares equal to null. Its entries leave every set, so
                // nothing stays keyed by a dead container.
                if (c == null) { Records.Remove(c); Waiting.Remove(c); Failed.Remove(c); WarnedIncomplete.Remove(c); continue; }
                if (Failed.Contains(c)) continue;
                try { MaybeMigrate(c); }
                catch (Exception e)
                {
                    Failed.Add(c);
                    Log.Warn("runecache", $"the one-time shelf conversion failed for the Rune Cache at {c.transform.position} " +
                        $"({Log.Innermost(e)}); it is skipped this session and its items stay where they are");
                }
            }
        }

        static void MaybeMigrate(Container c)
        {
            ZNetView nview = _nview(c);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // A marked chest is already converted.
            if (nview.GetZDO().GetInt("hoard_shelf") != 0) { return; }
            // Nothing moves while an item is being dragged or split: the next tick tries again.
            if (DragInProgress()) { return; }
            if (!InSync(c))
            {
                // HashSet.Add is false on a repeat, so the wait is logged once until the chest is
                // tidied or reopened.
                if (Waiting.Add(c)) Log.Debug("runecache",
                    "the one-time shelf conversion waits: this copy isn't the saved state " +
                    "(a write since the open, or stale at the open)");
                return;
            }
            Tidy(c, "first open after the shelf update");
        }

        static bool DragInProgress()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return false;
            return _dragItem(gui) != null || (gui.m_splitDialog != null && gui.m_splitDialog.IsActive);
        }

        // The shared tail: plans against the loaded grid, re-slots the items, writes the marker and
        // raises the inventory-changed signal. Returns the items moved, or -1 when the load is incomplete.
        internal static int Tidy(Container c, string why)
        {
            Inventory inventory = c.GetInventory();
            // Both callers check InSync first, so the view here is valid and owned.
            ZDO zdo = _nview(c).GetZDO();

            // An item whose mod is absent doesn't load, so a load that isn't the whole saved chest is
            // left alone, said once.
            int saved = RuneCacheRules.SavedCount(c);
            // A negative saved count means an unreadable save, and that counts as incomplete.
            int loaded = inventory.NrOfItems();
            if (!ShelfRules.LoadComplete(loaded, saved))
            {
                if (WarnedIncomplete.Add(c))
                    Log.Warn("runecache", $"not tidied ({why}): the Rune Cache at {c.transform.position} has {(saved < 0 ? "an unreadable save" : $"{saved} saved item(s) but only {loaded} loaded")} " +
                        "(an item whose mod is missing?); Hoard doesn't move or save it, so the unloaded item's data " +
                        "stays in the world save");
                // -1 lets SortPrefix tell the local player why nothing moved.
                return -1;
            }

            ShelfGrid grid = ShelfRouting.Snapshot(inventory);
            List<SlotMove> moves = Reslot.Plan(grid);
            bool wasTidy = zdo.GetInt("hoard_shelf") != 0;
            // Already tidy and already marked: nothing happens and no signal fires. An unmarked chest
            // still gets the marker and the signal.
            if (moves.Count == 0 & wasTidy) return 0;

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            var logged = new List<string>();
            foreach (SlotMove m in moves)
            {
                // Id indexes GetAllItems, so the inventory must not change between Snapshot and
                // this loop.
                items[grid.Items[m.Index].Id].m_gridPos = new Vector2i(m.To.X, m.To.Y);
                // At most 12 moves are named in the log, and ", ..." marks the rest.
                if (logged.Count < 12)
                    logged.Add($"{grid.Items[m.Index].Prefab ?? grid.Items[m.Index].Name} {m.From}->{m.To}");
            }
            // Marked = tidy. Written even with nothing to move.
            zdo.Set("hoard_shelf", 1);
            // Raised once, after every move and the marker.
            ShelfRouting.RaiseChanged(inventory);
            Waiting.Remove(c);

            if (moves.Count > 0)
                Log.Info("runecache", $"tidied {moves.Count} item(s) ({why}): {string.Join(", ", logged)}{(moves.Count > logged.Count ? ", ..." : "")}");
            else
                Log.Debug("runecache", $"already tidy ({why}): marked and saved, nothing moved");
            return moves.Count;
        }

        static void PatchQss(Harmony harmony)
        {
            const string guid = "goldenrevolver.quick_stack_store";
            // A plugin listed with no instance is treated as absent.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info?.Instance == null)
            {
                QssState = "absent";
                Log.Info("bind", "QuickStackStore not installed: no Sort to turn into a Rune Cache tidy");
                return;
            }
            // throwOnError false turns a missing type into null, which is reported as an error
            // instead of an exception.
            Type module = info.Instance.GetType().Assembly.GetType(QssSortModule, throwOnError: false);
            string err = module == null ? $"type {QssSortModule} not found" : InstallQss(harmony, module);
            QssState = err ?? "ok";
            if (err == null)
                Log.Info("bind", $"ok QuickStackStore {info.Metadata.Version} {QssSortModule}.SortInternal: Sort tidies a Rune Cache instead");
            else
                Log.Warn("bind", $"failed QuickStackStore {QssSortModule}.SortInternal ({err}); Sort on a Rune Cache moves items " +
                    "off their slots (nothing is lost, and nothing re-slots them automatically)");
        }

        internal static string InstallQss(Harmony harmony, Type sortModule)
        {
            try
            {
                // Matched by name, a void return, two parameters and Inventory first. The second
                // parameter's type isn't checked.
                MethodInfo sortInternal = sortModule.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == "SortInternal" && x.ReturnType == typeof(void)
                        && x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == typeof(Inventory));
                if (sortInternal == null)
                    throw new MissingMethodException($"{sortModule.Name}.SortInternal(Inventory, UserConfig) not found");
                harmony.Patch(sortInternal, prefix: new HarmonyMethod(AccessTools.Method(typeof(ShelfTidy),
                    nameof(SortPrefix)), Priority.First));
                return null;
            }
            catch (Exception e) { return Log.Innermost(e); }
        }

        // Returning false skips QSS's sort; true (QSS sorts as usual) when the inventory isn't a Rune
        // Cache's or the shelf is off.
        static bool SortPrefix(Inventory __0)
        {
            // __0 binds the first argument by position, so it doesn't depend on QuickStackStore's
            // parameter name.
            Container c = RuneCaches.ContainerOf(__0);
            if (c == null) return true;
            if (!ShelfRouting.Active) return true;

            // Local means this player's inventory screen shows this chest. Otherwise the sort came
            // from another player.
            bool local = InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen()
                && CurrentContainer() == c;

            if (!InSync(c))
            {
                Log.Debug("runecache", $"Sort on a Rune Cache ({(local ? "local" : "requested by another player")})" +
                    " not tidied: this copy isn't the saved state");
                if (local) RuneCacheRules.Tell("$hoard_shelf_busy");
                // Even out of sync, QuickStackStore's own sort is skipped, so a copy that isn't
                // the saved state never moves items.
                return false;
            }

            int moved = Tidy(c, local ? "Sort" : "Sort requested by another player");
            if (moved < 0 && local) RuneCacheRules.Tell("$hoard_shelf_incomplete");
            // On a Rune Cache with the shelf active, QuickStackStore's sort never runs.
            return false;
        }

        static Container CurrentContainer()
        {
            try
            {
                // Bound on first use. If binding throws, null comes back, the sort counts as not
                // local, and the next call tries again.
                if (_currentContainer == null) _currentContainer = Bind.FieldRef<InventoryGui, Container>(
                    "m_currentContainer");
                return _currentContainer(InventoryGui.instance);
            }
            catch { return null; }
        }
    }
}
