// Stand-in for the game's ZRoutedRpc: calls addressed to a session id (or to everybody, or to one ZDO's
// view), routed through the server. A call aimed at this process's own session runs here at once.
using System;
using System.Collections.Generic;

/// <summary>
/// Method names are hashed with GetStableHashCode into a handler table. An outgoing call is
/// numbered from the session id plus a running counter. Route then runs it here through Handle,
/// sends it to the server peer under the "RoutedRPC" registration, or, on the server, forwards it
/// to the target peer or to every ready peer except the one it came from. Handle rewinds the
/// parameter package and passes it to a registered function or, for a ZDO target, to the view found
/// for it. Any exception is logged.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>Target id meaning every session.</summary>
    public static long Everybody = 0L;

    /// <summary>Raised with the peer's session id when a peer finished joining.</summary>
    public Action<long> m_onNewPeer;

    private readonly bool m_server;
    private readonly long m_id;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private long m_rpcMsgID = 1;

    /// <summary>One routed call on the wire.</summary>
    private class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters;

        public ZPackage Serialize()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO); pkg.Write(m_methodHash); pkg.Write(m_parameters);
            return pkg;
        }

        public static RoutedRPCData Deserialize(ZPackage pkg) => new RoutedRPCData
        {
            m_msgID = pkg.ReadLong(), m_senderPeerID = pkg.ReadLong(), m_targetPeerID = pkg.ReadLong(),
            m_targetZDO = pkg.ReadZDOID(), m_methodHash = pkg.ReadInt(), m_parameters = pkg.ReadPackage()
        };
    }

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
        m_id = ZDOMan.GetSessionID();
    }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => RPC_RoutedRPC(peer, pkg));
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    internal void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.Deserialize(typeof(T), pkg));

    /// <summary>The server's session id (this session on the server).</summary>
    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : 0L;
    }

    /// <summary>Calls <paramref name="methodName"/> on the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Calls a method on one session (or <see cref="Everybody"/>); with a ZDO, on that object's view there.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZPackage args = new ZPackage();
        ZRpc.Serialize(parameters, args);
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++, m_senderPeerID = m_id, m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode(), m_parameters = args
        };
        Route(data, null);
    }

    private void RPC_RoutedRPC(ZNetPeer from, ZPackage pkg)
    {
        RoutedRPCData data = RoutedRPCData.Deserialize(pkg);
        // The server vouches for the sender: a client cannot claim another session's id.
        if (m_server) data.m_senderPeerID = from.m_uid;
        Route(data, from);
    }

    private void Route(RoutedRPCData data, ZNetPeer from)
    {
        if (m_server)
        {
            if (data.m_targetPeerID == Everybody)
            {
                foreach (ZNetPeer p in m_peers.ToArray())
                    if (p != from && p.IsReady()) p.m_rpc.Invoke("RoutedRPC", data.Serialize());
                Handle(data);
            }
            else if (data.m_targetPeerID == m_id) Handle(data);
            else
            {
                ZNetPeer p = m_peers.Find(x => x.m_uid == data.m_targetPeerID);
                if (p != null && p.IsReady()) p.m_rpc.Invoke("RoutedRPC", data.Serialize());
            }
        }
        else if (from != null || data.m_targetPeerID == m_id) Handle(data);
        else
        {
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server != null) server.m_rpc.Invoke("RoutedRPC", data.Serialize());
            if (data.m_targetPeerID == Everybody) Handle(data);
        }
    }

    private void Handle(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        try
        {
            if (data.m_targetZDO.IsNone())
            {
                if (m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> f)) f(data.m_senderPeerID, data.m_parameters);
            }
            else
            {
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
                if (view != null) view.HandleRoutedRPC(data.m_senderPeerID, data.m_methodHash, data.m_parameters);
            }
        }
        catch (Exception e) { ZNet.Log("routed rpc " + data.m_methodHash + " failed: " + e); }
    }
}
