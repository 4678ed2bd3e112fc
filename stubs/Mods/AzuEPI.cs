// Stand-in for AzuExtendedPlayerInventory: it adds a row below the local player's 8x4 grid that
// holds the equipment slots and then the quick slots (a plain add only ever fills the quick slots
// there), and publishes AzuEPI.API to map grid cells to those slots.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AzuEPI
{
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "1.4.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        static readonly AccessTools.FieldRef<Inventory, int> Height = AccessTools.FieldRefAccess<Inventory, int>("m_height");

        private void Awake()
        {
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.FindEmptySlot)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(AzuExtendedPlayerInventoryPlugin), nameof(FindEmptySlotPostfix))));
        }

        /// <summary>An add never lands in an equipment slot: past the main grid only a free quick slot is offered.</summary>
        private static void FindEmptySlotPostfix(Inventory __instance, ref Vector2i __result)
        {
            if (__result.x < 0 || !API.TryGetSlotIndexAtGridPos(__instance, __result, out _) || API.IsQuickCell(__instance, __result.x, __result.y, out _)) return;
            for (int y = API.BaseRows; y < __instance.GetHeight(); y++)
                for (int x = 0; x < __instance.GetWidth(); x++)
                    if (__instance.GetItemAt(x, y) == null && API.IsQuickCell(__instance, x, y, out _)) { __result = new Vector2i(x, y); return; }
            __result = new Vector2i(-1, -1);
        }

        /// <summary>Grows the local player's inventory by the slot rows once it exists.</summary>
        private void Update()
        {
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            if (inv != null && inv.GetHeight() == API.BaseRows)
            {
                Height(inv) = API.BaseRows + API.ExtraRows;
                inv.m_onChanged?.Invoke();
            }
        }
    }

    public static class API
    {
        public const int BaseRows = 4;
        public const int ExtraRows = 1;
        /// <summary>Slot order in the first extra row: the equipment slots, then the quick slots.</summary>
        public static readonly string[] EquipmentSlots = { "Helmet", "Chest", "Legs", "Shoulder", "Utility" };
        public const int QuickSlots = 3;

        static bool IsPlayerInventory(Inventory inventory) =>
            inventory != null && Player.m_localPlayer != null && Player.m_localPlayer.GetInventory() == inventory;

        /// <summary>The linear slot index of a cell in the extra rows, or -1.</summary>
        static int SlotAt(Inventory inventory, int x, int y)
        {
            if (!IsPlayerInventory(inventory) || y < BaseRows || x < 0 || x >= inventory.GetWidth()) return -1;
            int i = (y - BaseRows) * inventory.GetWidth() + x;
            return i < EquipmentSlots.Length + QuickSlots ? i : -1;
        }

        /// <summary>True when the cell is one of the equipment or quick slots.</summary>
        public static bool TryGetSlotIndexAtGridPos(Inventory inventory, Vector2i gridPos, out int slotIndex)
        {
            slotIndex = SlotAt(inventory, gridPos.x, gridPos.y);
            return slotIndex >= 0;
        }

        /// <summary>True when the cell is a quick slot; quickSlotIndex counts from 0.</summary>
        public static bool IsQuickCell(Inventory inventory, int x, int y, out int quickSlotIndex)
        {
            int slot = SlotAt(inventory, x, y);
            quickSlotIndex = slot >= EquipmentSlots.Length ? slot - EquipmentSlots.Length : -1;
            return quickSlotIndex >= 0;
        }
    }
}
