// Stand-in for MultiUserChest: lets a player open a chest another player has open (the opener
// stays its owner), finds which container or player inventory holds an item (InventoryOwner),
// honours the "MUC_Ignore" ZDO flag (InventoryIgnore), and puts its Harmony prefixes on both
// Inventory.AddItem overloads, where the real mod routes adds to a chest another player has open.
// Here every add goes ahead locally (the chest's ZDO carries it to the owner).
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MultiUserChest
{
    [BepInPlugin(Guid, "MultiUserChest", "0.6.0")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.maxsch.valheim.MultiUserChest";

        private void Awake()
        {
            var harmony = new Harmony(Guid);
            MethodInfo publicAdd = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) });
            MethodInfo privateAdd = AccessTools.DeclaredMethod(typeof(Inventory), "AddItem",
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
            var prefix = new HarmonyMethod(AccessTools.Method(typeof(MultiUserChestPlugin), nameof(AddItemPrefix)));
            harmony.Patch(publicAdd, prefix: prefix);
            harmony.Patch(privateAdd, prefix: prefix);
            harmony.Patch(AccessTools.Method(typeof(Container), "Interact"), prefix: new HarmonyMethod(AccessTools.Method(typeof(MultiUserChestPlugin), nameof(InteractPrefix))));
        }

        static readonly AccessTools.FieldRef<Container, bool> OpenHere = AccessTools.FieldRefAccess<Container, bool>("m_inUse");

        /// <summary>A chest open on another player's game (which the game refuses as in use) opens here too,
        /// without taking it over; the ward and privacy checks stay the game's.</summary>
        private static bool InteractPrefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (hold || !__instance.IsInUse() || OpenHere(__instance)) return true;
            Player player = character as Player;
            Piece piece = __instance.GetComponentInParent<Piece>();
            if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return true;
            if (__instance.m_privacy == Container.PrivacySetting.Private && piece != null && player != null && piece.GetCreator() != 0L
                && piece.GetCreator() != player.GetPlayerID()) return true;
            if (player == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(__instance, 1);
            __result = true;
            return false;
        }

        /// <summary>Lets the add run: in one process every inventory is local.</summary>
        private static bool AddItemPrefix() => true;
    }

    /// <summary>The container or player whose inventory holds an item.</summary>
    public class InventoryOwner
    {
        public Inventory Inventory { get; }
        public ZNetView ZNetView { get; }

        private InventoryOwner(Inventory inventory, ZNetView view)
        {
            Inventory = inventory;
            ZNetView = view;
        }

        public bool IsValid() => ZNetView != null && ZNetView.IsValid();

        /// <summary>The owner of the inventory holding item: a container in the world, else the local player; null when none holds it.</summary>
        public static InventoryOwner GetOwner(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                Inventory inv = c.GetInventory();
                if (inv != null && inv.ContainsItem(item)) return new InventoryOwner(inv, c.GetComponent<ZNetView>());
            }
            Player p = Player.m_localPlayer;
            if (p != null && p.GetInventory() != null && p.GetInventory().ContainsItem(item))
                return new InventoryOwner(p.GetInventory(), p.GetComponent<ZNetView>());
            return null;
        }
    }

    public static class InventoryIgnore
    {
        public const string IgnoreKey = "MUC_Ignore";

        /// <summary>True when the owner's ZDO carries the "MUC_Ignore" flag: MultiUserChest leaves that inventory alone.</summary>
        public static bool IgnoreInventory(InventoryOwner owner)
        {
            ZDO zdo = owner != null && owner.IsValid() ? owner.ZNetView.GetZDO() : null;
            return zdo != null && zdo.GetBool(IgnoreKey);
        }
    }
}
