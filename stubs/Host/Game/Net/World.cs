// Stand-in for the game's World (a world's name, uid and storage), ZoneSystem (only the world's global
// keys, synced to clients, and the 64 m zone grid), SaveSystem (+SaveSystemSessionFlags: save folders
// and session flags), FileHelpers (+FileSource), FileWriter (writes a save, dumping a failed cloud write
// to a local file) and Achievements (whether cheats were ever used).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    private const int c_version = 1;

    public string m_name;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, long uid, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_name = name;
        m_uid = uid;
        m_fileSource = fileSource;
    }

    /// <summary>Stand-in only: the world of that name, with its saved uid when a save exists, else a new uid, which
    /// is written at once to the world's meta file (&lt;name&gt;.fwl), as the game does when it creates a world.</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        World world = new World(name, Utils.GenerateUID(), fileSource);
        string path = world.GetDBPath(), meta = Path.ChangeExtension(path, ".fwl");
        if (File.Exists(path))
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(path));
            ReadHeader(pkg, out world.m_uid, out _);
        }
        else if (File.Exists(meta)) world.m_uid = long.Parse(File.ReadAllText(meta).Trim());
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(meta));
            File.WriteAllText(meta, world.m_uid.ToString());
        }
        return world;
    }

    /// <summary>The world's save: &lt;save root&gt;/worlds/&lt;name&gt;.db.</summary>
    public string GetDBPath() => Path.Combine(SaveSystem.GetWorldsSaveRootPath(m_fileSource), m_name + ".db");

    internal static void WriteHeader(ZPackage pkg, World world)
    {
        pkg.Write(c_version);
        pkg.Write(world.m_uid);
        pkg.Write(world.m_name);
    }

    internal static void ReadHeader(ZPackage pkg, out long uid, out string name)
    {
        int version = pkg.ReadInt();
        if (version != c_version) throw new InvalidDataException("world save version " + version);
        uid = pkg.ReadLong();
        name = pkg.ReadString();
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        ZRoutedRpc.instance.Register<ZPackage>("GlobalKeys", RPC_GlobalKeys);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    /// <summary>Sets a world key: on the server at once (then every client gets the new set), from a client through the server.</summary>
    public void SetGlobalKey(string name)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            if (m_globalKeys.Add(name)) SendGlobalKeys(ZRoutedRpc.Everybody);
        }
        else ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
    }

    private void RPC_SetGlobalKey(long sender, string name)
    {
        if (ZNet.instance.IsServer()) SetGlobalKey(name);
    }

    internal void SendGlobalKeys(long target)
    {
        ZPackage pkg = new ZPackage();
        Save(pkg);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, "GlobalKeys", pkg);
    }

    // client: the server's key set replaces ours.
    private void RPC_GlobalKeys(long sender, ZPackage pkg)
    {
        if (ZNet.instance.IsServer()) return;
        Load(pkg);
    }

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys) pkg.Write(key);
    }

    internal void Load(ZPackage pkg)
    {
        m_globalKeys.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_globalKeys.Add(pkg.ReadString());
    }

    /// <summary>The 64 m zone a point lies in (zone (0,0) is centred on the origin).</summary>
    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
}

[Flags]
public enum SaveSystemSessionFlags
{
    None = 0,
    /// <summary>Nothing of this session may be saved (character or world).</summary>
    DisableChanges = 1,
}

public static class SaveSystem
{
    private static SaveSystemSessionFlags s_sessionFlags;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;

    /// <summary>Stand-in only: turns a session flag on or off.</summary>
    public static void SetSessionFlag(SaveSystemSessionFlags flag, bool on) =>
        s_sessionFlags = on ? s_sessionFlags | flag : s_sessionFlags & ~flag;

    public static string GetWorldsSaveRootPath(FileHelpers.FileSource fileSource) => Path.Combine(Utils.GetSaveDataPath(fileSource), "worlds");
    public static string GetCharactersSaveRootPath(FileHelpers.FileSource fileSource) => Path.Combine(Utils.GetSaveDataPath(fileSource), "characters");
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }

    /// <summary>Stand-in only: makes every write to the Cloud source fail, so it is dumped to a local file instead.</summary>
    public static bool CloudWritesFail;
}

/// <summary>Writes one save file (through a temporary file). A cloud write that fails is dumped to the same path under the local root.</summary>
public class FileWriter
{
    private readonly string m_path;
    private readonly FileHelpers.FileSource m_fileSource;
    private byte[] m_data;

    public FileWriter(string path, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_path = path;
        m_fileSource = fileSource;
    }

    /// <summary>True when the data reached a file (the cloud, or the local dump of a failed cloud write).</summary>
    public bool Write(byte[] data)
    {
        m_data = data;
        if (m_fileSource == FileHelpers.FileSource.Cloud && FileHelpers.CloudWritesFail)
        {
            string relative = Path.GetRelativePath(Utils.GetSaveDataPath(FileHelpers.FileSource.Cloud), m_path);
            DumpCloudWriteToLocalFile(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), relative));
            return true;
        }
        WriteFile(m_path, data);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DumpCloudWriteToLocalFile(string localPath)
    {
        WriteFile(localPath, m_data);
        UnityEngine.Debug.LogWarning("cloud write of " + m_path + " failed; saved locally to " + localPath);
    }

    private static void WriteFile(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path + ".new", data);
        File.Move(path + ".new", path, true);
    }
}

public static class Achievements
{
    private static bool s_cheated;

    public static bool IsCheatedAtAll() => s_cheated;

    /// <summary>Stand-in only: records that a cheat was used (Inventory calls it when a cheated item is added).</summary>
    public static void SetCheated() => s_cheated = true;
}
