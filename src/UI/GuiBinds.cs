/*
 * Resolves private InventoryGui and Humanoid members by reflection in Bind and stores the field
 * accessors and delegates in static fields that the accessor methods read. The drag fields,
 * SetupDragItem and Hide are bound in one block: if any of them throws, Bind returns that error
 * text and skips everything after it. Every later binding is tried separately through Optional,
 * which logs a warning and leaves only that feature unbound. Each accessor checks its binding and
 * falls back to a neutral value (false, null or 1, or does nothing), so callers can use it whether
 * or not binding succeeded.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Hoard.UI
{
    // InventoryGui's private members, bound once so a rename shows up as a
    // warning instead of a silent no-op.
    internal static class GuiBinds
    {
        /// <summary>
        /// Exposed for other code, and left null when their binding fails.
        /// </summary>
        internal static MethodInfo HideMi;
        internal static MethodInfo OnSelectedItemMi;
        internal static MethodInfo UpdateMi;

        private static AccessTools.FieldRef<InventoryGui, GameObject> _dragGo;
        private static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> _dragItem;
        private static AccessTools.FieldRef<InventoryGui, Inventory> _dragInventory;
        private static AccessTools.FieldRef<InventoryGui, int> _dragAmount;
        private static Action<InventoryGui, ItemDrop.ItemData, Inventory, int> _setupDragItem;

        // Gamepad focus between the list and the inventory.
        private static Action<InventoryGui, int, bool> _setActiveGroup;
        private static AccessTools.FieldRef<InventoryGui, int> _activeGroup;

        /// <summary>
        /// Requires both members because they are assigned one after the other in one Optional
        /// block; if the field fails, the delegate can stay set while this remains false.
        /// </summary>
        internal static bool GroupsBound { get { return _setActiveGroup != null && _activeGroup != null; } }

        // Returns the first problem, or null.
        internal static string Bind()
        {
            try
            {
                // If any line in this block throws, the bindings after it stay null and the
                // optional ones are never attempted, because the catch returns.
                _dragGo = Hoard.Bind.FieldRef<InventoryGui, GameObject>("m_dragGo");
                _dragItem = Hoard.Bind.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
                _dragInventory = Hoard.Bind.FieldRef<InventoryGui, Inventory>("m_dragInventory");
                _dragAmount = Hoard.Bind.FieldRef<InventoryGui, int>("m_dragAmount");
                _setupDragItem = AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                    Hoard.Bind.Method(typeof(InventoryGui), "SetupDragItem",
                        new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }, typeof(void), false));
                // Required: the window makes no sense without these.
                HideMi = Hoard.Bind.Method(typeof(InventoryGui), "Hide", Type.EmptyTypes, typeof(void), false);
            }
            catch (Exception ex) { return Log.Innermost(ex); }

            // Each is best-effort on its own.
            OnSelectedItemMi = Optional("Ctrl-click deposit",
                delegate { return Hoard.Bind.Method(typeof(InventoryGui), "OnSelectedItem",
                    new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i),
                        typeof(InventoryGrid.Modifier) }, typeof(void), false); });
            UpdateMi = Optional("gamepad control of the list",
                delegate { return Hoard.Bind.Method(typeof(InventoryGui), "Update", Type.EmptyTypes, typeof(void), false); });
            // The MethodInfo returned here is discarded; the block exists to assign both group
            // members.
            Optional("gamepad focus between the list and the inventory", delegate
            {
                MethodInfo m = Hoard.Bind.Method(typeof(InventoryGui), "SetActiveGroup",
                    new Type[] { typeof(int), typeof(bool) }, typeof(void), false);
                _setActiveGroup = AccessTools.MethodDelegate<Action<InventoryGui, int, bool>>(m);
                _activeGroup = Hoard.Bind.FieldRef<InventoryGui, int>("m_activeGroup");
                return m;
            });
            // Binds fields only, so it returns null; the result is ignored.
            Optional("Deposit all's sheathed-weapon check", delegate
            {
                _hiddenRight = Hoard.Bind.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
                _hiddenLeft = Hoard.Bind.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
                return null;
            });
            return null;
        }

        /// <summary>
        /// Turns a failed binding into a warning naming the feature, and returns null.
        /// </summary>
        private static MethodInfo Optional(string what, Func<MethodInfo> bind)
        {
            try { return bind(); }
            catch (Exception ex) { Log.Warn("bind", "failed InventoryGui for " + what + ": " + Log.Innermost(ex) + "; only that is off"); return null; }
        }

        internal static bool Dragging(InventoryGui gui)
        {
            return _dragGo != null && _dragGo(gui) != null;
        }

        internal static ItemDrop.ItemData DragItem(InventoryGui gui)
        {
            return _dragItem == null ? null : _dragItem(gui);
        }

        internal static Inventory DragInventory(InventoryGui gui)
        {
            return _dragInventory == null ? null : _dragInventory(gui);
        }

        internal static int DragAmount(InventoryGui gui)
        {
            // Falls back to 1 when unbound.
            return _dragAmount == null ? 1 : _dragAmount(gui);
        }

        internal static void ClearDrag(InventoryGui gui)
        {
            // Clears the drag by calling SetupDragItem with no item, no inventory and an amount of
            // 1.
            if (_setupDragItem != null) _setupDragItem(gui, null, null, 1);
        }

        internal static int ActiveGroup(InventoryGui gui)
        {
            // Falls back to 1 when unbound.
            return _activeGroup == null ? 1 : _activeGroup(gui);
        }

        internal static void SetActiveGroup(InventoryGui gui, int index, bool playSound)
        {
            if (_setActiveGroup != null) _setActiveGroup(gui, index, playSound);
        }

        /// <summary>
        /// Assigned in Bind's last Optional block; both stay null if it throws.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenRight;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenLeft;

        // Whether the item is a sheathed weapon, read from the game's own
        // hidden item fields.
        internal static bool IsSheathed(Humanoid h, ItemDrop.ItemData item)
        {
            // Returns false when neither field is bound; otherwise it compares the item with each
            // hidden hand slot using ==.
            return (_hiddenRight != null && _hiddenRight(h) == item)
                || (_hiddenLeft != null && _hiddenLeft(h) == item);
        }
    }
}
