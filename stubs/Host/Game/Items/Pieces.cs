// Stand-in for the game's build pieces: Piece (a buildable object: name, category, cost, creator, the
// registry of live pieces), PieceTable (what a build tool can place), WearNTear (a piece's health, damage
// modifiers, wear look and the remove RPC), CraftingStation, and the behaviour classes the plug-in only names
// in typeof(...) to strip them from cloned prefabs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A buildable object.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, All = 100 }

    /// <summary>Every live (awake) piece.</summary>
    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category = PieceCategory.Misc;
    public Sprite m_icon;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [NonSerialized] private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() { s_allPieces.Remove(this); }

    /// <summary>Adds every live piece within <paramref name="radius"/> of <paramref name="p"/>.</summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius)
                pieces.Add(piece);
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    /// <summary>A piece holding a container can go only when the container allows it.</summary>
    public bool CanBeRemoved()
    {
        Container container = GetComponentInChildren<Container>();
        return container == null || container.CanBeRemoved();
    }

    /// <summary>Drops the recoverable build resources at the piece.</summary>
    public void DropResources()
    {
        foreach (Requirement req in m_resources ?? new Requirement[0])
        {
            if (req?.m_resItem == null || !req.m_recover) continue;
            int amount = req.GetAmount(0);
            if (amount > 0) ItemDrop.DropItem(req.m_resItem.m_itemData, amount, transform.position + Vector3.up, Quaternion.identity);
        }
    }

    /// <summary>One resource of a build or craft cost.</summary>
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        /// <summary>Whether the upgrade station (not the crafting one) is where this is paid.</summary>
        public bool m_upgraderResource;

        /// <summary>Level 0 or 1 (building, crafting) costs m_amount; each upgrade level above costs m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

/// <summary>The pieces a build tool (e.g. the Hammer) can place.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A piece's health, damage modifiers and wear look; removing it goes through the remove RPC.</summary>
public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_triggerPrivateArea = true;
    public bool m_burnable = true;
    public bool m_ashDamageImmune;
    public bool m_snowDamageImmune;
    public int m_minToolTier;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;

    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("RPC_Remove", RPC_Remove);
        UpdateVisual();
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;

    /// <summary>A hit: tool tier, then the damage modifiers, then <see cref="ApplyDamage"/> with what is left.</summary>
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        var scaled = new HitData { m_damage = hit.m_damage, m_point = hit.m_point, m_dir = hit.m_dir, m_toolTier = hit.m_toolTier, m_fromPlayer = hit.m_fromPlayer };
        if (scaled.m_toolTier < m_minToolTier) { scaled.m_damage.m_chop = 0f; scaled.m_damage.m_pickaxe = 0f; }
        scaled.ApplyResistance(m_damages);
        float total = scaled.GetTotalDamage() + scaled.m_damage.m_chop + scaled.m_damage.m_pickaxe;
        if (total > 0f) ApplyDamage(total, scaled);
    }

    /// <summary>Takes <paramref name="damage"/> off the health kept in the ZDO; at zero the piece breaks (is
    /// removed). False when nothing was taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (m_nview == null || !m_nview.IsValid() || damage <= 0f) return false;
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        UpdateVisual();
        if (health <= 0f) Remove();
        return true;
    }

    /// <summary>Removes the piece the way the game does: the remove RPC, run by the piece's owner.</summary>
    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (ZRoutedRpc.instance != null) m_nview.InvokeRPC("RPC_Remove", blockDrop);
        else RPC_Remove(ZDOMan.GetSessionID(), blockDrop);
    }

    /// <summary>On the owner: drops a container's items and the recoverable resources (unless blocked), then
    /// destroys the object and its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!blockDrop)
        {
            Container container = GetComponentInChildren<Container>();
            if (container != null) container.DropAllItems();
            if (m_piece != null) m_piece.DropResources();
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    private void UpdateVisual()
    {
        float p = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(p > 0.75f);
        if (m_worn != null) m_worn.SetActive(p > 0.25f && p <= 0.75f);
        if (m_broken != null) m_broken.SetActive(p <= 0.25f);
    }
}

/// <summary>A crafting station (workbench, enchanting table...): pieces that need it are built within its range.</summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Every live station.</summary>
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;
    /// <summary>Whether items are upgraded here (upgrade costs paid here use the upgrader resources).</summary>
    public bool m_upgrader;

    private void Awake() { m_allStations.Add(this); }

    private void OnDestroy() { m_allStations.Remove(this); }

    /// <summary>A live station of this name whose build range covers the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in m_allStations)
            if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        return null;
    }

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

    public string GetHoverName() => m_name;

    /// <summary>Using the station makes it the player's current one.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player)) return false;
        player.SetCraftingStation(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Behaviours of other pieces: the plug-in only strips them from cloned prefabs.

/// <summary>Extends a crafting station (behaviour not modelled).</summary>
public class StationExtension : MonoBehaviour { }
/// <summary>Displays armor (behaviour not modelled).</summary>
public class ArmorStand : MonoBehaviour { }
/// <summary>A bed (behaviour not modelled).</summary>
public class Bed : MonoBehaviour { }
/// <summary>A beehive (behaviour not modelled).</summary>
public class Beehive : MonoBehaviour { }
/// <summary>A seat (behaviour not modelled).</summary>
public class Chair : MonoBehaviour { }
/// <summary>A cooking station (behaviour not modelled).</summary>
public class CookingStation : MonoBehaviour { }
/// <summary>A door (behaviour not modelled).</summary>
public class Door : MonoBehaviour { }
/// <summary>A fermenter (behaviour not modelled).</summary>
public class Fermenter : MonoBehaviour { }
/// <summary>A fire (behaviour not modelled).</summary>
public class Fireplace : MonoBehaviour { }
/// <summary>An item stand (behaviour not modelled).</summary>
public class ItemStand : MonoBehaviour { }
/// <summary>A ladder (behaviour not modelled).</summary>
public class Ladder : MonoBehaviour { }
/// <summary>A sign (behaviour not modelled).</summary>
public class Sign : MonoBehaviour { }
/// <summary>A smelter (behaviour not modelled).</summary>
public class Smelter : MonoBehaviour { }
/// <summary>A portal (behaviour not modelled).</summary>
public class TeleportWorld : MonoBehaviour { }
