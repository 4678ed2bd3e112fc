/*
 * Ties the per-world store to the game's lifecycle. Init binds fsync and the item codec. Patch
 * installs the ZNet hooks and subscribes to the world-save event. When a server load runs, the
 * postfix closes any earlier store, records the main thread, opens a WorldStore under the world's
 * save root and registers Poll on the plugin Tick; a shutdown closes the store and unregisters
 * Poll. The open store lives in WorldStore.Instance, and each hook catches exceptions and logs
 * them.
 */
using System;
using System.Reflection;
using System.Threading;
using Hoard.Items;
using Hoard.Pure;
using HarmonyLib;
using UnityEngine;

namespace Hoard.Store
{
    /// <summary>
    /// The persistence Feature and its world-lifecycle hooks.
    /// <para>Hooks: <c>ZNet.ServerLoadWorld</c> (opens one store per world),
    /// <c>ZNet.WorldSaveStarted</c> (tells the store the world is being saved), <c>ZNet.Shutdown(bool)</c>
    /// (closes the store, passing whether the world was saved), <c>ZNet.ShutdownWithoutSave(bool)</c>
    /// (closes the store as unsaved). The store is polled on the plugin's main-thread Tick.</para>
    /// </summary>
    internal sealed class StoreFeature : IFeature
    {
        public string Name { get { return "Store"; } }
        public bool Core { get { return true; } }

        public void Init()
        {
            // The Harmony callbacks are static, so the instance is kept here for Health.Fail to
            // report against.
            _self = this;
            DiskFileSystem.BindFsync();
            ItemCodec.BindOnce(); // before any deposit can need a payload
        }

        public void RegisterPrefabs() { }

        /// <summary>
        /// Returns null on success or an error message. All three methods are bound before any
        /// patch is applied, so a missing method leaves nothing patched and the save event
        /// unsubscribed.
        /// </summary>
        public string Patch(Harmony harmony)
        {
            try
            {
                MethodInfo load = Bind.Method(typeof(ZNet), "ServerLoadWorld", Type.EmptyTypes, typeof(void), false);
                MethodInfo shutdown = Bind.Method(typeof(ZNet), "Shutdown", new[] { typeof(bool) }, typeof(void), false);
                MethodInfo shutdownNoSave = Bind.Method(typeof(ZNet), "ShutdownWithoutSave", new[] { typeof(bool) }, typeof(void), false);
                harmony.Patch(load, null, new HarmonyMethod(typeof(StoreFeature), "LoadPostfix"));
                harmony.Patch(shutdown, prefix: new HarmonyMethod(typeof(StoreFeature), "ShutdownPrefix"));
                harmony.Patch(shutdownNoSave, prefix: new HarmonyMethod(typeof(StoreFeature), "ShutdownWithoutSavePrefix"));
            }
            catch (Exception e) { return "store hooks: " + Log.Innermost(e); }
            ZNet.WorldSaveStarted += OnWorldSaveStarted;
            return null;
        }

        internal static int LoadCalls;
        /// <summary>
        /// -1 means no server load has run yet; these values only feed the load log line and
        /// diagnostics.
        /// </summary>
        internal static int PeersAtLoad = -1;
        internal static int HostPortAtLoad = -1;
        internal static string LoadError = "";
        private static StoreFeature _self;

        // Never let an exception leave a Harmony patch: a store failure must not abort the game's
        // own world load.
        private static void LoadPostfix(ZNet __instance)
        {
            // Only a server opens a store, and LoadCalls counts only server loads.
            if (__instance == null || !__instance.IsServer()) return;
            LoadCalls++;
            try
            {
                PeersAtLoad = __instance.GetConnectedPeers().Count;
                HostPortAtLoad = __instance.GetHostPort();
                World world = ZNet.GetWorldIfIsHost();
                if (world == null) throw new InvalidOperationException("ZNet.GetWorldIfIsHost() returned no world");
                // A store left from an earlier load is closed as unsaved before it is replaced, so
                // it is not left open beside the new one.
                if (WorldStore.Instance != null) { WorldStore.Instance.Close(false); WorldStore.Instance = null; }
                // The thread that runs the load becomes the one whose writes DiskFileSystem
                // counts.
                DiskFileSystem.MainThreadId = Thread.CurrentThread.ManagedThreadId;
                string root = SaveSystem.GetWorldsSaveRootPath(world.m_fileSource);
                Log.Info("store", "load hook ZNet.ServerLoadWorld (call " + LoadCalls + "): world '" + world.m_name + "' (UID " + world.m_uid + "), " + PeersAtLoad + " peer(s) connected, host socket " + (HostPortAtLoad == 0 ? "not open yet" : "already open (locations were generated)") + "; peers are accepted only from ZNet's first Update, after this");
                WorldStore.Instance = WorldStore.Open(root, world.m_name, world.m_uid);
                // Removing before adding keeps a single Poll subscription when the world loads
                // more than once.
                Plugin.Tick -= Poll;
                Plugin.Tick += Poll;
            }
            catch (Exception e)
            {
                LoadError = Log.Innermost(e);
                // With Instance null, the Poll, save and shutdown handlers all return without
                // doing anything.
                WorldStore.Instance = null;
                if (_self != null) Health.Fail(_self, "the world store didn't load: " + LoadError);
                else Log.Error("store", "the world store didn't load: " + LoadError);
            }
        }

        private static void ShutdownPrefix(ZNet __instance, bool save)
        {
            Shutdown(__instance, save);
        }

        private static void ShutdownWithoutSavePrefix(ZNet __instance, bool suspending)
        {
            // The suspending flag is ignored; this path always closes the store as unsaved.
            Shutdown(__instance, false);
        }

        private static void Shutdown(ZNet zn, bool worldSaved)
        {
            WorldStore ws = WorldStore.Instance;
            if (ws == null || zn == null || !zn.IsServer()) return;
            try { ws.Close(worldSaved); }
            catch (Exception e) { Log.Error("store", "closing the store threw " + Log.Innermost(e) + "; the journal still holds every acknowledged change"); }
            // The store is cleared and Poll unhooked even when Close threw, so no later call
            // reaches a half-closed store.
            WorldStore.Instance = null;
            Plugin.Tick -= Poll;
        }

        private static void OnWorldSaveStarted()
        {
            WorldStore ws = WorldStore.Instance;
            // Runs only on a server with an open store.
            if (ws == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try { ws.WorldSaved(); }
            catch (Exception e) { Log.Error("store", "world-save snapshot threw " + Log.Innermost(e)); }
        }

        private static void Poll()
        {
            WorldStore ws = WorldStore.Instance;
            if (ws == null) return;
            try { ws.Poll(); }
            catch (Exception e) { Log.Error("store", "poll threw " + Log.Innermost(e)); }
        }
    }
}
