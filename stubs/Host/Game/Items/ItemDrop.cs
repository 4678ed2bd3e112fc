// Stand-in for the game's item classes: ItemDrop (an item prefab or an item lying in the world) with its
// nested ItemData (one stack: count, quality, durability, grid cell...) and SharedData (what every stack of the
// prefab shares: name, type, icons, stats), plus Vector2i (a grid cell), ObjectDB (the item prefab registry)
// and Recipe (a crafting recipe).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>An integer grid cell.</summary>
[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public static readonly Vector2i zero = new Vector2i(0, 0);
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>An item: on a prefab it defines the item, in the world it is a dropped stack.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [NonSerialized] private ZNetView m_nview;

    /// <summary>ZDO key of a dropped stack's item bytes.</summary>
    public const string ItemDataKey = "itemData";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Cloning remaps a self reference to the clone, so the prefab is looked up again by name.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        // A drop loaded with the world gets its stack back from its ZDO.
        byte[] saved = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ItemDataKey) : null;
        ItemData loaded = saved != null ? Inventory.ReadItem(new ZPackage(saved)) : null;
        if (loaded != null) m_itemData = loaded;
    }

    /// <summary>Writes the stack into the ZDO, so the drop survives a world reload.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || m_itemData.m_dropPrefab == null) return;
        ZPackage pkg = new ZPackage();
        Inventory.WriteItem(pkg, m_itemData);
        m_nview.GetZDO().Set(ItemDataKey, pkg.GetArray());
    }

    /// <summary>Drops <paramref name="amount"/> of the item into the world as a networked object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.Create(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    /// <summary>One stack of an item.</summary>
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos = Vector2i.zero;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>An independent copy (own custom data); the shared data stays shared, as it is per prefab.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs:
                case ItemType.Shoulder: case ItemType.Utility: case ItemType.Trinket: case ItemType.Tool:
                case ItemType.Torch: case ItemType.Ammo: case ItemType.Hands: case ItemType.Customization:
                    return true;
                default: return false;
            }
        }

        /// <summary>Armor at a quality; each world level above 0 adds <see cref="WorldLevelArmor"/>.</summary>
        public float GetArmor(int quality, float worldLevel) =>
            m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel + (m_shared.m_armor > 0f ? worldLevel * WorldLevelArmor : 0f);

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        /// <summary>Weight of the whole stack; quality scales it by <c>m_scaleWeightByQuality</c> per level.</summary>
        public float GetWeight(int quality = -1)
        {
            if (quality < 0) quality = m_quality;
            float each = m_shared.m_weight * (1f + Math.Max(0, quality - 1) * m_shared.m_scaleWeightByQuality);
            return each * m_stack;
        }

        /// <summary>Damage at a quality; each world level adds <see cref="WorldLevelDamage"/> of the base.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            if (worldLevel > 0) d.Modify(1f + worldLevel * WorldLevelDamage);
            return d;
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Math.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        /// <summary>The item's tooltip body (with $tokens; the caller localizes).</summary>
        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            var sb = new StringBuilder();
            sb.Append(m_shared.m_description);
            sb.Append("\n");
            if (!string.IsNullOrEmpty(m_crafterName)) sb.Append("\n$item_crafter: <color=orange>" + m_crafterName + "</color>");
            if (m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: <color=orange>" + m_quality + "</color>");
            if (m_shared.m_maxStackSize > 1) sb.Append("\n$item_stack: <color=orange>" + stack + "/" + m_shared.m_maxStackSize + "</color>");
            if (m_shared.m_useDurability)
                sb.Append("\n$item_durability: <color=orange>" + Mathf.CeilToInt(m_durability) + "/" + Mathf.CeilToInt(GetMaxDurability(m_quality)) + "</color>");
            HitData.DamageTypes d = GetDamage();
            if (d.GetTotalDamage() > 0f) sb.Append(d.GetTooltipString());
            float armor = GetArmor(m_quality, m_worldLevel);
            if (armor > 0f) sb.Append("\n$item_armor: <color=orange>" + armor.ToString("0.#") + "</color>");
            if (m_shared.m_blockPower > 0f) sb.Append("\n$item_blockarmor: <color=orange>" + GetBaseBlockPower(m_quality).ToString("0.#") + "</color>");
            if (m_shared.m_movementModifier != 0f) sb.Append("\n$item_movement_modifier: <color=orange>" + (m_shared.m_movementModifier * 100f).ToString("+0;-0") + "%</color>");
            sb.Append("\n$item_weight: <color=orange>" + (m_shared.m_weight * stack).ToString("0.0") + "</color>");
            return sb.ToString();
        }

        public override string ToString() => m_shared.m_name + " x" + m_stack + " q" + m_quality + " @" + m_gridPos;

        /// <summary>Armor added per world level.</summary>
        public const float WorldLevelArmor = 2f;
        /// <summary>Fraction of damage added per world level.</summary>
        public const float WorldLevelDamage = 0.1f;

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket,
        }

        /// <summary>What every stack of one item prefab shares.</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_armor;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_movementModifier;
            public int m_toolTier;
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>The registry of item prefabs (by prefab name and by its stable hash) and recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [NonSerialized] private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    [NonSerialized] private int m_indexed = -1;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        // Re-indexed whenever the list changed size (items are only ever added or removed).
        if (m_indexed != m_items.Count)
        {
            m_itemByHash.Clear();
            foreach (GameObject go in m_items)
                if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
            m_indexed = m_items.Count;
        }
        return m_itemByHash.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
    }

    /// <summary>The recipe that crafts the item (matched by its shared name).</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}

/// <summary>A crafting recipe: the item made, at which station, from what.</summary>
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
