// Stand-in for EpicLoot: magic item data (rarity, effects, identified or not, display name, set)
// carried as JSON in ItemData.m_customData under MagicItemComponent.Key, the enchanting materials
// (runestones, shards, dust, essences, reagents) recognised by prefab name, and the API,
// tooltip, damage, classifier and gating helpers the plug-in binds by name. LootRoller.MakeMagic
// is the start's way to make magic items, EnchantingTable.Sacrifice its way to sacrifice them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.7")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        /// <summary>English names of the enchantments this stand-in applies, as "$mod_epicloot_me_<type>_name".</summary>
        public static readonly Dictionary<string, string> EffectNames = new Dictionary<string, string>
        {
            ["ModifyDamage"] = "Damage", ["ModifyPhysicalDamage"] = "Physical Damage", ["ModifyElementalDamage"] = "Elemental Damage",
            ["AddBluntDamage"] = "Blunt Damage", ["AddSlashingDamage"] = "Slashing Damage", ["AddPiercingDamage"] = "Piercing Damage",
            ["AddFireDamage"] = "Fire Damage", ["AddFrostDamage"] = "Frost Damage", ["AddLightningDamage"] = "Lightning Damage",
            ["AddPoisonDamage"] = "Poison Damage", ["AddSpiritDamage"] = "Spirit Damage", ["EitrImbueAttack"] = "Eitr Imbue",
            ["ModifyBlockPower"] = "Block Power", ["ModifyBlockForce"] = "Block Force", ["ModifyParry"] = "Parry",
            ["ModifyMovementSpeed"] = "Movement Speed", ["RemoveSpeedPenalty"] = "No Speed Penalty", ["Indestructible"] = "Indestructible",
        };

        bool _named;

        private void Awake() => Tick();

        /// <summary>Fills the gating table once the game's recipes are known (again when more arrive) and
        /// registers the effect names once Localization exists.</summary>
        private void Update() => Tick();

        void Tick()
        {
            GatedItemType.GatedItemTypeHelper.Refresh();
            if (_named || Localization.instance == null) return;
            foreach (KeyValuePair<string, string> e in EffectNames)
                Localization.instance.AddWord("mod_epicloot_me_" + e.Key.ToLowerInvariant() + "_name", e.Value);
            _named = true;
        }
    }

    public enum ItemRarity { Magic = 0, Rare = 1, Epic = 2, Legendary = 3, Mythic = 4 }

    /// <summary>One enchantment: its type and value.</summary>
    public class MagicItemEffect
    {
        public string EffectType { get; set; } = "";
        public float EffectValue { get; set; }
        public MagicItemEffect() { }
        public MagicItemEffect(string type, float value) { EffectType = type; EffectValue = value; }
    }

    /// <summary>An item's magic data, stored as JSON on the item.</summary>
    public class MagicItem
    {
        public ItemRarity Rarity { get; set; }
        public List<MagicItemEffect> Effects { get; set; } = new List<MagicItemEffect>();
        public string DisplayName { get; set; } = "";
        public string SetID { get; set; } = "";
        public bool IsUnidentified { get; set; }

        public float GetTotalEffectValue(string type) => Effects.Where(e => e.EffectType == type).Sum(e => e.EffectValue);
        public bool HasEffect(string type) => Effects.Any(e => e.EffectType == type);

        public string ToJson() => JsonSerializer.Serialize(this);
        public static MagicItem FromJson(string json) => string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<MagicItem>(json);
    }

    public static class MagicItemComponent
    {
        public const string Key = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
    }

    public static class ItemDataExtensions
    {
        /// <summary>The item's magic data, or null for a plain item.</summary>
        public static MagicItem GetMagicItem(this ItemDrop.ItemData itemData) =>
            itemData?.m_customData != null && itemData.m_customData.TryGetValue(MagicItemComponent.Key, out string json) ? MagicItem.FromJson(json) : null;

        public static void SaveMagicItem(this ItemDrop.ItemData itemData, MagicItem magicItem) =>
            itemData.m_customData[MagicItemComponent.Key] = magicItem.ToJson();

        public static string PrefabName(this ItemDrop.ItemData itemData) =>
            itemData?.m_dropPrefab != null ? itemData.m_dropPrefab.name : null;
    }

    /// <summary>The enchanting materials by prefab name: kind then rarity, e.g. "ShardEpic", "RunestoneMythic".</summary>
    public static class EnchantingMaterials
    {
        public static readonly string[] Kinds = { "Dust", "Essence", "Reagent", "Shard", "Runestone" };
        public static readonly string[] Rarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };

        /// <summary>The material kind of a prefab name, or null.</summary>
        public static string KindOf(string prefab)
        {
            if (prefab == null) return null;
            foreach (string k in Kinds)
                if (prefab.StartsWith(k, StringComparison.Ordinal) && Rarities.Contains(prefab.Substring(k.Length))) return k;
            return null;
        }
    }

    public static class API
    {
        static readonly Dictionary<string, Func<ItemDrop.ItemData, bool>> SacrificeFilters = new Dictionary<string, Func<ItemDrop.ItemData, bool>>();

        public static bool IsMagicItem(ItemDrop.ItemData item) => item.GetMagicItem() != null;
        public static bool IsUnidentified(ItemDrop.ItemData item) => item.GetMagicItem()?.IsUnidentified == true;
        public static bool IsRunestone(ItemDrop.ItemData item) => EnchantingMaterials.KindOf(item.PrefabName()) == "Runestone";
        public static bool IsShardStone(ItemDrop.ItemData item) => EnchantingMaterials.KindOf(item.PrefabName()) == "Shard";

        /// <summary>Dust, essences, reagents and shards (runestones have their own test).</summary>
        public static bool IsMagicCraftingMaterial(ItemDrop.ItemData item)
        {
            string kind = EnchantingMaterials.KindOf(item.PrefabName());
            return kind != null && kind != "Runestone";
        }

        /// <summary>Adds (or replaces) a filter that may veto sacrificing an item at the enchanting table.</summary>
        public static bool RegisterSacrificeFilter(string id, Func<ItemDrop.ItemData, bool> canSacrifice)
        {
            if (string.IsNullOrEmpty(id) || canSacrifice == null) return false;
            SacrificeFilters[id] = canSacrifice;
            return true;
        }

        /// <summary>True when every registered filter lets the item be sacrificed.</summary>
        public static bool SacrificeAllowed(ItemDrop.ItemData item) => SacrificeFilters.Values.All(f => f(item));

        public static string GetMagicItemJson(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.TryGetValue(MagicItemComponent.Key, out string json) ? json : null;

        public static bool TryGetRarity(ItemDrop.ItemData item, ref int rarity)
        {
            MagicItem m = item.GetMagicItem();
            if (m == null) return false;
            rarity = (int)m.Rarity;
            return true;
        }

        static readonly string[] Colors = { "#4da6ff", "#ffd633", "#b266ff", "#33cc99", "#ff6633" };

        public static string GetRarityColorByIndex(int index) => index >= 0 && index < Colors.Length ? Colors[index] : "#ffffff";

        public static string GetRarityDisplayNameByIndex(int index) =>
            Enum.IsDefined(typeof(ItemRarity), index) ? ((ItemRarity)index).ToString() : "";

        /// <summary>The magic name in its rarity colour (or the given colour); the plain name otherwise.</summary>
        public static string GetItemDecoratedName(ItemDrop.ItemData item, string color)
        {
            MagicItem m = item.GetMagicItem();
            if (m == null || m.IsUnidentified) return item.m_shared.m_name;
            string name = string.IsNullOrEmpty(m.DisplayName) ? item.m_shared.m_name : m.DisplayName;
            return "<color=" + (color ?? GetRarityColorByIndex((int)m.Rarity)) + ">" + name + "</color>";
        }
    }

    /// <summary>Makes magic items (the start's way to give a player enchanted gear).</summary>
    public static class LootRoller
    {
        /// <summary>Enchants item with rarity 0..4 and effects written "Type:value" (e.g. "AddFireDamage:12").</summary>
        public static MagicItem MakeMagic(ItemDrop.ItemData item, int rarity, bool identified, params string[] effects)
        {
            var m = new MagicItem { Rarity = (ItemRarity)rarity, IsUnidentified = !identified };
            foreach (string e in effects)
            {
                int colon = e.LastIndexOf(':');
                m.Effects.Add(colon < 0 ? new MagicItemEffect(e, 1f)
                    : new MagicItemEffect(e.Substring(0, colon), float.Parse(e.Substring(colon + 1), System.Globalization.CultureInfo.InvariantCulture)));
            }
            string baseName = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            m.DisplayName = m.Rarity + " " + baseName;
            item.SaveMagicItem(m);
            return m;
        }

        /// <summary>Marks a magic item as a piece of the named set.</summary>
        public static void SetSetId(ItemDrop.ItemData item, string setId)
        {
            MagicItem m = item.GetMagicItem() ?? throw new ArgumentException("not a magic item");
            m.SetID = setId ?? "";
            item.SaveMagicItem(m);
        }

        /// <summary>Identifies an unidentified magic item.</summary>
        public static void Identify(ItemDrop.ItemData item)
        {
            MagicItem m = item.GetMagicItem() ?? throw new ArgumentException("not a magic item");
            m.IsUnidentified = false;
            item.SaveMagicItem(m);
        }
    }

    /// <summary>The sacrifice at the enchanting table (the start's way to sacrifice): magic gear and enchanting
    /// materials break down into dust of their rarity, one for each item; dust gives nothing back.</summary>
    public static class EnchantingTable
    {
        /// <summary>Sacrifices up to amount of the stack where it lies: the player's inventory, or a container
        /// nearby (taken through AzuCraftyBoxes' exact removal). Needs an enchanting table in range and every
        /// registered filter's consent; returns how many went.</summary>
        public static int Sacrifice(Player player, ItemDrop.ItemData item, int amount)
        {
            string prefab = item.PrefabName(), kind = EnchantingMaterials.KindOf(prefab);
            string rarity = kind != null ? prefab.Substring(kind.Length) : item.GetMagicItem()?.Rarity.ToString();
            string no = CraftingStation.HaveBuildStationInRange("$piece_enchantingtable", player.transform.position) == null ? "Sacrifices are made at an enchanting table."
                : rarity == null ? "Only magic gear and enchanting materials can be sacrificed."
                : !API.SacrificeAllowed(item) ? "This item is kept from sacrifice." : null;
            if (no != null) { player.Message(MessageHud.MessageType.Center, no); return 0; }
            Inventory inv = player.GetInventory();
            int n = Math.Min(amount, item.m_stack);
            n = inv.ContainsItem(item) ? (inv.RemoveItem(item, n) ? n : 0) : AzuCraftyBoxes.Compatibility.EpicLootCompat.RemoveExactItem(item, n);
            if (n > 0 && kind != "Dust") inv.AddItem("Dust" + rarity, n, 1, 0, 0L, "");
            return n;
        }
    }

    /// <summary>The enchanted values the tooltip shows for block, parry and movement.</summary>
    public static class MagicTooltip
    {
        /// <summary>An effect's total; an unidentified item's effects don't count yet.</summary>
        static float Effect(MagicItem m, string type) => m?.Effects == null || m.IsUnidentified ? 0f : m.GetTotalEffectValue(type);

        public static float GetBlockPowerValue(ItemDrop.ItemData item, MagicItem magicItem, int quality, out bool magicBlockPower)
        {
            float v = item.GetBaseBlockPower(quality);
            float mod = Effect(magicItem, "ModifyBlockPower");
            magicBlockPower = mod != 0f;
            return v * (1f + mod / 100f);
        }

        public static float GetDeflectionForceValue(ItemDrop.ItemData item, MagicItem magicItem, int quality, out bool magicBlockForce)
        {
            float v = item.GetDeflectionForce(quality);
            float mod = Effect(magicItem, "ModifyBlockForce");
            magicBlockForce = mod != 0f;
            return v * (1f + mod / 100f);
        }

        public static float GetParryBonusValue(ItemDrop.ItemData item, MagicItem magicItem, int quality, out bool magicParry)
        {
            float mod = Effect(magicItem, "ModifyParry");
            magicParry = mod != 0f;
            return item.m_shared.m_timedBlockBonus * (1f + mod / 100f);
        }

        public static float GetMovementModifierValue(ItemDrop.ItemData item, MagicItem magicItem, out bool magicMovement)
        {
            float v = item.m_shared.m_movementModifier;
            bool removePenalty = magicItem?.Effects != null && !magicItem.IsUnidentified && magicItem.HasEffect("RemoveSpeedPenalty");
            float mod = Effect(magicItem, "ModifyMovementSpeed");
            magicMovement = removePenalty && v < 0f || mod != 0f;
            if (removePenalty) v = Math.Max(0f, v);
            return v + mod / 100f;
        }
    }
}

