// Stand-in for the game's ZNet (the session: server or client, its peers, the world it runs, loading,
// saving and shutting it down) and SyncedList (a list of ids kept in a text file, e.g. the admin list).
// Transport: a server may listen on 127.0.0.1:<port> and clients connect with ZSocketTcp; every socket is
// pumped from Update on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Raised by <see cref="SaveWorld"/> before the world is written.</summary>
    public static event Action WorldSaveStarted;

    // What the next ZNet.Awake sets up (filled by StartServer / Connect).
    private static bool s_server;
    private static bool s_dedicated;
    private static World s_world;
    private static int s_port;
    private static string s_connectHost;
    private static ISocket s_socket;
    private static string s_userId;

    private SyncedList m_adminList;
    private bool m_isServer;
    private bool m_isDedicated;
    private World m_world;
    private long m_worldUID;
    private string m_worldName = "";
    private TcpListener m_listener;
    private int m_hostPort;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZNetPeer m_serverPeer;
    private ZDOID m_characterID = ZDOID.None;

    /// <summary>Stand-in only: starts a server running <paramref name="world"/>. A port above 0 accepts clients on 127.0.0.1;
    /// a dedicated server has no local player.</summary>
    public static ZNet StartServer(World world, int port = 0, bool dedicated = false)
    {
        if (instance != null) throw new InvalidOperationException("a session is already running");
        s_server = true; s_dedicated = dedicated; s_world = world; s_port = port;
        return new GameObject("_ZNet").AddComponent<ZNet>();
    }

    /// <summary>Stand-in only: joins the server listening on 127.0.0.1:<paramref name="port"/>. <paramref name="userId"/>
    /// is this client's platform id (its host name on the server, the id the admin list holds).</summary>
    public static ZNet Connect(string host, int port, string userId = null)
    {
        if (instance != null) throw new InvalidOperationException("a session is already running");
        s_socket = ZSocketTcp.Connect(host, port);   // throws when nobody listens there
        s_server = false; s_dedicated = false; s_world = null; s_port = port; s_connectHost = host;
        s_userId = string.IsNullOrEmpty(userId) ? "user_" + ZDOMan.GetSessionID() : userId;
        return new GameObject("_ZNet").AddComponent<ZNet>();
    }

    private void Awake()
    {
        instance = this;
        m_isServer = s_server;
        m_isDedicated = s_dedicated;
        new ZDOMan();
        new ZRoutedRpc(m_isServer);
        gameObject.AddComponent<ZoneSystem>();
        if (m_isServer)
        {
            m_world = s_world;
            m_worldName = m_world.m_name;
            m_worldUID = m_world.m_uid;
            m_adminList = new SyncedList(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "adminlist.txt"), "the ids of this server's admins, one a line");
            ServerLoadWorld();
            if (s_port > 0) OpenServer(s_port);
        }
        else
        {
            m_serverPeer = new ZNetPeer(s_socket, true);
            s_socket = null;
            m_peers.Add(m_serverPeer);
            m_serverPeer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => RPC_ServerInfo(pkg));
            ZPackage info = new ZPackage();
            info.Write(ZDOMan.GetSessionID());
            info.Write(Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "");
            info.Write(s_userId);
            m_serverPeer.m_rpc.Invoke("PeerInfo", info);
            Log("connecting to " + s_connectHost + ":" + s_port + " as " + s_userId);
        }
    }

    private void OpenServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        m_hostPort = ((IPEndPoint)m_listener.LocalEndpoint).Port;
        Log("listening on 127.0.0.1:" + m_hostPort);
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            ZNetPeer peer = new ZNetPeer(new ZSocketTcp(m_listener.AcceptTcpClient()), false);
            m_peers.Add(peer);
            peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => RPC_PeerInfo(peer, pkg));
            peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => peer.m_characterID = id);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected()) Disconnect(peer);
        }
        if (ZDOMan.instance != null) ZDOMan.instance.Update();
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (zdo != null) peer.m_refPos = zdo.GetPosition();
        }
    }

    // server: a client introduced itself; it is ready once answered.
    private void RPC_PeerInfo(ZNetPeer peer, ZPackage pkg)
    {
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        string userId = pkg.ReadString();
        if (peer.m_socket is ZSocketTcp tcp && !string.IsNullOrEmpty(userId)) tcp.m_hostName = userId;
        ZPackage reply = new ZPackage();
        reply.Write(ZDOMan.GetSessionID());
        reply.Write(m_worldName);
        reply.Write(m_worldUID);
        peer.m_rpc.Invoke("PeerInfo", reply);
        peer.m_handshaken = true;
        ZDOMan.instance.AddPeer(peer);
        ZoneSystem.instance.SendGlobalKeys(peer.m_uid);
        ZRoutedRpc.instance.AddPeer(peer);
        Log("peer " + peer.m_uid + " (" + peer.m_playerName + ", " + userId + ") joined");
    }

    // client: the server answered the introduction.
    private void RPC_ServerInfo(ZPackage pkg)
    {
        m_serverPeer.m_uid = pkg.ReadLong();
        m_worldName = pkg.ReadString();
        m_worldUID = pkg.ReadLong();
        m_serverPeer.m_handshaken = true;
        ZDOMan.instance.AddPeer(m_serverPeer);
        ZRoutedRpc.instance.AddPeer(m_serverPeer);
        if (!m_characterID.IsNone()) m_serverPeer.m_rpc.Invoke("CharacterID", m_characterID);
        Log("joined world '" + m_worldName + "' (UID " + m_worldUID + ")");
    }

    private void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_socket.Close();
        if (ZDOMan.instance != null) ZDOMan.instance.RemovePeer(peer);
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.RemovePeer(peer);
        if (peer == m_serverPeer) { m_serverPeer = null; Log("lost the connection to the server"); }
        else Log("peer " + peer.m_uid + " left");
    }

    /// <summary>The local character's ZDO; a client tells the server, which keeps it as the peer's m_characterID.</summary>
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        ZNetPeer server = GetServerPeer();
        if (server != null) server.m_rpc.Invoke("CharacterID", id);
    }

    /// <summary>Reads the world's ZDOs and global keys from its save (a new world has none). Objects appear on the next ZNetScene update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        string path = m_world.GetDBPath();
        if (!File.Exists(path))
        {
            Log("new world '" + m_world.m_name + "' (UID " + m_world.m_uid + ")");
            return;
        }
        ZPackage pkg = new ZPackage(File.ReadAllBytes(path));
        World.ReadHeader(pkg, out long uid, out _);
        m_world.m_uid = m_worldUID = uid;
        ZoneSystem.instance.Load(pkg);
        ZDOMan.instance.LoadAll(pkg);
        Log("loaded world '" + m_world.m_name + "' (UID " + uid + "): " + ZDOMan.instance.GetAllZDOs().Count + " objects");
    }

    /// <summary>Stand-in for the game's world save: raises <see cref="WorldSaveStarted"/>, then writes the world's file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld()
    {
        if (!m_isServer) return;
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableChanges)) { Log("world not saved: changes are disabled this session"); return; }
        WorldSaveStarted?.Invoke();
        ZPackage pkg = new ZPackage();
        World.WriteHeader(pkg, m_world);
        ZoneSystem.instance.Save(pkg);
        ZDOMan.instance.SaveAll(pkg);
        string path = m_world.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path + ".new", pkg.GetArray());
        File.Move(path + ".new", path, true);
        Log("world saved to " + path);
    }

    /// <summary>Ends the session, saving the world first when <paramref name="save"/> is set (server only).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save && m_isServer) SaveWorld();
        Stop();
    }

    /// <summary>Ends the session without saving the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutdownWithoutSave(bool suspending = false)
    {
        Stop();
    }

    private void Stop()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        m_serverPeer = null;
        if (m_listener != null) { m_listener.Stop(); m_listener = null; }
        if (ZNetScene.instance != null) ZNetScene.instance.Shutdown();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZoneSystem.instance = null;
        if (instance == this) instance = null;
        Object.Destroy(gameObject);
        Log("session ended");
    }

    private void OnDestroy()
    {
        if (instance == this) Stop();
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public int GetHostPort() => m_hostPort;
    public static World GetWorldIfIsHost() => instance != null && instance.m_isServer ? instance.m_world : null;

    /// <summary>Every connection: the clients on a server (never the host itself), the server on a client.</summary>
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public List<ZNetPeer> GetConnectedPeers() => m_peers.FindAll(p => p.IsReady());
    public ZNetPeer GetPeer(long uid) => uid == 0L ? null : m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => !m_isServer && m_serverPeer != null && m_serverPeer.IsReady() ? m_serverPeer : null;
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    private bool ListContainsId(SyncedList list, string id) => list != null && list.Contains(id);

    internal static void Log(string text) => UnityEngine.Debug.Log("[ZNet] " + text);
}

/// <summary>Ids kept one per line in a text file ("//" starts a comment); re-read when the file changes.</summary>
public class SyncedList
{
    private readonly string m_path;
    private readonly List<string> m_list = new List<string>();
    private DateTime m_readTime;

    public SyncedList(string path, string defaultFileComment)
    {
        m_path = path;
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "// " + defaultFileComment + "\n");
        }
        Load();
    }

    private void Load()
    {
        m_list.Clear();
        m_readTime = File.GetLastWriteTimeUtc(m_path);
        foreach (string raw in File.ReadAllLines(m_path))
        {
            string line = raw.Trim();
            if (line.Length > 0 && !line.StartsWith("//")) m_list.Add(line);
        }
    }

    public List<string> GetList()
    {
        if (File.Exists(m_path) && File.GetLastWriteTimeUtc(m_path) != m_readTime) Load();
        return new List<string>(m_list);
    }

    public bool Contains(string s) => GetList().Contains(s);
}
