// Stand-in for the game's PrivateArea (the ward / guard stone): an area of m_radius around the piece where
// only its creator and the permitted players may build, remove or open chests while it is enabled. Its
// state lives in the ZDO so every session (and the world save) sees it: enabled (ZDOVars.s_enabled), creator
// id (ZDOVars.s_creator, as Piece writes it) and name (s_creatorName), permitted players (count s_permitted,
// then "pu_id" + i / "pu_name" + i), and an optional radius override (float key "radius").
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A ward.</summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Every live ward.</summary>
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 32f;
    public bool m_enabledByDefault;

    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
        if (m_enabledByDefault && IsValid() && m_nview.IsOwner() && !IsEnabled()) SetEnabled(true);
    }

    private void OnDestroy() { m_allAreas.Remove(this); }

    private bool IsValid() => m_nview != null && m_nview.IsValid();

    public bool IsEnabled() => IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public void SetEnabled(bool enabled)
    {
        if (IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    }

    /// <summary>Sets the creator (id in the piece's creator key, and the name).</summary>
    public void Setup(long creatorID, string creatorName)
    {
        if (!IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_creator, creatorID);
        m_nview.GetZDO().Set(ZDOVars.s_creatorName, creatorName ?? "");
    }

    public long GetCreatorID() => IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    public string GetCreatorName() => IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_creatorName) : "";

    /// <summary>The ward's radius: the ZDO override when set, else the prefab's.</summary>
    public float GetRadius() => IsValid() ? m_nview.GetZDO().GetFloat("radius", m_radius) : m_radius;

    public void SetRadius(float radius)
    {
        if (IsValid()) m_nview.GetZDO().Set("radius", radius);
    }

    /// <summary>The permitted players (id, name).</summary>
    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        var list = new List<KeyValuePair<long, string>>();
        if (!IsValid()) return list;
        ZDO zdo = m_nview.GetZDO();
        int n = zdo.GetInt(ZDOVars.s_permitted);
        for (int i = 0; i < n; i++)
            list.Add(new KeyValuePair<long, string>(zdo.GetLong("pu_id" + i), zdo.GetString("pu_name" + i)));
        return list;
    }

    private void SetPermittedPlayers(List<KeyValuePair<long, string>> players)
    {
        if (!IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < players.Count; i++)
        {
            zdo.Set("pu_id" + i, players[i].Key);
            zdo.Set("pu_name" + i, players[i].Value ?? "");
        }
        zdo.Set(ZDOVars.s_permitted, players.Count);
    }

    public void AddPermitted(long playerID, string playerName)
    {
        List<KeyValuePair<long, string>> players = GetPermittedPlayers();
        if (players.Exists(p => p.Key == playerID)) return;
        players.Add(new KeyValuePair<long, string>(playerID, playerName));
        SetPermittedPlayers(players);
    }

    public void RemovePermitted(long playerID)
    {
        List<KeyValuePair<long, string>> players = GetPermittedPlayers();
        if (players.RemoveAll(p => p.Key == playerID) > 0) SetPermittedPlayers(players);
    }

    public bool IsPermitted(long playerID) => GetPermittedPlayers().Exists(p => p.Key == playerID);

    /// <summary>The creator and the permitted players have access.</summary>
    public bool HaveAccess(long playerID) => playerID != 0L && (playerID == GetCreatorID() || IsPermitted(playerID));

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < GetRadius() + radius;

    /// <summary>Whether the local player may act at the point: no enabled ward covering it denies access.
    /// A denial shows "$msg_privatezone" when <paramref name="flash"/>.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player local = Player.m_localPlayer;
        long id = local != null ? local.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (wardCheck || !area.HaveAccess(id))
            {
                if (flash && local != null) local.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
        }
        return true;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string state = IsEnabled() ? "$piece_guardstone_active" : "$piece_guardstone_inactive";
        return m_name + " ( " + state + " )\n$piece_guardstone_owner: " + GetCreatorName()
            + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsEnabled() ? "$piece_guardstone_deactivate" : "$piece_guardstone_activate");
    }

    /// <summary>The creator switches the ward on or off; anyone else, while it is off, adds or removes
    /// themselves as permitted.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !IsValid()) return false;
        long id = player.GetPlayerID();
        if (id == GetCreatorID()) SetEnabled(!IsEnabled());
        else if (!IsEnabled())
        {
            if (IsPermitted(id)) RemovePermitted(id);
            else AddPermitted(id, player.GetPlayerName());
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
