// Stand-in for Recycle_N_Reclaim: "Reclaim all" turns every item of an inventory that has a
// crafting recipe back into that recipe's resources (for the item's quality), put into the same
// inventory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;

namespace Recycle_N_Reclaim
{
    [BepInPlugin("Renberex.Recycle_N_Reclaim", "Recycle_N_Reclaim", "1.3.0")]
    public class Recycle_N_ReclaimPlugin : BaseUnityPlugin { }
}

namespace Recycle_N_Reclaim.GamePatches.Recycling
{
    public static class Reclaimer
    {
        /// <summary>Recycles every recipe-made item of inventory; name is the inventory's display name for the message.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RecycleInventoryForAllRecipes(Inventory inventory, string name, Player player)
        {
            if (inventory == null || ObjectDB.instance == null) return;
            int recycled = 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (item.m_equipped) continue;
                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                // a recipe making several (arrows) takes back whole batches only
                int crafts = recipe == null ? 0 : item.m_stack / Math.Max(1, recipe.m_amount);
                if (crafts == 0) continue;
                inventory.RemoveItem(item, crafts * Math.Max(1, recipe.m_amount));
                recycled++;
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req?.m_resItem == null) continue;
                    // what crafting and each upgrade up to this quality cost
                    int amount = 0;
                    for (int q = 1; q <= item.m_quality; q++) amount += q == 1 ? req.m_amount : req.m_amountPerLevel;
                    amount *= crafts;
                    if (amount <= 0) continue;
                    // in stacks of at most the resource's stack size; what doesn't fit is lost
                    string prefab = req.m_resItem.gameObject.name;
                    for (int left = amount; left > 0; left -= req.m_resItem.m_itemData.m_shared.m_maxStackSize)
                        inventory.AddItem(prefab, left, 1, 0, 0L, "");
                }
            }
            if (player != null && recycled > 0)
                player.Message(MessageHud.MessageType.Center, "Reclaimed " + recycled + " item(s) in " + name);
        }
    }
}
