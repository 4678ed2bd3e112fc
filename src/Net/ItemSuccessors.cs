using HarmonyLib;
using Hoard.Pure;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Hoard.Net
{
    // An item the player is handed back may be crafted or upgraded
    // into another before the next save. So Hoard remembers which
    // item it became (from the game's own Clone, and around
    // crafting), linking the old item to its successor.
    internal static class ItemSuccessors
    {
        /// <summary>
        /// One map, linked from both the Clone postfix and the crafting finalizer.
        /// </summary>
        public static readonly SuccessorMap<ItemDrop.ItemData> Map = new();

        private static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> _upgradeItem;
        private static AccessTools.FieldRef<InventoryGui, Recipe> _craftRecipe;

        // Clone is where the game copies an item - crafting, upgrading,
        // dropping. On failure the field accessors are cleared and the
        // reason is returned.
        public static string Patch(Harmony harmony)
        {
            try
            {
                MethodInfo clone = Bind.Method(typeof(ItemDrop.ItemData), "Clone", Type.EmptyTypes, typeof(ItemDrop.ItemData));
                MethodInfo crafting = Bind.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) }, typeof(void));
                _upgradeItem = Bind.FieldRef<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
                _craftRecipe = Bind.FieldRef<InventoryGui, Recipe>("m_craftRecipe");
                harmony.Patch(clone, postfix: new HarmonyMethod(AccessTools.Method(typeof(ItemSuccessors), nameof(ClonePostfix))));
                harmony.Patch(crafting, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemSuccessors), nameof(CraftPrefix))), finalizer: new HarmonyMethod(AccessTools.Method(typeof(ItemSuccessors), nameof(CraftFinalizer))));
                return null;
            }
            catch (Exception ex)
            {
                // CraftPrefix treats a null accessor as no upgrade item or no recipe, so a
                // half-bound state never feeds Begin stale field readers.
                _upgradeItem = null;
                _craftRecipe = null;
                return Log.Innermost(ex);
            }
        }

        // A clone of a followed item becomes its successor.
        private static void ClonePostfix(ItemDrop.ItemData __instance, ItemDrop.ItemData __result)
        {
            // Any exception is swallowed here because a throw from a postfix would surface in the
            // game's own Clone.
            try { Map.Link(__instance, __result); }
            catch (Exception) { }
        }

        // Crafting an item from a recipe that consumes an item of the
        // same name is not covered by the clone mapping (nothing is
        // cloned) - so such a recipe is handled here, from the
        // recipe's own items.
        // What the recipe calls the item; "" when the recipe does not
        // consume what it makes.
        internal static bool ConsumesItsProduct(Recipe recipe, out string name)
        {
            name = "";
            // A null recipe, recipe item, item data or shared data all give a null product name,
            // which returns false.
            string made = recipe == null || recipe.m_item == null ? null : recipe.m_item.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(made) || recipe.m_resources == null)
            {
                return false;
            }
            // Only names are compared. The first resource whose name matches the product decides,
            // whatever its amount.
            foreach (Piece.Requirement resource in recipe.m_resources)
            {
                if (resource != null && resource.m_resItem != null
                    && resource.m_resItem.m_itemData?.m_shared?.m_name == made)
                {
                    name = made;
                    return true;
                }
            }
            return false;
        }

        // What one crafting started from: the followed items at that
        // moment with their slots, and every item the inventory held
        // then.
        internal sealed class Crafting
        {
            public bool Upgrade;
            public readonly List<(ItemDrop.ItemData Item, Vector2i Pos)> Followed
                = new();
            public readonly HashSet<ItemDrop.ItemData> Before = new();
            public string Name = "";
        }

        // A crafting that throws part-way still counts: the finalizer
        // runs either way.
        private static void CraftPrefix(InventoryGui __instance, Player player, out Crafting __state)
        {
            __state = null;
            try
            {
                // A null inventory makes Begin return null, and the finalizer then does nothing.
                __state = Begin(player == null ? null : player.GetInventory(),
                    _upgradeItem == null ? null : _upgradeItem.Invoke(__instance),
                    _craftRecipe == null ? null : _craftRecipe.Invoke(__instance));
            }
            catch (Exception) { __state = null; }
        }

        // Only an item that actually left the inventory moves the map.
        private static void CraftFinalizer(Player player, Crafting __state)
        {
            // Null means the prefix found nothing followed to carry over, or it threw.
            if (__state == null)
            {
                return;
            }
            try { End(player == null ? null : player.GetInventory(), __state); }
            catch (Exception) { }
        }

        internal static Crafting Begin(Inventory inv, ItemDrop.ItemData upgradeItem, Recipe recipe)
        {
            if (inv == null) return null;
            Crafting c = new();
            if (upgradeItem != null)
            {
                // An upgrade of an item that is not followed has nothing to link, so no state is
                // kept.
                if (!Map.IsFollowed(upgradeItem) || upgradeItem.m_shared == null) return null;
                c.Upgrade = true;
                c.Name = upgradeItem.m_shared.m_name;
                // The slot is kept because End looks there first for the upgraded item.
                c.Followed.Add((upgradeItem, upgradeItem.m_gridPos));
            }
            else
            {
                if (!ConsumesItsProduct(recipe, out string made)) return null;
                c.Name = made;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item?.m_shared != null && item.m_shared.m_name == made && Map.IsFollowed(item))
                    {
                        c.Followed.Add((item, item.m_gridPos));
                    }
                }
                // No followed item of the product's name is in the inventory, so nothing would be
                // linked.
                if (c.Followed.Count == 0) return null;
            }
            // The snapshot is by reference, taken after the checks above. End counts any item not
            // in it as made by this crafting.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                c.Before.Add(item);
            }
            return c;
        }

        internal static void End(Inventory inv, Crafting c)
        {
            if (inv == null || c == null) return;
            List<ItemDrop.ItemData> created = new();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // A candidate successor is new by reference and carries the crafted item's name.
                if (item?.m_shared != null && !c.Before.Contains(item) && item.m_shared.m_name == c.Name)
                {
                    created.Add(item);
                }
            }
            foreach ((ItemDrop.ItemData follower, Vector2i pos) in c.Followed)
            {
                // A followed item still present was not consumed and keeps its own entry.
                if (inv.ContainsItem(follower)) continue;
                ItemDrop.ItemData successor = null;
                if (c.Upgrade)
                {
                    // The upgraded item is looked for at the old item's slot. The reference check
                    // excludes the old item itself.
                    ItemDrop.ItemData atSlot = inv.GetItemAt(pos.x, pos.y);
                    if (atSlot != null && !ReferenceEquals(atSlot, follower) && atSlot.m_shared != null
                        && atSlot.m_shared.m_name == c.Name)
                    {
                        successor = atSlot;
                    }
                }
                // Otherwise CraftSuccessor.Pick chooses among the new items by custom data. A null
                // result leaves this follower unlinked.
                successor ??= CraftSuccessor.Pick(created, x => x.m_customData, follower.m_customData);
                if (successor != null)
                {
                    Map.Link(follower, successor);
                }
            }
        }
    }
}
