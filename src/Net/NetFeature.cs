using Hoard.Pure;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hoard.Net
{
    /// <summary>
    /// Brings the network side up: routed RPCs are registered per session, the server handler follows
    /// the world store, and the character load, spawn and save hooks feed the client session. A failure
    /// in one hook is reported once and does not stop the others.
    /// </summary>
    internal sealed class NetFeature : IFeature
    {
        public string Name => "Net";
        public bool Core => true;

        // Keys of the failures already reported.
        static readonly HashSet<string> Reported = new();

        public void Init()
        {
            // Tick drives RPC registration, the server handler and the client session. Nothing
            // else polls them.
            Plugin.Tick += Tick;
            Cfg.WardSettingChanged += OnWardSettingChanged;
        }

        // A ward setting changed: the open windows are re-resolved now rather than on their next open.
        static void OnWardSettingChanged(string key)
        {
            try
            {
                ServerHandler.Instance?.SettingChanged();
            }
            catch (Exception ex) { Once("settings", "re-resolving the open windows after " + key + " changed failed: " + Log.Innermost(ex)); }
        }

        public void RegisterPrefabs() { }

        public string Patch(Harmony harmony)
        {
            MethodInfo load;
            MethodInfo spawn;
            MethodInfo capture;
            MethodInfo save;
            // Each installed postfix is recorded so it can be removed by exact method.
            List<(MethodBase, MethodInfo)> applied = new();
            try
            {
                load = Bind.Method(typeof(PlayerProfile), nameof(PlayerProfile.Load), Type.EmptyTypes, typeof(bool));
                spawn = Bind.Method(typeof(Game), "SpawnPlayer", new[] { typeof(Vector3), typeof(bool) }, typeof(Player));
                capture = Bind.Method(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData), new[] { typeof(Player) }, typeof(void));
                save = Bind.Method(typeof(PlayerProfile), nameof(PlayerProfile.Save), Type.EmptyTypes, typeof(bool));
            }
            catch (Exception ex) { return "binding failed: " + Log.Innermost(ex); }
            // All four targets are bound before any patch goes in, so a missing method leaves
            // nothing installed.
            try
            {
                Apply(harmony, applied, load, nameof(LoadPostfix));
                Apply(harmony, applied, spawn, nameof(SpawnPostfix));
                Apply(harmony, applied, capture, nameof(CapturePostfix));
                Apply(harmony, applied, save, nameof(SavePostfix));
            }
            catch (Exception ex)
            {
                // Only this feature's own postfixes are removed, and other patches on the same
                // methods stay. A failing unpatch does not stop the rest.
                foreach ((MethodBase target, MethodInfo p) in applied)
                {
                    try { harmony.Unpatch(target, p); } catch { }
                }
                return "patching failed: " + Log.Innermost(ex);
            }
            Log.Info("net", "transport and reconcile hooks installed");
            // The item-follow hooks are optional. Their failure is only logged and Patch still
            // succeeds.
            string noted = ItemSuccessors.Patch(harmony);
            if (noted == null)
            {
                Log.Info("net", "item-follow hooks installed (ItemData.Clone, InventoryGui.DoCrafting)");
            }
            else
            {
                Log.Warn("net", "item-follow hooks unavailable (" + noted + "): an item Hoard gave that is moved or upgraded before the next save counts as gone");
            }
            // Also optional: without this hook a failed cloud write is not told apart from a saved
            // one.
            try
            {
                MethodInfo dump = Bind.Method(typeof(FileWriter), "DumpCloudWriteToLocalFile", new[] { typeof(string) }, typeof(void));
                harmony.Patch(dump, prefix: new HarmonyMethod(AccessTools.Method(typeof(NetFeature), nameof(CloudDumpPrefix))));
                Log.Info("net", "failed-cloud-save hook installed (FileWriter.DumpCloudWriteToLocalFile)");
            }
            catch (Exception ex) { Log.Warn("net", "the failed-cloud-save hook is unavailable (" + Log.Innermost(ex) + "): a character save whose cloud write fails still counts as saved"); }
            return null;
        }

        // Before the game dumps a save it could not place in the cloud to a local file.
        static void CloudDumpPrefix()
        {
            try { ClientSession.OnCloudWriteDumped(); }
            catch (Exception ex) { Once("dump", "tracking a failed cloud save failed: " + Log.Innermost(ex)); }
        }

        // 'applied' keeps what already went in, so a failure further along can still be taken back
        // out whole.
        static void Apply(Harmony h, List<(MethodBase, MethodInfo)> applied, MethodInfo original, string postfix)
        {
            MethodInfo p = AccessTools.Method(typeof(NetFeature), postfix) ?? throw new MissingMethodException(nameof(NetFeature) + "." + postfix);
            h.Patch(original, postfix: new HarmonyMethod(p));
            applied.Add((original, p));
        }

        // == PlayerProfile.Load == only a successful load is passed on.
        static void LoadPostfix(PlayerProfile __instance, bool __result)
        {
            if (__result) ClientSession.OnProfileLoaded(__instance);
        }

        // == PlayerProfile.SavePlayerData == the character's data was just captured into the profile.
        static void CapturePostfix(PlayerProfile __instance, Player player)
        {
            try { ClientSession.OnCaptured(__instance, player); }
            catch (Exception ex) { Once("capture", "tracking a character save failed: " + Log.Innermost(ex)); }
        }

        // == PlayerProfile.Save == the profile was written, with the result of the write.
        static void SavePostfix(PlayerProfile __instance, bool __result)
        {
            try { ClientSession.OnSaveReturned(__instance, __result); }
            catch (Exception ex) { Once("save", "tracking a character save failed: " + Log.Innermost(ex)); }
        }

        // == Game.SpawnPlayer == the character and the world are both in place.
        static void SpawnPostfix(Game __instance)
        {
            try { ClientSession.OnSpawned(__instance); }
            catch (Exception ex) { Once("spawn", "starting the Hoard session at spawn failed: " + Log.Innermost(ex)); }
        }

        // == Plugin.Tick ==
        static void Tick()
        {
            try { Rpc.EnsureRegistered(); }
            catch (Exception ex) { Once("register", "routed RPC registration failed: " + Log.Innermost(ex)); }
            // Each step has its own try so one failure does not skip the others. Registration runs
            // first because replies are dropped while the current session is not registered.
            try { ServerTick(); }
            catch (Exception ex) { Once("server", "server tick failed: " + Log.Innermost(ex)); }
            // A dedicated server has no local character. With no network at all the client session
            // still ticks.
            try { if (ZNet.instance == null || !ZNet.instance.IsDedicated()) ClientSession.Tick(); }
            catch (Exception ex) { Once("client", "client tick failed: " + Log.Innermost(ex)); }
        }

        // The handler follows the server's store instance: a new store gets a new handler, a closed
        // store none.
        static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                // No network or not the server: clients never keep a handler.
                ServerHandler.Instance = null;
                return;
            }
            Store.WorldStore live = Store.WorldStore.Instance;
            ServerHandler h = ServerHandler.Instance;
            if (live == null)
            {
                if (h != null) { ServerHandler.Instance = null; Log.Info("net", "the world store closed; Hoard requests are refused until it loads again"); }
            }
            else if (h == null || !ReferenceEquals(h.Store, live))
            {
                ServerHandler.Instance = h = new ServerHandler(live, new RoutedSink());
                Log.Info("net", "serving Hoard requests");
            }
            // Held messages are still processed with no handler, so they get refused instead of
            // waiting.
            Rpc.ServerTick();
            h?.Poll();
        }

        // Each kind of failure is logged once, not on every tick.
        static void Once(string key, string msg)
        {
            // HashSet.Add is false for a key already present, so repeats are silent.
            if (Reported.Add(key)) Log.Error("net", msg + " (reported once)");
        }
    }
}
