// Stand-in only: builds the game's own content that the plug-in looks up by name - item prefabs (building
// and tier materials, the 30 rune materials, coins, the Hammer with its PieceTable, and equipable gear with
// recipes), piece prefabs (workbench, wood chest, wardrobe, enchanting table, ward, coin stack and pile),
// the boss creatures that set the tier gates' global keys, and the "Player" prefab. Everything sits under one
// inactive holder, so the prefabs stay inert; items go to ObjectDB.instance.m_items and every prefab to
// ZNetScene.instance. English names go to Localization.instance when it exists.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class GameContent
{
    /// <summary>The inactive object holding every prefab.</summary>
    public static GameObject Holder { get; private set; }

    /// <summary>The Hammer's build pieces.</summary>
    public static PieceTable HammerPieces { get; private set; }

    /// <summary>The kinds and rarities of the rune materials (prefab = kind + rarity, e.g. "DustMagic").</summary>
    public static readonly string[] RuneKinds = { "Dust", "Essence", "Reagent", "Shard", "Runestone" };
    public static readonly string[] RuneRarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };

    /// <summary>Builds everything once (creating ObjectDB, ZNetScene and MessageHud first when missing).</summary>
    public static void Create()
    {
        if (Holder != null) return;
        if (ObjectDB.instance == null) new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        if (ZNetScene.instance == null) new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        if (MessageHud.instance == null) new GameObject("_MessageHud").AddComponent<MessageHud>();
        Holder = new GameObject("GamePrefabs");
        Holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Holder);

        HammerPieces = NewObject("_HammerPieceTable").AddComponent<PieceTable>();
        Words();
        Materials();
        Runes();
        Pieces();
        Gear();
        Creatures();
    }

    // ---- items ----

    private static void Materials()
    {
        // Building and tier-cost materials (TierTable.Defaults and the piece costs).
        foreach (var (prefab, english, weight) in new[]
                 {
                     ("Wood", "Wood", 2f), ("Stone", "Stone", 2f), ("FineWood", "Fine wood", 2f), ("RoundLog", "Core wood", 2f),
                     ("YggdrasilWood", "Yggdrasil wood", 2f), ("Resin", "Resin", 0.3f), ("Flint", "Flint", 1f),
                     ("LeatherScraps", "Leather scraps", 0.5f), ("DeerHide", "Deer hide", 1f), ("HardAntler", "Hard antler", 1f),
                     ("WolfPelt", "Wolf pelt", 1f), ("LinenThread", "Linen thread", 0.2f), ("Copper", "Copper", 1f),
                     ("Tin", "Tin", 1f), ("Bronze", "Bronze", 1f), ("BronzeNails", "Bronze nails", 0.01f), ("Iron", "Iron", 1f),
                     ("IronNails", "Iron nails", 0.01f), ("Chain", "Chain", 1f), ("Silver", "Silver", 1f),
                     ("BlackMetal", "Black metal", 1f), ("Eitr", "Eitr", 0.5f), ("FlametalNew", "Flametal", 1f),
                     ("Grausten", "Grausten", 2f), ("SurtlingCore", "Surtling core", 1f), ("GreydwarfEye", "Greydwarf eye", 0.1f),
                     ("Crystal", "Crystal", 1f), ("Obsidian", "Obsidian", 2f),
                 })
            Item(prefab, english, ItemType.Material, prefab.EndsWith("Nails") ? 100 : 50, weight);
        Item("Coins", "Coins", ItemType.Misc, 999, 0f);
        Item("Raspberry", "Raspberries", ItemType.Consumable, 50, 0.1f);
        Item("TrophyDeer", "Deer trophy", ItemType.Trophy, 20, 2f);
    }

    private static void Runes()
    {
        // The enchanting materials the Rune Cache shelves: 5 kinds x 6 rarities.
        foreach (string kind in RuneKinds)
            foreach (string rarity in RuneRarities)
                Item(kind + rarity, rarity + " " + kind.ToLowerInvariant(), ItemType.Material, 100, 0.1f);
    }

    private static void Gear()
    {
        var hammer = Item("Hammer", "Hammer", ItemType.Tool, 1, 2f, s => { Wears(s, 100f); s.m_buildPieces = HammerPieces; s.m_damages.m_blunt = 6f; });
        AddRecipe(hammer, 1, ("Wood", 3), ("Stone", 2));

        AddRecipe(Item("SwordBronze", "Bronze sword", ItemType.OneHandedWeapon, 1, 0.8f, s =>
        {
            Wears(s, 200f); s.m_maxQuality = 4; s.m_damages.m_slash = 35f; s.m_damagesPerLevel.m_slash = 6f;
            s.m_blockPower = 10f; s.m_blockPowerPerLevel = 0f; s.m_deflectionForce = 20f; s.m_timedBlockBonus = 2f;
        }), 1, ("Bronze", 8), ("Wood", 2), ("LeatherScraps", 2));
        AddRecipe(Item("SwordIron", "Iron sword", ItemType.OneHandedWeapon, 1, 1f, s =>
        {
            Wears(s, 200f); s.m_maxQuality = 4; s.m_damages.m_slash = 55f; s.m_damagesPerLevel.m_slash = 6f;
            s.m_blockPower = 15f; s.m_deflectionForce = 30f; s.m_timedBlockBonus = 2f;
        }), 1, ("Iron", 20), ("Wood", 2), ("LeatherScraps", 3));
        AddRecipe(Item("AxeBronze", "Bronze axe", ItemType.OneHandedWeapon, 1, 2f, s =>
        {
            Wears(s, 175f); s.m_maxQuality = 4; s.m_damages.m_slash = 30f; s.m_damages.m_chop = 40f; s.m_damagesPerLevel.m_slash = 4f;
            s.m_damagesPerLevel.m_chop = 5f; s.m_toolTier = 2; s.m_blockPower = 6f; s.m_deflectionForce = 20f;
        }), 1, ("Bronze", 8), ("Wood", 4));
        AddRecipe(Item("Battleaxe", "Battleaxe", ItemType.TwoHandedWeapon, 1, 3f, s =>
        {
            Wears(s, 250f); s.m_maxQuality = 4; s.m_damages.m_slash = 70f; s.m_damages.m_chop = 60f; s.m_damagesPerLevel.m_slash = 5f;
            s.m_blockPower = 20f; s.m_deflectionForce = 40f; s.m_movementModifier = -0.05f;
        }), 1, ("Iron", 30), ("RoundLog", 4), ("LeatherScraps", 4));
        AddRecipe(Item("Bow", "Crude bow", ItemType.Bow, 1, 1f, s =>
        {
            Wears(s, 100f); s.m_maxQuality = 4; s.m_damages.m_pierce = 22f; s.m_damagesPerLevel.m_pierce = 4f;
        }), 1, ("Wood", 10), ("LeatherScraps", 8));
        AddRecipe(Item("BowFineWood", "Finewood bow", ItemType.Bow, 1, 1f, s =>
        {
            Wears(s, 150f); s.m_maxQuality = 4; s.m_damages.m_pierce = 32f; s.m_damagesPerLevel.m_pierce = 4f;
        }), 1, ("FineWood", 10), ("RoundLog", 10), ("DeerHide", 2));
        AddRecipe(Item("ShieldWood", "Wood shield", ItemType.Shield, 1, 4f, s =>
        {
            Wears(s, 200f); s.m_maxQuality = 3; s.m_blockPower = 10f; s.m_blockPowerPerLevel = 5f; s.m_deflectionForce = 20f;
            s.m_deflectionForcePerLevel = 5f; s.m_timedBlockBonus = 1.5f; s.m_movementModifier = -0.05f;
        }), 1, ("Wood", 10), ("Resin", 4), ("LeatherScraps", 4));
        AddRecipe(Item("ShieldBronzeBuckler", "Bronze buckler", ItemType.Shield, 1, 3f, s =>
        {
            Wears(s, 200f); s.m_maxQuality = 3; s.m_blockPower = 28f; s.m_blockPowerPerLevel = 5f; s.m_deflectionForce = 30f;
            s.m_deflectionForcePerLevel = 5f; s.m_timedBlockBonus = 2.5f;
        }), 1, ("Bronze", 10), ("Wood", 4));
        foreach (var (prefab, english, type, armor, metal) in new[]
                 {
                     ("HelmetBronze", "Bronze helmet", ItemType.Helmet, 8f, "Bronze"),
                     ("ArmorBronzeChest", "Bronze plate cuirass", ItemType.Chest, 8f, "Bronze"),
                     ("ArmorBronzeLegs", "Bronze plate leggings", ItemType.Legs, 8f, "Bronze"),
                     ("HelmetIron", "Iron helmet", ItemType.Helmet, 14f, "Iron"),
                     ("ArmorIronChest", "Iron scale mail", ItemType.Chest, 14f, "Iron"),
                     ("ArmorIronLegs", "Iron greaves", ItemType.Legs, 14f, "Iron"),
                 })
        {
            AddRecipe(Item(prefab, english, type, 1, type == ItemType.Helmet ? 3f : 10f, s =>
            {
                Wears(s, 1000f); s.m_maxQuality = 4; s.m_armor = armor; s.m_armorPerLevel = 2f;
                s.m_movementModifier = type == ItemType.Helmet ? 0f : -0.05f;
            }), 1, (metal, 5), ("DeerHide", 2));
        }
        AddRecipe(Item("CapeDeerHide", "Deer hide cape", ItemType.Shoulder, 1, 1f, s =>
        {
            Wears(s, 400f); s.m_maxQuality = 4; s.m_armor = 1f; s.m_armorPerLevel = 1f;
        }), 1, ("DeerHide", 4), ("HardAntler", 1));
        AddRecipe(Item("BeltStrength", "Megingjord", ItemType.Utility, 1, 1f, s => { s.m_maxQuality = 1; }), 1, ("Iron", 2));
        AddRecipe(Item("Torch", "Torch", ItemType.Torch, 1, 1f, s =>
        {
            Wears(s, 20f); s.m_damages.m_blunt = 2f; s.m_damages.m_fire = 5f; s.m_canBeReparied = false;
        }), 1, ("Wood", 1), ("Resin", 1));
        AddRecipe(Item("ArrowWood", "Wood arrow", ItemType.Ammo, 100, 0.1f, s => { s.m_damages.m_pierce = 22f; }), 20, ("Wood", 8));
    }

    private static void Wears(ItemDrop.ItemData.SharedData s, float durability)
    {
        s.m_useDurability = true;
        s.m_maxDurability = durability;
        s.m_durabilityPerLevel = durability / 4f;
    }

    /// <summary>An item prefab: ZNetView (a dropped stack is networked) + ItemDrop, registered in ObjectDB and ZNetScene.</summary>
    private static GameObject Item(string prefab, string english, ItemType type, int maxStack, float weight,
        Action<ItemDrop.ItemData.SharedData> setup = null)
    {
        GameObject go = NewObject(prefab);
        go.AddComponent<ZNetView>().m_persistent = true;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + prefab.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = maxStack;
        s.m_weight = weight;
        s.m_icons = new[] { new Sprite { name = prefab } };
        setup?.Invoke(s);
        drop.m_itemData.m_durability = s.m_maxDurability;
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.AddPrefab(go);
        Word(s.m_name, english);
        Word(s.m_description, english + ".");
        return go;
    }

    /// <summary>A workbench recipe for the item.</summary>
    private static void AddRecipe(GameObject item, int amount, params (string item, int amount)[] cost)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item.name;
        r.m_item = item.GetComponent<ItemDrop>();
        r.m_amount = amount;
        r.m_craftingStation = s_workbench;
        r.m_resources = Requirements(cost);
        ObjectDB.instance.m_recipes.Add(r);
    }

    private static Piece.Requirement[] Requirements((string item, int amount)[] cost)
    {
        var reqs = new List<Piece.Requirement>();
        foreach (var (name, amount) in cost)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name) ?? throw new InvalidOperationException("no item " + name);
            reqs.Add(new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = Math.Max(1, amount / 2), m_recover = true });
        }
        return reqs.ToArray();
    }

    // ---- pieces ----

    private static CraftingStation s_workbench;

    private static void Pieces()
    {
        GameObject bench = AddPiece("piece_workbench", "$piece_workbench", "Workbench", Piece.PieceCategory.Crafting, null, ("Wood", 10));
        s_workbench = bench.AddComponent<CraftingStation>();
        s_workbench.m_name = "$piece_workbench";
        s_workbench.m_rangeBuild = 20f;
        Wear(bench, 1000f);

        GameObject chest = AddPiece("piece_chest_wood", "$piece_chest_wood", "Chest", Piece.PieceCategory.Furniture, s_workbench, ("Wood", 10));
        Chest(chest, "$piece_chest_wood", 5, 2);
        Wear(chest, 400f);

        GameObject wardrobe = AddPiece("piece_chest_warderobe", "$piece_chest_warderobe", "Wardrobe", Piece.PieceCategory.Furniture, s_workbench, ("FineWood", 10), ("BronzeNails", 10));
        Chest(wardrobe, "$piece_chest_warderobe", 8, 3);
        Wear(wardrobe, 400f);

        GameObject table = AddPiece("piece_enchantingtable", "$piece_enchantingtable", "Enchanting table", Piece.PieceCategory.Crafting, s_workbench, ("FineWood", 10), ("SurtlingCore", 1), ("GreydwarfEye", 10));
        CraftingStation enchanting = table.AddComponent<CraftingStation>();
        enchanting.m_name = "$piece_enchantingtable";
        enchanting.m_rangeBuild = 20f;
        Wear(table, 600f);

        GameObject ward = AddPiece("guard_stone", "$piece_guardstone", "Ward", Piece.PieceCategory.Misc, s_workbench, ("FineWood", 5), ("GreydwarfEye", 5), ("SurtlingCore", 1));
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.m_name = "$piece_guardstone";
        area.m_radius = 32f;
        Wear(ward, 1000f);

        Treasure("treasure_stack", "coin_stack");
        Treasure("treasure_pile", "treasure_pile");
    }

    /// <summary>A piece prefab: ZNetView (persistent) + Piece, added to the Hammer and ZNetScene.</summary>
    private static GameObject AddPiece(string prefab, string token, string english, Piece.PieceCategory category,
        CraftingStation station, params (string item, int amount)[] cost)
    {
        GameObject go = NewObject(prefab);
        go.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_category = category;
        piece.m_icon = new Sprite { name = prefab };
        piece.m_craftingStation = station;
        piece.m_resources = Requirements(cost);
        HammerPieces.m_pieces.Add(go);
        ZNetScene.instance.AddPrefab(go);
        Word(token, english);
        Word(token + "_description", english + ".");
        return go;
    }

    /// <summary>A chest: Container with a lid (open / closed children) and a model.</summary>
    private static void Chest(GameObject go, string token, int width, int height)
    {
        Container c = go.AddComponent<Container>();
        c.m_name = token;
        c.m_width = width;
        c.m_height = height;
        c.m_privacy = Container.PrivacySetting.Public;
        c.m_bkg = new Sprite { name = go.name + "_bkg" };
        c.m_open = Child(go, "open");
        c.m_closed = Child(go, "closed");
        Model(Child(go, "model"), go.name, go.name);
    }

    /// <summary>WearNTear with new / worn / broken looks.</summary>
    private static void Wear(GameObject go, float health)
    {
        WearNTear w = go.AddComponent<WearNTear>();
        w.m_health = health;
        w.m_new = Child(go, "new");
        w.m_worn = Child(go, "worn");
        w.m_broken = Child(go, "broken");
        HitData.DamageModifiers d = w.m_damages;
        d.m_chop = HitData.DamageModifier.Weak;
        d.m_poison = d.m_spirit = HitData.DamageModifier.Immune;
        w.m_damages = d;
    }

    /// <summary>A coin treasure: a networked object whose child model carries the named mesh.</summary>
    private static void Treasure(string prefab, string mesh)
    {
        GameObject go = NewObject(prefab);
        go.AddComponent<ZNetView>().m_persistent = true;
        Model(Child(go, "model"), mesh, "coins");
        ZNetScene.instance.AddPrefab(go);
    }

    private static void Model(GameObject go, string mesh, string material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh };
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = new[] { new Material { name = material } };
        r.enabled = true;
    }

    // ---- creatures ----

    private static void Creatures()
    {
        // The bosses whose defeat sets the tier gates' global keys.
        foreach (var (prefab, token, english, key) in new[]
                 {
                     ("Eikthyr", "$enemy_eikthyr", "Eikthyr", "defeated_eikthyr"),
                     ("gd_king", "$enemy_gdking", "The Elder", "defeated_gdking"),
                     ("Bonemass", "$enemy_bonemass", "Bonemass", "defeated_bonemass"),
                     ("Dragon", "$enemy_dragon", "Moder", "defeated_dragon"),
                     ("GoblinKing", "$enemy_goblinking", "Yagluth", "defeated_goblinking"),
                     ("SeekerQueen", "$enemy_seekerqueen", "The Queen", "defeated_queen"),
                     ("Fader", "$enemy_fader", "Fader", "defeated_fader"),
                 })
        {
            GameObject go = NewObject(prefab);
            go.AddComponent<ZNetView>().m_persistent = true;
            Character boss = go.AddComponent<Character>();
            boss.m_name = token;
            boss.m_defeatSetGlobalKey = key;
            // Every boss gets the same 5000 health in this stub, whereas in the game each boss has
            // its own value, and Eikthyr's is far lower.
            boss.m_health = 5000f;
            ZNetScene.instance.AddPrefab(go);
            Word(token, english);
        }

        GameObject player = NewObject("Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>().m_name = "Human";
        ZNetScene.instance.AddPrefab(player);
    }

    // ---- helpers ----

    /// <summary>The English words of the tokens the content's tooltips, hover texts and messages use.</summary>
    private static void Words()
    {
        foreach (var (token, english) in new[]
                 {
                     ("item_crafter", "Crafted by"), ("item_quality", "Quality"), ("item_stack", "Stack"), ("item_durability", "Durability"),
                     ("item_armor", "Armor"), ("item_blockarmor", "Block armor"), ("item_movement_modifier", "Movement"),
                     ("item_weight", "Weight"), ("inventory_damage", "Damage"), ("inventory_blunt", "Blunt"), ("inventory_slash", "Slash"),
                     ("inventory_pierce", "Pierce"), ("inventory_fire", "Fire"), ("inventory_frost", "Frost"),
                     ("inventory_lightning", "Lightning"), ("inventory_poison", "Poison"), ("inventory_spirit", "Spirit"),
                     ("inventory_chop", "Chop"), ("inventory_pickaxe", "Pickaxe"), ("msg_privatezone", "This area is protected"),
                     ("msg_inuse", "In use"), ("piece_noaccess", "You don't have access"), ("piece_use", "Use"),
                     ("piece_container_open", "Open"), ("piece_container_empty", "Empty"), ("piece_guardstone_active", "Active"),
                     ("piece_guardstone_inactive", "Inactive"), ("piece_guardstone_owner", "Owner"),
                     ("piece_guardstone_activate", "Activate"), ("piece_guardstone_deactivate", "Deactivate"),
                 })
            Word(token, english);
    }

    /// <summary>A new object under the inactive holder (so components added to it do not wake).</summary>
    private static GameObject NewObject(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder.transform, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void Word(string token, string english)
    {
        if (Localization.instance != null) Localization.instance.AddWord(token, english);
    }
}
