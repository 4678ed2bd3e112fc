// Stand-in for the game's ZNetScene (the prefab registry and the map between ZDOs and their live
// objects) and ZNetView (the component that ties one object to its ZDO, and carries its per-object RPCs).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    // ZDOs that have had an object this session; an object destroyed without the scene is not brought back.
    private readonly HashSet<ZDO> m_seen = new HashSet<ZDO>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    /// <summary>Makes a new networked object: a ZDO for it, then the clone, bound to the ZDO before its Awake runs.</summary>
    public GameObject Create(GameObject prefab, Vector3 pos, Quaternion rot)
    {
        ZNetView view = prefab.GetComponent<ZNetView>();
        if (view == null || ZDOMan.instance == null) return Instantiate(prefab, pos, rot);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, GetPrefabHash(prefab));
        zdo.Persistent = view.m_persistent;
        zdo.SetRotation(rot);
        return CreateObject(zdo);
    }

    /// <summary>The live object of a ZDO (made from its prefab), or null when the prefab is unknown.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        m_seen.Add(zdo);
        GameObject go;
        ZNetView.m_initZDO = zdo;
        try { go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() == null) view.SetZDO(zdo);   // a clone that did not wake up yet
        return go;
    }

    /// <summary>Creates the object of every ZDO that has none yet (loaded from the save or received from a peer).</summary>
    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            if (!m_seen.Contains(zdo) && GetPrefab(zdo.GetPrefab()) != null) CreateObject(zdo);
    }

    /// <summary>Destroys a networked object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public ZNetView FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
        m_seen.Add(zdo);
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view)) m_instances.Remove(zdo);
    }

    /// <summary>A ZDO went away (here or on a peer): its object goes too.</summary>
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }

    /// <summary>Destroys every networked object (the session ended); the prefabs stay.</summary>
    public void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view == null) continue;
            view.ResetZDO();
            Object.DestroyImmediate(view.gameObject);
        }
        m_instances.Clear();
        m_seen.Clear();
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        CreateObjects();
        // Stand-in for the transform sync: an owner writes its object's position to the ZDO, others follow it.
        foreach (KeyValuePair<ZDO, ZNetView> kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (kv.Value == null) { m_instances.Remove(kv.Key); continue; }
            if (kv.Key.IsOwner()) kv.Key.SetPosition(kv.Value.transform.position);
            else kv.Value.transform.position = kv.Key.GetPosition();
        }
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene around Instantiate so the new view binds to that ZDO in Awake.</summary>
    public static ZDO m_initZDO;

    /// <summary>Whether the object is saved with the world.</summary>
    public bool m_persistent;

    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        if (m_zdo != null) return;
        if (m_initZDO != null)
        {
            ZDO zdo = m_initZDO;
            m_initZDO = null;
            SetZDO(zdo);
        }
        else if (ZDOMan.instance != null && ZNetScene.instance != null)
        {
            // Placed without ZNetScene.Create: it still becomes a networked object of its own.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            zdo.Persistent = m_persistent;
            zdo.SetRotation(transform.rotation);
            SetZDO(zdo);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
        m_zdo = null;
    }

    internal void SetZDO(ZDO zdo)
    {
        m_zdo = zdo;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.Deserialize(typeof(T), pkg));

    /// <summary>Calls a registered method of this object on the session that owns it.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        long owner = m_zdo.HasOwner() ? m_zdo.GetOwner() : ZRoutedRpc.instance.GetServerPeerID();
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int methodHash, ZPackage parameters)
    {
        if (m_functions.TryGetValue(methodHash, out Action<long, ZPackage> f)) f(sender, parameters);
    }
}
