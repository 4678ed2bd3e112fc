// Stand-in for the game's connection layer: ISocket (a package pipe), ZSocketTcp (a length-prefixed
// TCP stream on 127.0.0.1), ZRpc (named remote calls over one socket) and ZNetPeer (one connection
// and the player behind it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

/// <summary>A connection that carries whole packages.</summary>
public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    /// <summary>The next complete package received, or null.</summary>
    ZPackage Recv();
    /// <summary>Who is at the other end (the id the admin list holds).</summary>
    string GetHostName();
    int GetHostPort();
    void Close();
}

/// <summary>TCP socket framing each package as an int length then the bytes. Read without blocking, on the main thread.</summary>
public class ZSocketTcp : ISocket
{
    private TcpClient m_client;
    private NetworkStream m_stream;
    private readonly MemoryStream m_in = new MemoryStream();
    private readonly byte[] m_buf = new byte[65536];
    private bool m_closed;
    internal string m_hostName;
    private readonly int m_port;

    public ZSocketTcp(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        IPEndPoint ep = (IPEndPoint)client.Client.RemoteEndPoint;
        m_port = ep.Port;
        m_hostName = ep.Address + ":" + ep.Port;
    }

    /// <summary>Connects to a port on this machine; any address other than 127.0.0.1 is refused.</summary>
    public static ZSocketTcp Connect(string host, int port)
    {
        if (host != "127.0.0.1" && host != "localhost") throw new ArgumentException("only 127.0.0.1 is allowed, not " + host);
        TcpClient c = new TcpClient(AddressFamily.InterNetwork);
        c.Connect(IPAddress.Loopback, port);
        return new ZSocketTcp(c);
    }

    public bool IsConnected() => !m_closed && m_client.Connected;
    public string GetHostName() => m_hostName;
    public int GetHostPort() => m_port;

    public void Send(ZPackage pkg)
    {
        if (!IsConnected()) return;
        byte[] data = pkg.GetArray();
        try
        {
            m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            m_stream.Write(data, 0, data.Length);
        }
        catch (Exception) { Close(); }
    }

    public ZPackage Recv()
    {
        if (!m_closed)
        {
            try
            {
                while (m_client.Available > 0)
                {
                    int n = m_stream.Read(m_buf, 0, Math.Min(m_buf.Length, m_client.Available));
                    if (n <= 0) break;
                    m_in.Position = m_in.Length;
                    m_in.Write(m_buf, 0, n);
                }
                // Readable with nothing to read means the other end closed; what already arrived is still handed out.
                if (m_client.Client.Poll(0, SelectMode.SelectRead) && m_client.Available == 0) Close();
            }
            catch (Exception) { Close(); }
        }
        byte[] all = m_in.GetBuffer();
        if (m_in.Length < 4) return null;
        int len = BitConverter.ToInt32(all, 0);
        if (m_in.Length < 4 + len) return null;
        byte[] frame = new byte[len];
        Array.Copy(all, 4, frame, 0, len);
        byte[] rest = new byte[m_in.Length - 4 - len];
        Array.Copy(all, 4 + len, rest, 0, rest.Length);
        m_in.SetLength(0);
        m_in.Write(rest, 0, rest.Length);
        return new ZPackage(frame);
    }

    public void Close()
    {
        if (m_closed) return;
        m_closed = true;
        try { m_client.Close(); } catch (Exception) { }
    }
}

/// <summary>Named calls over one socket: a package holds the method's hash then its parameters.</summary>
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZPackage>> m_functions = new Dictionary<int, Action<ZPackage>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) =>
        m_functions[name.GetStableHashCode()] = pkg => f(this);

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = pkg => f(this, (T)Deserialize(typeof(T), pkg));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Runs the handlers of every package that has arrived (called by ZNet each frame).</summary>
    internal void Update()
    {
        ZPackage pkg;
        while (m_socket != null && (pkg = m_socket.Recv()) != null)
        {
            int hash = pkg.ReadInt();
            if (!m_functions.TryGetValue(hash, out Action<ZPackage> f)) continue;
            try { f(pkg); }
            catch (Exception e) { ZNet.Log("rpc handler " + hash + " failed: " + e); }
        }
    }

    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                case string[] v: pkg.Write(v.Length); foreach (string s in v) pkg.Write(s); break;
                case null: throw new ArgumentNullException(nameof(parameters), "an RPC parameter is null");
                default: throw new NotSupportedException("RPC parameter type " + p.GetType());
            }
        }
    }

    public static object Deserialize(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(ushort)) return pkg.ReadUShort();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector2i)) return pkg.ReadVector2i();
        if (t == typeof(string[]))
        {
            string[] a = new string[pkg.ReadInt()];
            for (int i = 0; i < a.Length; i++) a[i] = pkg.ReadString();
            return a;
        }
        throw new NotSupportedException("RPC parameter type " + t);
    }
}

/// <summary>One connection: to the server (on a client) or to a client (on the server).</summary>
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public Vector3 m_refPos;
    internal bool m_handshaken;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>The handshake finished and the connection is still open.</summary>
    public bool IsReady() => m_handshaken && m_uid != 0L && m_rpc.IsConnected();
}