namespace EpicLoot.MagicItemEffects
{
    public static class ModifyDamage
    {
        /// <summary>The item's damage at its quality with its damage enchantments applied.</summary>
        public static HitData.DamageTypes GetDamageWithMagicEffects(ItemDrop.ItemData item)
        {
            HitData.DamageTypes d = item.GetDamage();
            MagicItem m = item.GetMagicItem();
            if (m == null || m.IsUnidentified) return d;
            // added damage types are a share of the physical damage before any modifier
            float physical = d.m_blunt + d.m_slash + d.m_pierce + d.m_damage;
            float Add(string t) => physical * m.GetTotalEffectValue(t) / 100f;
            d.m_blunt += Add("AddBluntDamage"); d.m_slash += Add("AddSlashingDamage"); d.m_pierce += Add("AddPiercingDamage");
            d.m_fire += Add("AddFireDamage"); d.m_frost += Add("AddFrostDamage"); d.m_lightning += Add("AddLightningDamage");
            d.m_poison += Add("AddPoisonDamage"); d.m_spirit += Add("AddSpiritDamage");
            float phys = 1f + m.GetTotalEffectValue("ModifyPhysicalDamage") / 100f;
            float elem = 1f + m.GetTotalEffectValue("ModifyElementalDamage") / 100f;
            float all = 1f + m.GetTotalEffectValue("ModifyDamage") / 100f;
            d.m_damage *= all; d.m_blunt *= phys * all; d.m_slash *= phys * all; d.m_pierce *= phys * all;
            d.m_fire *= elem * all; d.m_frost *= elem * all; d.m_lightning *= elem * all;
            d.m_poison *= all; d.m_spirit *= all;
            return d;
        }
    }
}

