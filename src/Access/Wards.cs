using System;
using System.Collections.Generic;
using Hoard.Net;
using Hoard.Pure;
using UnityEngine;

namespace Hoard.Access
{
    /// <summary>
    /// The game side of the ward rules: reads the world's wards out of their ZDOs (so the server sees
    /// every ward, loaded near a player or not) into <see cref="WardInfo"/>, per 64 m zone, and hands
    /// them to the Pure decisions (StoreChoice, WardLook). Zone scans are cached for a second.
    /// </summary>
    internal static class Wards
    {
        const double ScanPeriod = 1.0;
        /// <summary>ZDO key of a ward's radius override (float; absent = the prefab's).</summary>
        const string RadiusKey = "radius";

        static readonly WardLook Look = new WardLook(ScanZone, Clock, ScanPeriod);
        /// <summary>Uncached, for the one-off admin search.</summary>
        static readonly WardLook Fresh = new WardLook(ScanZone, Clock, 0.0);

        /// <summary>Prefab hash to its ward component; null for a prefab that is no ward.</summary>
        static readonly Dictionary<int, PrivateArea> Prefabs = new Dictionary<int, PrivateArea>();
        static readonly List<ZDO> Zdos = new List<ZDO>();
        static ZDOMan _world;
        static ZNetScene _scene;
        static int _sceneCount = -1;
        static float _largestPrefabRadius;
        static bool _overrideSeen;

        static double Clock() => Time.realtimeSinceStartup;

        /// <summary>The store a request at <paramref name="pos"/> lands in (server).</summary>
        public static StoreChoice.Choice Target(Vector3 pos, long playerId, Func<StoreBinding, StoreLookup?> storeFor, WardSettings settings)
        {
            return StoreChoice.Resolve(Look.Around(pos.x, pos.z, Ring(settings)), pos.x, pos.z, playerId, storeFor, settings);
        }

        /// <summary>Live, Off or Orphan for a ward key; throws when the world can't be read.</summary>
        public static WardState StateOf(WardKey key) => StateOf(key, Look);

        /// <summary>The same, uncached, for the admin: a ward just removed or switched off shows so at once.</summary>
        public static WardState FreshStateOf(WardKey key) => StateOf(key, Fresh);

        static WardState StateOf(WardKey key, WardLook look)
        {
            float x = key.Qx * WardKey.Quantum, z = key.Qz * WardKey.Quantum;
            // The ward stands at its key's position, so its own zone and the ring around it suffice.
            return StoreChoice.StateOf(key, look.Around(x, z, 1));
        }

        /// <summary>The nearest ward covering <paramref name="pos"/> that has no store yet (admin reattach).</summary>
        public static WardInfo? NearestStorelessAt(Vector3 pos, Func<StoreBinding, StoreLookup?> storeFor, WardSettings settings)
        {
            return StoreChoice.NearestStoreless(Fresh.Around(pos.x, pos.z, Ring(settings)), pos.x, pos.z, storeFor, settings);
        }

        /// <summary>What this client sees at <paramref name="pos"/> and the tier to show, from the server's stores table.</summary>
        public static (StoreChoice.Choice choice, int tier) ClientChoice(Vector3 pos)
        {
            Player me = Player.m_localPlayer;
            return ClientResolve(pos, me != null ? me.GetPlayerID() : 0L);
        }

        /// <summary>The client's guess before asking the server: the choice and its refusal (null when none).</summary>
        public static (StoreChoice.Choice choice, string refusal) ClientPreCheck(Vector3 pos, long playerId)
        {
            StoreChoice.Choice c = ClientResolve(pos, playerId).choice;
            return (c, c.Refused);
        }

        /// <summary>
        /// After a refusal: with <paramref name="rescan"/>, forgets the cached zones so the next look
        /// (hover, deposit token) reads the wards afresh, then checks again.
        /// </summary>
        public static (StoreChoice.Choice choice, string refusal) ClientPreCheck(Vector3 pos, bool rescan)
        {
            if (rescan) Look.Clear();
            Player me = Player.m_localPlayer;
            return ClientPreCheck(pos, me != null ? me.GetPlayerID() : 0L);
        }

