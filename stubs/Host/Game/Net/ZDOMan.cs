// Stand-in for the game's ZDOMan: owns every ZDO of the session, hands out ids, saves/loads the
// persistent ones with the world, answers position queries, and keeps peers in sync (the server sends
// every changed ZDO to each client; a client sends what it changed to the server).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static readonly long s_sessionID = Utils.GenerateUID();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly HashSet<ZDOID> m_dead = new HashSet<ZDOID>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private readonly List<PeerSync> m_peers = new List<PeerSync>();
    private static uint s_nextUid = 1;   // like the session id, kept for the whole run: a later session's ids never repeat one the server saw die

    /// <summary>What one peer has already seen of each ZDO (data and owner revision).</summary>
    private class PeerSync
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, (uint data, uint owner)> m_seen = new Dictionary<ZDOID, (uint, uint)>();
    }

    public ZDOMan()
    {
        instance = this;
    }

    /// <summary>This process's session id: random, non-zero, fixed for the run.</summary>
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, s_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, s_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);

    /// <summary>Adds every ZDO inside the given zone (see <see cref="ZoneSystem.GetZone"/>) to <paramref name="objects"/>.</summary>
    public void FindObjects(Vector2i sector, List<ZDO> objects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i z = ZoneSystem.GetZone(zdo.GetPosition());
            if (z.x == sector.x && z.y == sector.y) objects.Add(zdo);
        }
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
        m_dead.Add(zdo.m_uid);
        m_destroySendList.Add(zdo.m_uid);
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    // ---- world save ----

    /// <summary>Writes every persistent ZDO.</summary>
    public void SaveAll(ZPackage pkg)
    {
        List<ZDO> keep = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        pkg.Write(keep.Count);
        foreach (ZDO zdo in keep)
        {
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
        }
    }

    /// <summary>Reads what <see cref="SaveAll"/> wrote; the ZDOs keep their ids and belong to this session.</summary>
    public void LoadAll(ZPackage pkg)
    {
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = new ZDO(id, Vector3.zero);
            zdo.Deserialize(pkg);
            zdo.SetOwner(s_sessionID);   // the session that owned it is gone; the server takes it over
            m_objectsByID[id] = zdo;
            if (id.UserID == s_sessionID && id.ID >= s_nextUid) s_nextUid = id.ID + 1;
        }
    }

    // ---- peer sync ----

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(new PeerSync { m_peer = peer });
        peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => RPC_ZDOData(peer, pkg));
    }

    /// <summary>A peer left: on the server its characters go away and its persistent objects pass to the server.</summary>
    internal void RemovePeer(ZNetPeer peer)
    {
        m_peers.RemoveAll(p => p.m_peer == peer);
        if (!ZNet.instance.IsServer() || peer.m_uid == 0L) return;
        foreach (ZDO zdo in GetAllZDOs())
        {
            if (zdo.GetOwner() != peer.m_uid) continue;
            if (zdo.Persistent) zdo.SetOwner(s_sessionID);
            else DestroyZDO(zdo);
        }
    }

    /// <summary>Called each frame by ZNet: sends changed and destroyed ZDOs to every ready peer.</summary>
    internal void Update()
    {
        foreach (PeerSync ps in m_peers)
        {
            if (!ps.m_peer.IsReady()) continue;
            ZPackage pkg = new ZPackage();
            int count = 0;
            ZPackage body = new ZPackage();
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (ps.m_seen.TryGetValue(zdo.m_uid, out var seen) && seen.data == zdo.DataRevision && seen.owner == zdo.OwnerRevision) continue;
                ps.m_seen[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision);
                ZPackage one = new ZPackage();
                zdo.Serialize(one);
                body.Write(zdo.m_uid);
                body.Write(one);
                count++;
            }
            if (count == 0 && m_destroySendList.Count == 0) continue;
            pkg.Write(count);
            pkg.Write(body);
            pkg.Write(m_destroySendList.Count);
            foreach (ZDOID id in m_destroySendList) { pkg.Write(id); ps.m_seen.Remove(id); }
            ps.m_peer.m_rpc.Invoke("ZDOData", pkg);
        }
        m_destroySendList.Clear();
    }

    private void RPC_ZDOData(ZNetPeer peer, ZPackage pkg)
    {
        PeerSync ps = m_peers.Find(p => p.m_peer == peer);
        int count = pkg.ReadInt();
        ZPackage body = pkg.ReadPackage();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = body.ReadZDOID();
            byte[] blob = body.ReadByteArray();
            if (m_dead.Contains(id)) continue;
            ZDO incoming = new ZDO(id, Vector3.zero);
            incoming.Deserialize(new ZPackage(blob));
            ZDO zdo = GetZDO(id);
            if (zdo == null)
            {
                m_objectsByID[id] = zdo = incoming;
                if (id.UserID == s_sessionID && id.ID >= s_nextUid) s_nextUid = id.ID + 1;
            }
            else if (incoming.DataRevision > zdo.DataRevision || incoming.OwnerRevision > zdo.OwnerRevision)
            {
                zdo.Deserialize(new ZPackage(blob));
            }
            else continue;
            // The sender already has this revision; everyone else gets it on the next Update.
            if (ps != null) ps.m_seen[id] = (zdo.DataRevision, zdo.OwnerRevision);
        }
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ZDO zdo = GetZDO(pkg.ReadZDOID());
            if (zdo != null) DestroyZDO(zdo);
        }
    }
}