namespace EpicLoot.MagicItemEffects.Shards
{
    public static class EitrImbueAttack
    {
        /// <summary>Extra spirit damage: the effect's percentage of the hit's total damage.</summary>
        public static float GetSpiritBonus(MagicItem magicItem, HitData.DamageTypes damage)
        {
            float pct = magicItem?.Effects == null || magicItem.IsUnidentified ? 0f : magicItem.GetTotalEffectValue("EitrImbueAttack");
            if (pct == 0f) return 0f;
            float total = damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_fire
                + damage.m_frost + damage.m_lightning + damage.m_poison + damage.m_spirit;
            return total * pct / 100f;
        }
    }
}

namespace EpicLoot.GatedItemType
{
    public static class ItemTypeClassifier
    {
        /// <summary>Weapon kinds by prefab-name keyword, most specific first.</summary>
        static readonly (string Word, string Type)[] WeaponWords =
        {
            ("Pickaxe", "Pickaxes"), ("Knife", "Knives"), ("Sledge", "Sledges"), ("Atgeir", "Polearms"), ("Spear", "Spears"),
            ("Mace", "Clubs"), ("Club", "Clubs"), ("Staff", "Staffs"), ("Fist", "Fists"), ("Claw", "Fists"), ("Sword", "Swords"),
            ("Battleaxe", "TwoHandAxes"), ("Axe", "Axes"), ("Bow", "Bows"),
        };

