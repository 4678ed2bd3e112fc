/*
 * Hosts the Rune Cache rules as Harmony patches on container, inventory, build and removal
 * methods. Patch binds every required target before patching anything, then installs the core
 * patches and unpatches all of them if one fails; the message hint, sacrifice filter,
 * AzuCraftyBoxes guard and shelf tidy only log when unavailable. Each inventory prefix asks
 * RuneCaches whether the inventory is a registered Rune Cache. With shelf routing inactive it
 * applies the Admission verdict; with it active it plans the add with ShelfRules against a
 * ShelfRouting snapshot. Frame stamps link refusals to MessagePrefix hints, and one timestamp
 * throttles the center messages from Refused and Tell.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Hoard.EpicLoot;
using Hoard.Pure;
using UnityEngine;
using HoardLog = Hoard.Log;

namespace Hoard.Pieces
{
    /// <summary>
    /// The Rune Cache's rules, each needing more than a stock prefab:
    ///
    /// ADMISSION. Every way a stack can enter a Rune Cache lands on an
    /// Inventory method (AddItem, MoveItemToThis, CanAddItem) or on
    /// InventoryGrid.DropItem; the prefixes there admit or refuse the item.
    ///
    /// SHELF ROUTING. While shelf routing is active, adds are planned against
    /// a snapshot of the shelf and land in the planned cell, or are refused.
    /// DropItem writes the routed cell back into its `ref Vector2i pos`.
    ///
    /// EPICLOOT. A sacrifice filter keeps Rune Cache items out of EpicLoot
    /// sacrifices, and AzuCraftyBoxes' exact EpicLoot removal is kept from
    /// taking other Rune Cache stacks.
    ///
    /// REMOVAL. Container.CanBeRemoved returns false and WearNTear.RPC_Remove
    /// is skipped while a Rune Cache holds anything.
    ///
    /// PLACEMENT. A Rune Cache can only be built near an enchanting table.
    /// </summary>
    internal static class RuneCacheRules
    {
        /// <summary>
        /// Scratch list for the radius query in TableInRange; it is cleared before and after each
        /// search so it keeps no piece references between calls.
        /// </summary>
        private static readonly List<Piece> TmpPieces = new List<Piece>();
        /// <summary>Tests only: pretend EpicLoot is unbound, to drive both
        /// branches of what is otherwise plugin state.</summary>
        internal static bool ForceApiOffForTest;

        /// <summary>
        /// Reads InventoryGrid.m_inventory, the inventory a grid shows; it is bound in Patch before
        /// any patch is installed, so DropItemPrefix can rely on it.
        /// </summary>
        private static AccessTools.FieldRef<InventoryGrid, Inventory> _gridInventory;
        /// <summary>
        /// Added to the range for the radius query only; TableInRange then filters by horizontal
        /// distance, so a table well above or below the player can still count.
        /// </summary>
        private const float TableSearchHeight = 100f;
        /// <summary>
        /// Piece name matched by IsRuneCachePiece, so any piece with this m_name counts as a Rune
        /// Cache, not only the prefab itself.
        /// </summary>
        private const string RuneCacheName = "$hoard_runecache";
        /// <summary>
        /// Full type name looked up by string in the AzuCraftyBoxes assembly; if it is not found,
        /// the guard is not installed and AcbGuard records why.
        /// </summary>
        private const string AcbCompatType = "AzuCraftyBoxes.Compatibility.EpicLootCompat";
        /// <summary>
        /// Frame, position and range of the last table search, with its result; -1 never equals
        /// Time.frameCount, so the first call always searches.
        /// </summary>
        private static int _tableFrame = -1;
        private static Vector3 _tablePos;
        private static float _tableRange;
        private static bool _tableResult;
        /// <summary>
        /// Frame in which HaveRequirementsPostfix refused a Rune Cache placement; MessagePrefix
        /// adds its hint only in that same frame.
        /// </summary>
        private static int _needTableFrame = -1;
        /// <summary>
        /// Frame in which CanBeRemovedPostfix refused a removal, read by MessagePrefix in the same
        /// way.
        /// </summary>
        private static int _refusedRemovalFrame = -1;
        /// <summary>
        /// Time of the last center message; starting at -10 means the first Refused or Tell call is
        /// never throttled.
        /// </summary>
        private static float _lastMessageTime = -10f;
        /// <summary>
        /// Status of the AzuCraftyBoxes guard, set by PatchAcbGuard: "absent", "ok" or the failure
        /// text.
        /// </summary>
        internal static string AcbGuard { get; private set; } = "not bound yet";

        // ---- admission (the pure rule, hosted against the live API) ----

        internal static Verdict Admit(ItemDrop.ItemData item)
        {
            // The live facts come from the EpicLoot bridge; Admission.ForRuneCache computes the
            // verdict from these facts alone.
            AdmissionFacts f = ElBridge.Admission(item);
            // The test switch overrides only the API flag and leaves the other facts as read.
            if (ForceApiOffForTest) f.ApiAvailable = false;
            return Admission.ForRuneCache(f);
        }

        // ---- reading the container ----

        /// <summary>Items the Rune Cache holds: the larger of the live and the saved count.</summary>
        internal static int HeldCount(Container container)
        {
            // A null container counts as empty.
            if (container == null) return 0;
            Inventory inventory = container.GetInventory();
            // Live is the loaded inventory's count; saved is what the ZDO records, and the two can
            // differ.
            int live = inventory != null ? inventory.NrOfItems() : 0;
            int saved = SavedCount(container);
            // Taking the larger makes a cache non-empty if either source says so; for example,
            // live 0 and saved 3 gives 3.
            if (saved >= 0) return Math.Max(live, saved);
            // SavedCount returned -1 here, so at least 1 is reported and removal stays refused
            // even when the live inventory is empty.
            return Math.Max(live, 1); // unreadable: fail closed
        }

        /// <summary>
        /// Item count in the container's saved ZDO, or -1 when it cannot be
        /// decoded. The saved inventory starts with its version; from version
        /// 108 on the count is read as a ushort, before that as an int.
        /// </summary>
        internal static int SavedCount(Container container)
        {
            // No ZNetView, an invalid view or no ZDO all lead to null data and so to a count of 0,
            // not to -1.
            ZNetView nview = container != null ? container.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            byte[] data = zdo == null ? null : zdo.GetByteArray(ZDOVars.s_items, (byte[])null);
            // Fewer than 4 bytes cannot hold the version int, and such data is read as empty.
            if (data == null || data.Length < 4) return 0;
            try
            {
                // Any exception from the reads below turns into -1, which HeldCount treats as
                // non-empty.
                ZPackage pkg = new ZPackage(data);
                int version = pkg.ReadInt();
                // Example: version 107 reads the next four bytes as an int count, while version
                // 108 or later reads the next two as a ushort.
                return version >= 108 ? pkg.ReadUShort() : pkg.ReadInt();
            }
            catch { return -1; }
        }

        /// <summary>
        /// True when an enchanting table piece lies within range of pos on the horizontal plane; a
        /// negative range means the configured Rune Cache table range.
        /// </summary>
        internal static bool TableInRange(Vector3 pos, float range = -1f)
        {
            if (range < 0f) range = Cfg.RuneCacheTableRange.Value;
            // Repeat calls in one frame with the same position and range reuse the last result
            // instead of searching again.
            if (_tableFrame == Time.frameCount && _tablePos == pos && _tableRange == range)
                return _tableResult;

            bool found = false;
            TmpPieces.Clear();
            // The query radius is widened by TableSearchHeight and the loop applies the real
            // range. Example: with range 20, a table 5 m away horizontally but 50 m above is
            // inside the 120 m query and passes the XZ test.
            Piece.GetAllPiecesInRadius(pos, range + TableSearchHeight, TmpPieces);
            foreach (Piece piece in TmpPieces)
            {
                // The comparison is strict, so a table exactly at the range does not count.
                if (piece == null || Utils.DistanceXZ(piece.transform.position, pos) >= range) continue;
                // Only the prefab name identifies the table, and the first match ends the search.
                if (Utils.GetPrefabName(piece.gameObject) == "piece_enchantingtable")
                {
                    found = true;
                    break;
                }
            }
            TmpPieces.Clear();
            // Every search result is cached, including a false one.
            _tableFrame = Time.frameCount;
            _tablePos = pos;
            _tableRange = range;
            _tableResult = found;
            return found;
        }

        /// <summary>
        /// False for a Rune Cache placement with no enchanting table within the
        /// configured range; the player position is passed in, so the rule is
        /// testable without a world or a player.
        /// </summary>
        internal static bool PlacementAllowed(Piece piece, Player.RequirementMode mode, Vector3 playerPos)
            => mode != Player.RequirementMode.CanBuild
               || !IsRuneCachePiece(piece)
               || TableInRange(playerPos);

        /// <summary>The Rune Cache piece: our prefab, or any clone of it by name.</summary>
        internal static bool IsRuneCachePiece(Piece piece)
            => piece != null
               && (piece == RuneCachePiece.PrefabPiece
                   || piece.m_name == RuneCacheName);

        // ---- patching ----

        public static string Patch(Harmony harmony)
        {
            // Returns null on success or a short reason when the core rules could not be
            // installed; the optional steps after the core patches only log.
            System.Reflection.MethodInfo awakeOriginal, removePostfixOriginal, rpcRemoveOriginal, dropItemOriginal,
                addItemOriginal, addItemAtOriginal, moveOriginal, moveAtOriginal, canAddOriginal, havePostfixOriginal;

            System.Reflection.MethodInfo messageOriginal = null;
            string messageSkip = null;

            // Every target and field is bound before anything is patched, so a bind failure
            // returns with no patch installed.
            try
            {
                System.Type itemType = typeof(ItemDrop.ItemData);
                awakeOriginal = Bind.Method(typeof(Container), "Awake", Type.EmptyTypes, typeof(void), false);
                removePostfixOriginal = Bind.Method(typeof(Container), "CanBeRemoved", Type.EmptyTypes, typeof(bool), false);
                rpcRemoveOriginal = Bind.Method(typeof(WearNTear), "RPC_Remove", new Type[] { typeof(long), typeof(bool) }, typeof(void), false);
                dropItemOriginal = Bind.Method(typeof(InventoryGrid), "DropItem", new Type[] { typeof(Inventory), itemType, typeof(int), typeof(Vector2i) }, typeof(bool), false);
                addItemOriginal = Bind.Method(typeof(Inventory), "AddItem", new Type[] { itemType }, typeof(bool), false);
                addItemAtOriginal = Bind.Method(typeof(Inventory), "AddItem", new Type[] { itemType, typeof(Vector2i) }, typeof(bool), false);
                moveOriginal = Bind.Method(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), itemType }, typeof(void), false);
                moveAtOriginal = Bind.Method(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), itemType, typeof(int), typeof(int), typeof(int) }, typeof(bool), false);
                canAddOriginal = Bind.Method(typeof(Inventory), "CanAddItem", new Type[] { itemType, typeof(int) }, typeof(bool), false);
                havePostfixOriginal = Bind.Method(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) }, typeof(bool), false);
                _gridInventory = Bind.FieldRef<InventoryGrid, Inventory>("m_inventory");
                // ShelfRouting binds inside the same try, so its failure also stops the whole
                // install.
                ShelfRouting.Bind();
            }
            catch (Exception e)
            {
                return "binding failed: " + Log.Innermost(e);
            }

            // Player.Message is optional because it only carries the hint text; a failure here is
            // kept in messageSkip rather than returned.
            try { messageOriginal = Bind.Method(typeof(Player), "Message", new Type[] { typeof(MessageHud.MessageType),
                typeof(string), typeof(int), typeof(Sprite), typeof(bool) }, typeof(void), false); }
            catch (Exception e) { messageSkip = Log.Innermost(e); }

            // Apply records every patch it installs; undo them all rather
            // than leave the half-built set in place.
            List<(System.Reflection.MethodBase, System.Reflection.MethodInfo)> applied =
                new List<(System.Reflection.MethodBase, System.Reflection.MethodInfo)>();
            try
            {
                Apply(harmony, applied, awakeOriginal, null, "ContainerAwakePostfix");
                Apply(harmony, applied, removePostfixOriginal, null, "CanBeRemovedPostfix");
                Apply(harmony, applied, rpcRemoveOriginal, "RpcRemovePrefix", null, priority: Priority.First);
                // Priority.First, so these prefixes run ahead of other
                // mods' prefixes at normal priority.
                Apply(harmony, applied, dropItemOriginal, "DropItemPrefix", null, priority: Priority.First);
                // The finalizer is installed in its own call with no prefix or postfix, and it is
                // recorded so that rollback removes it too.
                Apply(harmony, applied, dropItemOriginal, null, null, finalizer: "DropItemFinalizer");
                Apply(harmony, applied, addItemOriginal, "AddItemPrefix", null, priority: Priority.First);
                Apply(harmony, applied, addItemAtOriginal, "AddItemAtPrefix", null, priority: Priority.First);
                Apply(harmony, applied, moveOriginal, "MoveItemToThisPrefix", null, priority: Priority.First);
                Apply(harmony, applied, moveAtOriginal, "MoveItemToThisAtPrefix", null, priority: Priority.First);
                Apply(harmony, applied, canAddOriginal, "CanAddItemPrefix", null, priority: Priority.First);
                Apply(harmony, applied, havePostfixOriginal, null, "HaveRequirementsPostfix");
            }
            catch (Exception e)
            {
                // Each recorded patch is removed on its own; an unpatch failure is swallowed so
                // the remaining patches are still removed.
                foreach ((System.Reflection.MethodBase orig, System.Reflection.MethodInfo p) in applied)
                    try { harmony.Unpatch(orig, p); } catch { }
                return "patching failed: " + Log.Innermost(e);
            }
            // The message prefix is added only after the core set succeeded, and it uses the
            // default priority.
            if (messageOriginal != null)
            {
                try { Apply(harmony, applied, messageOriginal, "MessagePrefix"); }
                catch (Exception e) { messageSkip = Log.Innermost(e); }
            }

            // messageSkip holds either the bind error or the patch error for the message prefix.
            if (messageSkip != null)
                Log.Warn("runecache", "placement/removal hints are off (" + messageSkip + "); the rules themselves work");
            // None of the following steps changes the return value; each one logs or records its
            // own outcome.
            RegisterSacrificeFilter();
            PatchAcbGuard(harmony);
            ShelfRouting.BindMuc();
            RnRGuard.Patch(harmony);
            string tidySkip = ShelfTidy.Patch(harmony);
            if (tidySkip != null)
                Log.Warn("runecache", "the shelf tidy is off (" + tidySkip + "): old Rune Caches aren't re-slotted and Sort isn't a tidy; items stay where they are");
            Log.Info("runecache", string.Format(
                "rules installed: admission and shelf routing at Priority.First on InventoryGrid.DropItem (+ finalizer) + 5 public Inventory adds, removal refused while non-empty, near-table placement ({0:0.#} m); sacrifice filter {1}; EpicLoot classifier {2}",
                Cfg.RuneCacheTableRange.Value,
                _sacrificeFilterRegistered ? "registered" : "not registered",
                ElBridge.ApiBound ? "bound: materials go to their shelf slots" : "UNBOUND: the Rune Cache admits anything (fail open), no shelf routing"));
            return null;
        }

        // ---- EpicLoot sacrifice filter ----

        private static bool _sacrificeFilterRegistered;

        private static void RegisterSacrificeFilter()
        {
            // Registers at most once: after the flag is set, later calls return here.
            if (_sacrificeFilterRegistered) return;
            if (!ElBridge.ApiBound)
            {
                Log.Info("runecache", "EpicLoot API not bound: no sacrifice filter to register");
                return;
            }
            // The predicate is false for any item a live Rune Cache holds; the flag records
            // whether EpicLoot accepted it.
            _sacrificeFilterRegistered = ElBridge.RegisterSacrificeFilter(
                "helix.hoard.runecache",
                item => !RuneCaches.Holds(item));
            if (!_sacrificeFilterRegistered)
                Log.Warn("runecache", "EpicLoot refused the sacrifice filter 'helix.hoard.runecache'; Rune Cache items could be sacrificed");
        }

        internal static bool SacrificeFilterRegistered => _sacrificeFilterRegistered;

        private static void PatchAcbGuard(Harmony harmony)
        {
            // The guard needs a loaded AzuCraftyBoxes plugin instance; a missing entry or a null
            // instance marks it absent.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("Azumatt.AzuCraftyBoxes", out BepInEx.PluginInfo plugin)
                || plugin?.Instance == null)
            {
                AcbGuard = "absent";
                HoardLog.Info("bind", "AzuCraftyBoxes not installed: no EpicLoot provider to guard for the Rune Cache");
                return;
            }
            // The compat type is looked up in the plugin's own assembly, and a missing type gives
            // null instead of throwing.
            Type compat = plugin.Instance.GetType().Assembly.GetType(AcbCompatType, false);
            string err = compat == null ? "type AzuCraftyBoxes.Compatibility.EpicLootCompat not found"
                : InstallAcbGuard(harmony, compat);
            // A null result from InstallAcbGuard means success and is stored as "ok".
            AcbGuard = err ?? "ok";
            if (err == null)
                HoardLog.Info("bind", string.Format(
                    "ok AzuCraftyBoxes {0} {1}.RemoveExactItem: its EpicLoot removals skip Rune Cache stacks other than the exact item",
                    plugin.Metadata.Version, AcbCompatType));
            else
                HoardLog.Warn("bind", "failed AzuCraftyBoxes " + AcbCompatType
                    + ".RemoveExactItem (" + err + "); a sacrifice could take a look-alike stack from a Rune Cache");
        }

        /// <summary>
        /// Scope a Rune Cache keep-list around ACB's exact EpicLoot removal.
        /// ACB removes one exact stack instance; raw Inventory.RemoveItem calls
        /// inside that method must leave every other Rune Cache stack alone.
        /// The scope is per thread.
        /// </summary>
        [ThreadStatic] private static bool _inAcbRemoveExact;
        /// <summary>
        /// The exact stack ACB is removing in this thread's scope, compared by reference in
        /// RemoveItemAmountPrefix. [ThreadStatic] gives each thread its own copy, starting as false
        /// and null.
        /// </summary>
        [ThreadStatic] private static ItemDrop.ItemData _acbExact;

        /// <summary>
        /// Patches ACB's RemoveExactItem with a prefix and a finalizer that open and close the
        /// scope, and Inventory.RemoveItem(item, amount) with the veto. Returns null, or the
        /// innermost error after undoing whatever it installed.
        /// </summary>
        internal static string InstallAcbGuard(Harmony harmony, Type compat)
        {
            var applied = new System.Collections.Generic.List<(System.Reflection.MethodBase, System.Reflection.MethodInfo)>();
            try
            {
                System.Reflection.MethodInfo exactRemove = Bind.Method(compat, "RemoveExactItem",
                    new Type[] { typeof(ItemDrop.ItemData), typeof(int) }, typeof(int), true);
                System.Reflection.MethodInfo invRemove = Bind.Method(typeof(Inventory), "RemoveItem",
                    new Type[] { typeof(ItemDrop.ItemData), typeof(int) }, typeof(bool), false);
                System.Reflection.MethodInfo pre = AccessTools.Method(typeof(RuneCacheRules), "AcbRemoveExactPrefix", null, null);
                System.Reflection.MethodInfo fin = AccessTools.Method(typeof(RuneCacheRules), "AcbRemoveExactFinalizer", null, null);
                System.Reflection.MethodInfo skip = AccessTools.Method(typeof(RuneCacheRules), "RemoveItemAmountPrefix", null, null);
                // The finalizer runs whether RemoveExactItem returns or throws, so the scope
                // cannot stay open after a failure.
                harmony.Patch(exactRemove, prefix: new HarmonyMethod(pre), finalizer: new HarmonyMethod(fin));
                applied.Add((exactRemove, pre));
                applied.Add((exactRemove, fin));
                // Priority.First lets this veto run ahead of other RemoveItem prefixes.
                harmony.Patch(invRemove, prefix: new HarmonyMethod(skip, priority: Priority.First));
                applied.Add((invRemove, skip));
                return null;
            }
            catch (Exception e)
            {
                foreach ((System.Reflection.MethodBase orig, System.Reflection.MethodInfo p) in applied)
                    try { harmony.Unpatch(orig, p); } catch { }
                return Log.Innermost(e);
            }
        }

        /// <summary>
        /// Scopes do not nest: a second Enter on the same thread overwrites the exact item, and one
        /// Exit clears both fields.
        /// </summary>
        internal static void EnterAcbRemoveExact(ItemDrop.ItemData exact)
        {
            _inAcbRemoveExact = true;
            _acbExact = exact;
        }

        internal static void ExitAcbRemoveExact()
        {
            _inAcbRemoveExact = false;
            _acbExact = null;
        }

        /// <summary>
        /// __0 is ACB's first argument, the exact item, taken by position.
        /// </summary>
        private static void AcbRemoveExactPrefix(ItemDrop.ItemData __0) { EnterAcbRemoveExact(__0); }

        /// <summary>
        /// Returning __exception unchanged rethrows any exception from the original after the scope
        /// is closed.
        /// </summary>
        private static Exception AcbRemoveExactFinalizer(Exception __exception) { ExitAcbRemoveExact(); return __exception; }

        /// <summary>
        /// Inside ACB's RemoveExactItem scope, skip every raw RemoveItem(item, N)
        /// against a Rune Cache except for the exact stack. Returns false to
        /// veto; outside the scope, or for the exact instance, the original runs.
        /// </summary>
        private static bool RemoveItemAmountPrefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Passes through outside the scope, for a null item, for the exact instance compared
            // by reference, and for any inventory that is not a Rune Cache, even inside the scope.
            if (!_inAcbRemoveExact || item == null || item == _acbExact || !RuneCaches.IsRuneCache(__instance))
                return true;
            Log.Debug("runecache", string.Format("kept {0} x{1} in a Rune Cache: an EpicLoot removal asked for another stack",
                item.m_shared.m_name, item.m_stack));
            // The original is skipped and reports false, as if nothing was removed.
            __result = false;
            return false;
        }


        // ---- binding and installing the patches (reflection) ----

        private static void Apply(Harmony h,
            System.Collections.Generic.List<(System.Reflection.MethodBase original, System.Reflection.MethodInfo patch)> applied,
            System.Reflection.MethodInfo original, string prefix = null, string postfix = null, int priority = -1, string finalizer = null)
        {
            // A finalizer, prefix and postfix given together are installed in that order, and each
            // is recorded in applied right after it succeeds.
            if (finalizer != null)
            {
                // A missing method name throws MissingMethodException, which the caller's catch
                // turns into a rollback.
                System.Reflection.MethodInfo fin = AccessTools.Method(typeof(RuneCacheRules), finalizer, null, null)
                    ?? throw new MissingMethodException("RuneCacheRules." + finalizer);
                h.Patch(original, finalizer: new HarmonyMethod(fin));
                applied.Add((original, fin));
            }
            if (prefix != null)
            {
                System.Reflection.MethodInfo pre = AccessTools.Method(typeof(RuneCacheRules), prefix, null, null)
                    ?? throw new MissingMethodException("RuneCacheRules." + prefix);
                // A priority of -1 is HarmonyMethod's default, so calls without a priority patch
                // at normal priority.
                h.Patch(original, prefix: new HarmonyMethod(pre, priority));
                applied.Add((original, pre));
            }
            if (postfix != null)
            {
                System.Reflection.MethodInfo post = AccessTools.Method(typeof(RuneCacheRules), postfix, null, null)
                    ?? throw new MissingMethodException("RuneCacheRules." + postfix);
                h.Patch(original, postfix: new HarmonyMethod(post, priority));
                applied.Add((original, post));
            }
        }

        /// <summary>
        /// Registers each container that carries the Rune Cache marker as it
        /// wakes.
        /// </summary>
        private static void ContainerAwakePostfix(Container __instance)
        {
            // Only containers carrying RuneCacheMarker are registered; the registry is keyed by
            // inventory, which DropItem and the Inventory prefixes look up.
            RuneCacheMarker marker = __instance.GetComponent<RuneCacheMarker>();
            if (marker == null) return;
            Inventory inventory = __instance.GetInventory();
            // A container without an inventory at wake is not registered, so no admission prefix
            // treats it as a Rune Cache.
            if (inventory != null) RuneCaches.Register(__instance, inventory, marker);
        }

        private static void CanBeRemovedPostfix(Container __instance, ref bool __result)
        {
            // Only narrows the result: an already refused removal is left alone, and true becomes
            // false only for a marked container that holds items.
            if (!__result) return;
            if (__instance.GetComponent<RuneCacheMarker>() == null) return;
            if (HeldCount(__instance) > 0)
            {
                __result = false;
                // Stamped so MessagePrefix can add the not-empty hint to a removal message in this
                // frame.
                _refusedRemovalFrame = Time.frameCount;
            }
        }

        private static bool RpcRemovePrefix(WearNTear __instance, long sender)
        {
            // Pieces without the marker are removed as usual.
            if (__instance.GetComponent<RuneCacheMarker>() == null) return true;
            // A marked piece without a Container gives HeldCount(null), which is 0, so it is
            // removed.
            int held = HeldCount(__instance.GetComponent<Container>());
            if (held <= 0) return true;
            Log.Info("runecache", string.Format("refused removing a Rune Cache that holds {0} item(s) (asked by peer {1})", held, sender));
            // Returning false skips RPC_Remove, so the piece stays.
            return false;
        }

        // ---- admission ----

        private static bool DropItemPrefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, ref Vector2i pos, ref bool __result, out bool __state)
        {
            // __state starts false, so the finalizer closes nothing unless this prefix opened the
            // judged scope.
            __state = false;
            // With no Rune Cache registered, any drop is left to the original.
            if (RuneCaches.Count == 0 || item == null || fromInventory == null) return true;
            Inventory destination = _gridInventory.Invoke(__instance);
            // A drop is judged when either side is a Rune Cache, so dragging out of a cache is
            // covered as well as dragging in.
            if (destination == null || (!RuneCaches.IsRuneCache(destination) && !RuneCaches.IsRuneCache(fromInventory))) return true;
            // With shelf routing inactive, this prefix leaves the drop to the original.
            if (!ShelfRouting.Active) return true;
            // JudgeDrop sees the requested pos and the amount, and returns either a refusal or the
            // cell to use.
            DropDecision decision = ShelfRouting.JudgeDrop(destination, fromInventory, item, amount, pos);
            if (!decision.Allow)
            {
                // The original is skipped and reports failure, and the refusal is shown to the
                // player on this path.
                __result = false;
                Refused(decision.Refusal, item, "drag", true);
                return false;
            }
            // The routed cell replaces the caller's position through the ref parameter, so the
            // original drops there.
            pos = new Vector2i(decision.Pos.X, decision.Pos.Y);
            // The scope opens only after a successful judgement and is closed by DropItemFinalizer
            // whether the original returns or throws.
            ShelfRouting.EnterJudged();
            __state = true;
            return true;
        }

        /// <summary>
        /// Returns the exception unchanged, so a failure in DropItem still propagates after the
        /// scope is closed.
        /// </summary>
        private static Exception DropItemFinalizer(Exception __exception, bool __state)
        {
            if (__state) ShelfRouting.ExitJudged();
            return __exception;
        }

        private static bool AddItemPrefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!RuneCaches.IsRuneCache(__instance) || item == null) return true;
            // Unrouted adds get only the admission verdict and never message the player.
            if (!ShelfRouting.Active) return AdmitUnrouted(item, "AddItem", ref __result);
            // An add without a cell is planned with ShelfCell.None and is forwardable.
            return RoutedAdd(__instance, item, ShelfCell.None, true, "AddItem", ref __result);
        }

        private static bool AddItemAtPrefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (!RuneCaches.IsRuneCache(__instance) || item == null) return true;
            if (!ShelfRouting.Active) return AdmitUnrouted(item, "AddItem(pos)", ref __result);
            // A positioned add requests the cell at pos and is not forwardable, so an add into a
            // non-owner shelf is refused as in use.
            return RoutedAdd(__instance, item, ShelfRouting.Cell(pos), false, "AddItem(pos)", ref __result);
        }

        /// <summary>
        /// The shared shelf decision for every add into a Rune Cache. The owner
        /// applies the routed plan itself; a forwardable add into a non-owner
        /// shelf passes on only when the item enters an owned span; anything
        /// else is refused as in use.
        /// </summary>
        private static bool RoutedAdd(Inventory cache, ItemDrop.ItemData item, ShelfCell requested,
            bool forwardable, string path, ref bool __result)
        {
            // The player is told only when the item is currently in the local player's inventory.
            bool player = IsLocalPlayerItem(item);
            // The plan is made against a snapshot taken before any change, and the same snapshot
            // is passed to Apply.
            ShelfGrid before = ShelfRouting.Snapshot(cache);
            ShelfItem shelfItem = ShelfRouting.Describe(item);
            AddPlan plan = ShelfRules.RouteAdd(before, shelfItem, requested);
            if (plan.Refused)
            {
                __result = false;
                Refused(plan.Refusal, item, path, player);
                return false;
            }
            ShelfMode mode = ShelfRouting.ModeOf(cache);
            // Only the owner applies the plan itself, so on this path the original AddItem never
            // runs, whatever Apply returns.
            if (mode == ShelfMode.Owner)
            {
                Refusal refusal;
                // __result is Apply's own success flag, and Apply can report a refusal even though
                // planning succeeded.
                __result = ShelfRouting.Apply(cache, item, shelfItem, plan, before, out refusal);
                if (!refusal.IsNone) Refused(refusal, item, path, player);
                return false; // we always handled the add
            }

            // In NonOwnerMuc mode, a forwardable add whose item enters an owned span runs the
            // original add.
            if (forwardable && mode == ShelfMode.NonOwnerMuc && ShelfRouting.EnteringOwned(item, cache))
                return true;

            // Every other case, including a positioned add into a non-owner shelf, is refused with
            // the in-use token.
            __result = false;
            Refused(new Refusal("$hoard_shelf_inuse"), item, path, player);
            return false;
        }

        /// <summary>
        /// MoveItemToThis without a target cell: same admission and shelf
        /// routing as an add, but the original performs the move.
        /// </summary>
        private static bool MoveItemToThisPrefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // A move within the same inventory is never judged.
            if (!RuneCaches.IsRuneCache(__instance) || item == null || fromInventory == __instance) return true;
            // Here the player is told when the source is the local player's inventory, not when
            // the item is found in it.
            bool player = IsLocalPlayerInventory(fromInventory);
            if (!ShelfRouting.Active)
            {
                Verdict v = Admit(item);
                if (v.Accept) return true;
                Refused(v.Reason, item, "MoveItemToThis", player);
                return false;
            }
            // The plan decides only yes or no; the original MoveItemToThis places the stack
            // itself, so the planned cell is not used here.
            ShelfGrid before = ShelfRouting.Snapshot(__instance);
            ShelfItem shelfItem = ShelfRouting.Describe(item);
            AddPlan plan = ShelfRules.RouteAdd(before, shelfItem, ShelfCell.None);
            // A planning refusal comes first. Otherwise the owner, or a NonOwnerMuc shelf taking
            // an item that enters an owned span, is accepted, and any other mode is refused as in
            // use.
            Refusal r = plan.Refused
                ? plan.Refusal
                : (ShelfRouting.ModeOf(__instance) == ShelfMode.Owner
                    || (ShelfRouting.ModeOf(__instance) == ShelfMode.NonOwnerMuc && ShelfRouting.EnteringOwned(item, __instance))
                    ? Refusal.None
                    : new Refusal("$hoard_shelf_inuse"));
            if (r.IsNone) return true;
            Refused(r, item, "MoveItemToThis", player);
            return false;
        }

        /// <summary>
        /// The positioned form: the stack is routed to its shelf cell, which is
        /// written into x/y before the original runs.
        /// </summary>
        private static bool MoveItemToThisAtPrefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, ref int x, ref int y, ref bool __result)
        {
            // Also passes through when ShelfRouting.InJudgedScope is true, leaving x and y as the
            // caller gave them.
            if (!RuneCaches.IsRuneCache(__instance) || item == null || fromInventory == __instance || ShelfRouting.InJudgedScope) return true;
            bool player = IsLocalPlayerInventory(fromInventory);
            if (!ShelfRouting.Active)
            {
                Verdict v = Admit(item);
                if (v.Accept) return true;
                __result = false;
                Refused(v.Reason, item, "MoveItemToThis(pos)", player);
                return false;
            }
            // RouteCell plans from the requested x, y and amount rather than from a bare snapshot.
            AddPlan plan = ShelfRouting.RouteCell(__instance, item, amount, x, y);
            // Same precedence as in MoveItemToThisPrefix: a planning refusal first, then the shelf
            // mode.
            Refusal r = plan.Refused
                ? plan.Refusal
                : (ShelfRouting.ModeOf(__instance) == ShelfMode.Owner
                    || (ShelfRouting.ModeOf(__instance) == ShelfMode.NonOwnerMuc && ShelfRouting.EnteringOwned(item, __instance))
                    ? Refusal.None
                    : new Refusal("$hoard_shelf_inuse"));
            if (!r.IsNone)
            {
                __result = false;
                Refused(r, item, "MoveItemToThis(pos)", player);
                return false;
            }
            // Only the first planned cell is written back, and the original then moves the stack
            // there.
            x = plan.FirstCell.X;
            y = plan.FirstCell.Y;
            return true;
        }

        /// <summary>
        /// A query only: it sets a verdict but never messages the player.
        /// </summary>
        private static bool CanAddItemPrefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!RuneCaches.IsRuneCache(__instance) || item == null) return true;
            if (!ShelfRouting.Active)
            {
                // Unrouted, only admission decides here; an accepted item still goes through the
                // original space check.
                if (Admit(item).Accept) return true;
                __result = false;
                return false;
            }
            // A stack of 0 or less means the item's whole stack: stack 0 with a 20-item stack asks
            // for 20.
            int need = stack > 0 ? stack : item.m_stack;
            __result = ShelfRules.CanAdd(ShelfRouting.Snapshot(__instance), ShelfRouting.Describe(item), need);
            // When routed, the original check is always skipped and ShelfRules.CanAdd alone
            // decides.
            return false;
        }

        private static bool AdmitUnrouted(ItemDrop.ItemData item, string path, ref bool __result)
        {
            // An accepted item goes on to the original add unchanged.
            Verdict v = Admit(item);
            if (v.Accept) return true;
            __result = false;
            // AdmitUnrouted never messages the player.
            Refused(v.Reason, item, path, false);
            return false;
        }

        /// <summary>
        /// False when there is no local player.
        /// </summary>
        private static bool IsLocalPlayerInventory(Inventory inv)
            => Player.m_localPlayer != null && ((Humanoid)Player.m_localPlayer).GetInventory() == inv;

        /// <summary>
        /// Checks the local player's inventory for this item, so a stack coming from anywhere else
        /// does not message the player.
        /// </summary>
        private static bool IsLocalPlayerItem(ItemDrop.ItemData item)
            => Player.m_localPlayer != null && ((Humanoid)Player.m_localPlayer).GetInventory().ContainsItem(item);

        private static void Refused(string reason, ItemDrop.ItemData item, string path, bool tellPlayer)
            => Refused(new Refusal(reason), item, path, tellPlayer);

        internal static void Refused(Refusal r, ItemDrop.ItemData item, string path, bool tellPlayer)
        {
            // Every refusal is logged at debug level, whether or not the player is told.
            Log.Debug("runecache", string.Format("refused {0} x{1} ({2}): {3}", item.m_shared.m_name, item.m_stack, path, r));
            if (!tellPlayer || Player.m_localPlayer == null) return;
            // Example: refusals at 10.0 s and 10.3 s show only the first message, and one at 10.6
            // s shows again; Tell shares this timer.
            if (Time.time - _lastMessageTime < 0.5f) return; // quick-stack refuses many at once
            _lastMessageTime = Time.time;
            // Each argument is localised on its own and then substituted into the localised token.
            string[] localised = new string[r.Args.Length];
            for (int i = 0; i < localised.Length; i++)
                localised[i] = Localization.instance.Localize(r.Args[i]);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localization.instance.Localize(r.Token, localised));
        }

        /// <summary>Center-of-screen message, throttled together with the refusals.</summary>
        internal static void Tell(string token)
        {
            // Unlike Refused, the token is passed to Message as given and nothing is logged.
            if (Player.m_localPlayer == null || Time.time - _lastMessageTime < 0.5f) return;
            _lastMessageTime = Time.time;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, token);
        }

        // ---- table proximity at placement ----

        private static void HaveRequirementsPostfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only narrows the result: a placement that already fails its requirements is left as
            // is.
            if (!__result) return;
            // The player's own position is tested, not the point where the piece would be placed.
            if (PlacementAllowed(piece, mode, __instance.transform.position)) return;
            __result = false;
            // Stamped so MessagePrefix can explain the missing-requirement message shown in this
            // frame.
            _needTableFrame = Time.frameCount;
        }

        private static void MessagePrefix(Player __instance, ref string msg)
        {
            // Only messages to the local player are changed.
            if (msg == null || __instance != Player.m_localPlayer) return;
            // The hint is added only when the refusal happened in this frame, the text is exactly
            // the stock token and the selected piece is a Rune Cache; other missing-requirement
            // messages stay unchanged.
            if (_needTableFrame == Time.frameCount && msg == "$msg_missingrequirement"
                && IsRuneCachePiece(__instance.GetSelectedPiece()))
            {
                msg = "$msg_missingrequirement\n$hoard_runecache_needtable";
            }
            // Any $msg_cantremovenow shown in the frame where CanBeRemovedPostfix refused a
            // removal gets the not-empty line.
            if (_refusedRemovalFrame == Time.frameCount && msg == "$msg_cantremovenow")
                msg = "$msg_cantremovenow\n$hoard_runecache_notempty";
        }
    }
}
