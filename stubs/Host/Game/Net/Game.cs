// Stand-in for the game's Game (the play session of the local character: its profile, spawning the
// player, saving the character, leaving) and PlayerProfile (a character file
// <save root>/characters/<name>.fch: player id, name, logout position, inventory and custom data).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    // The character the next Game plays (the character screen's choice).
    private static string s_profileName;
    private static FileHelpers.FileSource s_profileSource = FileHelpers.FileSource.Local;

    private PlayerProfile m_playerProfile;

    /// <summary>Stand-in only: chooses the character the next Game loads (null: none, e.g. a dedicated server).</summary>
    public static void SetProfile(string name, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        s_profileName = name;
        s_profileSource = fileSource;
    }

    private void Awake()
    {
        instance = this;
        if (string.IsNullOrEmpty(s_profileName)) return;
        m_playerProfile = new PlayerProfile(s_profileName, s_profileSource);
        // A character without a file yet is created first, as the character screen does.
        if (!File.Exists(m_playerProfile.GetPath())) m_playerProfile.Save();
        m_playerProfile.Load();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Captures the local player into the profile, then writes the profile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint, bool logoutTimer)
    {
        if (m_playerProfile == null) return;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            m_playerProfile.SavePlayerData(player);
            if (setLogoutPoint) m_playerProfile.SetLogoutPoint(player.transform.position);
        }
        m_playerProfile.Save();
    }

    /// <summary>Creates the local player from the "Player" prefab, fills it from the profile and
    /// publishes its identity in its ZDO (the session's character).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer(Vector3 spawnPoint, bool spawnValkyrie)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player") ?? throw new InvalidOperationException("no Player prefab");
        GameObject go = ZNetScene.instance.Create(prefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.GetZDO().Persistent = false;   // a character is not part of the world save
            if (ZNet.instance != null) ZNet.instance.SetCharacterID(view.GetZDO().m_uid);
        }
        return player;
    }

    /// <summary>Stand-in only: leaves the world - saves the character (when <paramref name="save"/>), removes
    /// the player and ends the network session (saving the world on a server).</summary>
    public void Logout(bool save = true)
    {
        if (save && Player.m_localPlayer != null) SavePlayerProfile(true, false);
        if (Player.m_localPlayer != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
        if (ZNet.instance == null) return;
        if (save) ZNet.instance.Shutdown(true);
        else ZNet.instance.ShutdownWithoutSave(false);
    }
}

public class PlayerProfile
{
    private const int c_version = 1;

    /// <summary>When set, cheated items do not taint what they are merged into.</summary>
    public static bool s_bypassCheatChecks;

    public FileHelpers.FileSource m_fileSource;
    private readonly string m_filename;
    private long m_playerID;
    private string m_playerName;
    private bool m_haveLogoutPoint;
    private Vector3 m_logoutPoint;
    // The captured character: inventory then custom data (null until the first capture).
    private byte[] m_playerData;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename;
        m_playerName = filename;
        m_fileSource = fileSource;
        m_playerID = Utils.GenerateUID();
    }

    public string GetPath() => Path.Combine(SaveSystem.GetCharactersSaveRootPath(m_fileSource), m_filename + ".fch");
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public bool HaveLogoutPoint() => m_haveLogoutPoint;
    public Vector3 GetLogoutPoint() => m_logoutPoint;
    public void SetLogoutPoint(Vector3 point) { m_haveLogoutPoint = true; m_logoutPoint = point; }

    /// <summary>Reads the character file. False when it is missing or unreadable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        string path = GetPath();
        if (!File.Exists(path)) return false;
        try
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(path));
            int version = pkg.ReadInt();
            if (version != c_version) throw new InvalidDataException("character file version " + version);
            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            bool haveLogout = pkg.ReadBool();
            Vector3 logout = pkg.ReadVector3();
            byte[] data = pkg.ReadBool() ? pkg.ReadByteArray() : null;
            m_playerID = id; m_playerName = name; m_haveLogoutPoint = haveLogout; m_logoutPoint = logout; m_playerData = data;
            return true;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("failed to load character " + path + ": " + e.Message);
            return false;
        }
    }

    /// <summary>Writes the character file. False when saving is disabled this session.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableChanges)) return false;
        ZPackage pkg = new ZPackage();
        pkg.Write(c_version);
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_haveLogoutPoint);
        pkg.Write(m_logoutPoint);
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        return new FileWriter(GetPath(), m_fileSource).Write(pkg.GetArray());
    }

    /// <summary>Captures the player's inventory and custom data into the profile (written by the next Save).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        ZPackage inv = new ZPackage();
        player.GetInventory().Save(inv);
        pkg.Write(inv);
        pkg.Write(player.m_customData.Count);
        foreach (KeyValuePair<string, string> kv in player.m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives the player this character's identity, inventory and custom data.</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData == null) return;
        ZPackage pkg = new ZPackage(m_playerData);
        player.GetInventory().Load(pkg.ReadPackage());
        player.m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) player.m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}