        /// <summary>The item's type label (e.g. "Swords", "TowerShields", "ChestArmor"); "Unknown" when it has none.</summary>
        public static string GetItemInfoType(ItemDrop.ItemData item)
        {
            string name = item.PrefabName() ?? item.m_shared.m_name ?? "";
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                    foreach ((string word, string type) in WeaponWords)
                        if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                            return type == "Axes" && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon ? "TwoHandAxes" : type;
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? "Bows" : "Unknown";
                case ItemDrop.ItemData.ItemType.Shield:
                    return name.Contains("Buckler") ? "Bucklers" : name.Contains("Tower") ? "TowerShields" : "RoundShields";
                case ItemDrop.ItemData.ItemType.Helmet: return "HeadArmor";
                case ItemDrop.ItemData.ItemType.Chest: return "ChestArmor";
                case ItemDrop.ItemData.ItemType.Legs: return "LegsArmor";
                case ItemDrop.ItemData.ItemType.Shoulder: return "ShouldersArmor";
                case ItemDrop.ItemData.ItemType.Torch: return "Torches";
                case ItemDrop.ItemData.ItemType.Tool: return "Tools";
                case ItemDrop.ItemData.ItemType.Utility: return "Utility";
                case ItemDrop.ItemData.ItemType.Trinket: return "Trinket";
                default: return "Unknown";
            }
        }
    }

    /// <summary>What gates an item's loot: the bosses that must be defeated first.</summary>
    public class GatedItemDetails
    {
        public string Type { get; set; }
        public List<string> RequiredBosses { get; set; } = new List<string>();
    }

    public static class GatedItemTypeHelper
    {
        /// <summary>Every gated item by prefab name.</summary>
        public static Dictionary<string, GatedItemDetails> AllItemsWithDetails = new Dictionary<string, GatedItemDetails>();

        /// <summary>The boss that must fall before a material can be had; materials not listed need none.</summary>
        public static readonly (string Boss, string[] Materials)[] MaterialGates =
        {
            ("defeated_eikthyr", new[] { "HardAntler", "Copper", "Tin", "Bronze", "BronzeNails", "FineWood", "RoundLog" }),
            ("defeated_gdking", new[] { "Iron", "IronNails", "Chain" }),
            ("defeated_bonemass", new[] { "Silver", "WolfPelt", "Obsidian", "Crystal" }),
            ("defeated_dragon", new[] { "BlackMetal", "LinenThread" }),
            ("defeated_goblinking", new[] { "Eitr", "YggdrasilWood" }),
            ("defeated_queen", new[] { "FlametalNew", "Grausten" }),
        };

        static int _seen = -1;

        /// <summary>Rebuilds the table from ObjectDB's recipes when their number has changed: an
        /// equipable item is gated by the latest boss among its recipe's materials ("none" when none).</summary>
        public static void Refresh()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes.Count == _seen) return;
            _seen = ObjectDB.instance.m_recipes.Count;
            AllItemsWithDetails.Clear();
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_item == null || !r.m_item.m_itemData.IsEquipable()) continue;
                int gate = -1;
                foreach (Piece.Requirement req in r.m_resources)
                    if (req?.m_resItem != null)
                        gate = Math.Max(gate, Array.FindIndex(MaterialGates, g => g.Materials.Contains(req.m_resItem.gameObject.name)));
                var details = new GatedItemDetails { Type = ItemTypeClassifier.GetItemInfoType(r.m_item.m_itemData) };
                details.RequiredBosses.Add(gate < 0 ? "none" : MaterialGates[gate].Boss);
                AllItemsWithDetails[r.m_item.gameObject.name] = details;
            }
        }
    }
}
