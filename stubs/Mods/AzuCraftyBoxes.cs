// Stand-in for AzuCraftyBoxes (crafting and building from the containers near the player): its
// API.GetNearbyContainers / CanItemBePulled over the world's containers and item drawers, the
// IContainer wrappers, the range and leave-one settings, the ward check, its EpicLoot exact-item
// removal, and the pulling when a cost is paid (Player.ConsumeResources): what the inventory lacks is
// taken from the nearby containers and item drawers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AzuCraftyBoxes.IContainers;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.0")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public enum Toggle { Off = 0, On = 1 }

        public static ConfigEntry<float> mRange;
        public static ConfigEntry<Toggle> leaveOne;
        public static ConfigEntry<Toggle> pullInWards;

        /// <summary>Per container prefab: item prefabs that may not be pulled from it.</summary>
        public static readonly Dictionary<string, HashSet<string>> Excluded = new Dictionary<string, HashSet<string>>();

        private void Awake()
        {
            mRange = Config.Bind("General", "Container Range", 20f, "How far away containers are pulled from.");
            leaveOne = Config.Bind("General", "Leave One Item", Toggle.Off, "Leave one of each item in a container.");
            pullInWards = Config.Bind("General", "Pull In Foreign Wards", Toggle.Off, "Pull from containers while inside a ward the player has no access to.");
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources)),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AzuCraftyBoxesPlugin), nameof(ConsumeResourcesPrefix))));
        }

        /// <summary>Pays each requirement from the local player's inventory first, the rest from the nearby
        /// containers it may be pulled from (leaving one when set); unless pulling is prevented here.</summary>
        private static bool ConsumeResourcesPrefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (__instance != Player.m_localPlayer || Util.Functions.MiscFunctions.ShouldPrevent()) return true;
            Inventory inv = __instance.GetInventory();
            List<IContainer> near = API.GetNearbyContainers(__instance, mRange.Value);
            foreach (Piece.Requirement req in requirements ?? new Piece.Requirement[0])
            {
                if (req?.m_resItem == null) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int left = req.GetAmount(qualityLevel) * multiplier;
                int own = System.Math.Min(left, inv.CountItems(name, itemQuality));
                if (own > 0) inv.RemoveItem(name, own, itemQuality);
                left -= own;
                foreach (IContainer c in near)
                {
                    Inventory box = c.GetInventory();
                    var drawer = c as kgDrawer;
                    if (left <= 0) break;
                    if (box == null && drawer == null || !API.CanItemBePulled(c.GetPrefabName(), req.m_resItem.name)) continue;
                    int has = box != null ? box.CountItems(name, itemQuality) : drawer.ItemCount(name);
                    int take = System.Math.Min(left, has - (leaveOne.Value == Toggle.On ? 1 : 0));
                    if (take <= 0) continue;
                    if (box != null) box.RemoveItem(name, take, itemQuality);
                    else drawer.Take(take);
                    left -= take;
                }
            }
            return false;
        }
    }

    public static class API
    {
        /// <summary>The world's containers within range of gameObject (any component), as IContainer.</summary>
        public static List<IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            var list = new List<IContainer>();
            if (gameObject == null) return list;
            Vector3 at = gameObject.transform.position;
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (c.GetInventory() == null || Vector3.Distance(c.transform.position, at) > rangeToUse) continue;
                list.Add(new VanillaContainer(c));
            }
            foreach (APIs.ItemDrawers_API.Drawer d in APIs.ItemDrawers_API.AllDrawers)
                if (d.m_nview != null && d.m_nview.IsValid() && Vector3.Distance(d.m_nview.transform.position, at) <= rangeToUse)
                    list.Add(new kgDrawer(d));
            return list;
        }

        /// <summary>False when prefab is on the container's exclusion list.</summary>
        public static bool CanItemBePulled(string container, string prefab) =>
            !(AzuCraftyBoxesPlugin.Excluded.TryGetValue(container ?? "", out HashSet<string> no) && no.Contains(prefab));
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        int ItemCount(string name);
        string GetPrefabName();
        Inventory GetInventory();
    }

    /// <summary>A game Container.</summary>
    public class VanillaContainer : IContainer
    {
        private readonly Container _container;
        public VanillaContainer(Container container) { _container = container; }
        public int ItemCount(string name) => _container.GetInventory()?.CountItems(name, -1, true) ?? 0;
        public string GetPrefabName() => global::Utils.GetPrefabName(_container.gameObject);
        public Inventory GetInventory() => _container.GetInventory();
    }

    /// <summary>An item drawer: one item kind, counted in its ZDO int "Amount"; no inventory.</summary>
    public class kgDrawer : IContainer
    {
        private readonly APIs.ItemDrawers_API.Drawer _drawer;
        public kgDrawer(APIs.ItemDrawers_API.Drawer drawer) { _drawer = drawer; }

        public int ItemCount(string name)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(_drawer.Prefab) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData.m_shared.m_name != name || !_drawer.m_nview.IsValid()) return 0;
            return _drawer.m_nview.GetZDO().GetInt("Amount", 0);
        }

        public string GetPrefabName() => global::Utils.GetPrefabName(_drawer.m_nview.gameObject);
        public Inventory GetInventory() => null;

        /// <summary>Takes n out of the drawer: its "Amount" drops by n.</summary>
        public void Take(int n)
        {
            ZDO zdo = _drawer.m_nview.GetZDO();
            zdo.Set("Amount", zdo.GetInt("Amount", 0) - n);
        }
    }
}