        /// <summary>The ward scan's upkeep: a new world or new prefabs drop what was cached.</summary>
        public static void Tick()
        {
            if (ZDOMan.instance != _world)
            {
                _world = ZDOMan.instance;
                _overrideSeen = false;
                Look.Clear();
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != _scene || (scene != null && scene.m_prefabs.Count != _sceneCount)) { LearnPrefabs(); Look.Clear(); }
        }

        static (StoreChoice.Choice choice, int tier) ClientResolve(Vector3 pos, long viewer)
        {
            WardSettings s = Cfg.WardSettingsNow();
            try { return Look.Resolve(pos.x, pos.z, Ring(s), viewer, ClientSession.StoreTable, s); }
            catch (InvalidOperationException)
            {
                // No world to read: nothing can be opened.
                return (new StoreChoice.Choice { Kind = ViewKind.NoWard, Refused = StoreChoice.Refusal.Unavailable }, 0);
            }
        }

        // How many zone rings can hold a ward that reaches the position.
        static int Ring(WardSettings s)
        {
            if (_sceneCount < 0) LearnPrefabs();
            return WardRadius.Ring(StoreChoice.LargestRadius(s, _largestPrefabRadius, _overrideSeen));
        }

        // Every ward prefab the scene knows, and the largest radius among them.
        static void LearnPrefabs()
        {
            _scene = ZNetScene.instance;
            Prefabs.Clear();
            _largestPrefabRadius = 0f;
            _sceneCount = _scene != null ? _scene.m_prefabs.Count : -1;
            if (_scene == null) return;
            foreach (GameObject p in _scene.m_prefabs)
            {
                PrivateArea area = p != null ? p.GetComponent<PrivateArea>() : null;
                if (area == null) continue;
                Prefabs[p.name.GetStableHashCode()] = area;
                _largestPrefabRadius = Math.Max(_largestPrefabRadius, area.m_radius);
            }
        }

        static IReadOnlyList<WardInfo> ScanZone(int col, int row)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null) throw new InvalidOperationException("no world objects to read wards from");
            if (_sceneCount < 0) LearnPrefabs();
            var found = new List<WardInfo>();
            Zdos.Clear();
            man.FindObjects(new Vector2i(col, row), Zdos);
            foreach (ZDO zdo in Zdos)
            {
                if (!Prefabs.TryGetValue(zdo.GetPrefab(), out PrivateArea area)) continue;
                found.Add(Read(zdo, area));
            }
            return found;
        }

        // One ward as the ZDO has it; the prefab gives the default radius.
        static WardInfo Read(ZDO zdo, PrivateArea area)
        {
            Vector3 p = zdo.GetPosition();
            float zdoRadius = zdo.GetFloat(RadiusKey, 0f);
            if (zdoRadius > 0f) _overrideSeen = true;
            int n = zdo.GetInt(ZDOVars.s_permitted, 0);
            var permitted = new long[Math.Max(0, n)];
            for (int i = 0; i < permitted.Length; i++) permitted[i] = zdo.GetLong("pu_id" + i, 0L);
            return new WardInfo
            {
                X = p.x, Y = p.y, Z = p.z,
                // The ward's own reach (WardRule); store coverage applies WardRange on top (WardRadius.Of).
                Radius = WardRadius.Of(0f, zdoRadius, area.m_radius),
                Enabled = zdo.GetBool(ZDOVars.s_enabled, false),
                Creator = zdo.GetLong(ZDOVars.s_creator, 0L),
                CreatorName = zdo.GetString(ZDOVars.s_creatorName, ""),
                Permitted = permitted,
                Prefab = zdo.GetPrefab(),
                PlayerWard = area.GetComponent<Piece>() != null,
                PrefabRadius = area.m_radius,
                ZdoRadius = zdoRadius,
            };
        }
    }
}
