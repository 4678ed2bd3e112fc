// Stand-in for Quick Stack Store: per-player favourites (item names and inventory slots) and the
// Sort button, which merges stacks and packs the unfavourited items in name order into the free
// cells from the top left.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack Store", "1.4.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin { }

    /// <summary>One player's favourites.</summary>
    public class UserConfig
    {
        static readonly Dictionary<long, UserConfig> Configs = new Dictionary<long, UserConfig>();

        public readonly HashSet<string> FavoritedItemNames = new HashSet<string>();
        public readonly HashSet<Vector2i> FavoritedSlots = new HashSet<Vector2i>();

        public static UserConfig GetPlayerConfig(long playerID)
        {
            if (!Configs.TryGetValue(playerID, out UserConfig c)) Configs[playerID] = c = new UserConfig();
            return c;
        }

        /// <summary>Marks or unmarks an inventory cell as a favourite slot.</summary>
        public void SetSlotFavorited(Vector2i slot, bool favorite)
        {
            if (favorite) FavoritedSlots.Add(slot); else FavoritedSlots.Remove(slot);
        }

        public bool IsItemNameOrSlotFavorited(ItemDrop.ItemData item) =>
            item != null && (FavoritedItemNames.Contains(item.m_shared.m_name) || FavoritedSlots.Contains(item.m_gridPos));
    }

    public static class SortModule
    {
        /// <summary>The Sort button: sorts inventory with the local player's favourites.</summary>
        public static void Sort(Inventory inventory)
        {
            long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            SortInternal(inventory, UserConfig.GetPlayerConfig(id));
        }

        /// <summary>Merges partial stacks, then places the unfavourited, unequipped items by name and quality.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SortInternal(Inventory inventory, UserConfig playerConfig)
        {
            if (inventory == null) return;
            List<ItemDrop.ItemData> movable = inventory.GetAllItems()
                .Where(i => !i.m_equipped && !playerConfig.IsItemNameOrSlotFavorited(i)).ToList();
            // merge stacks of the same item and quality, first stack first
            for (int a = 0; a < movable.Count; a++)
                for (int b = a + 1; b < movable.Count; b++)
                {
                    ItemDrop.ItemData x = movable[a], y = movable[b];
                    if (x.m_shared.m_name != y.m_shared.m_name || x.m_quality != y.m_quality || x.m_worldLevel != y.m_worldLevel || x.m_customData.Count > 0 || y.m_customData.Count > 0) continue;
                    int room = x.m_shared.m_maxStackSize - x.m_stack;
                    if (room <= 0) break;
                    int n = System.Math.Min(room, y.m_stack);
                    x.m_stack += n;
                    y.m_stack -= n;
                    if (y.m_stack == 0) { inventory.RemoveItem(y); movable.RemoveAt(b--); }
                }
            var taken = new HashSet<Vector2i>(inventory.GetAllItems().Except(movable).Select(i => i.m_gridPos));
            int w = inventory.GetWidth(), h = inventory.GetHeight(), cell = 0;
            foreach (ItemDrop.ItemData item in movable.OrderBy(i => i.m_shared.m_name, System.StringComparer.Ordinal).ThenByDescending(i => i.m_quality).ThenByDescending(i => i.m_stack))
            {
                Vector2i pos;
                do { pos = new Vector2i(cell % w, cell / w); cell++; }
                while (cell <= w * h && (taken.Contains(pos) || playerConfig.FavoritedSlots.Contains(pos)));
                if (cell > w * h) break;   // no room left: the rest keep their cells
                item.m_gridPos = pos;
                taken.Add(pos);
            }
            inventory.m_onChanged?.Invoke();
        }
    }
}