namespace AzuCraftyBoxes.APIs
{
    public static class ItemDrawers_API
    {
        /// <summary>The item-drawer mod's piece (its prefab name). Its ZDO holds the item's prefab name
        /// ("Prefab") and how many it holds ("Amount").</summary>
        public const string Piece = "piece_itemdrawer";

        /// <summary>The item drawers standing in the world.</summary>
        public static List<Drawer> AllDrawers =>
            Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid() && v.GetPrefabName() == Piece)
                .Select(v => new Drawer(v, v.GetZDO().GetString("Prefab"))).ToList();

        public class Drawer
        {
            public string Prefab;
            private readonly ZNetView _view;
            public Drawer(ZNetView view, string prefab) { _view = view; Prefab = prefab; }
            public ZNetView m_nview => _view;
        }
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        /// <summary>True when pulling is off: no local player, or it stands in a ward it may not open (unless allowed by config).</summary>
        public static bool ShouldPrevent()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return true;
            if (AzuCraftyBoxesPlugin.pullInWards != null && AzuCraftyBoxesPlugin.pullInWards.Value == AzuCraftyBoxesPlugin.Toggle.On) return false;
            return !PrivateArea.CheckAccess(p.transform.position, 0f, false, false);
        }
    }
}

namespace AzuCraftyBoxes.Compatibility
{
    public static class EpicLootCompat
    {
        /// <summary>Removes up to amount of an item for EpicLoot from the nearby containers: stacks like it (same
        /// item, quality and magic data), in the order the containers are found, until amount went; returns how many went.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int RemoveExactItem(ItemDrop.ItemData itemData, int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || itemData == null || amount <= 0) return 0;
            int left = amount;
            foreach (IContainer c in API.GetNearbyContainers(p, AzuCraftyBoxesPlugin.mRange?.Value ?? 20f))
            {
                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                foreach (ItemDrop.ItemData i in inv.GetAllItems().ToList())
                {
                    if (left <= 0 || i.m_shared.m_name != itemData.m_shared.m_name || i.m_quality != itemData.m_quality
                        || EpicLoot.API.GetMagicItemJson(i) != EpicLoot.API.GetMagicItemJson(itemData)) continue;
                    int n = System.Math.Min(left, i.m_stack);
                    if (inv.RemoveItem(i, n)) left -= n;
                }
            }
            return amount - left;
        }
    }
}
