using System;
using BepInEx;
using HarmonyLib;
using Hoard.EpicLoot;
using Hoard.Net;
using Hoard.Pieces;
using Hoard.Store;
using Hoard.UI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Hoard;

/// <summary>
/// Plugin entry: initialises every feature, registers their prefabs once vanilla prefabs are
/// available, applies their patches and polls the config on a configurable period.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency(CcsGuid, "1.0.9")]
[BepInDependency(EpicLootGuid, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "helix.hoard";
    public const string PluginName = "Hoard";
    public const string PluginVersion = "1.1.2";
    public const string CcsGuid = "_shudnal.ConditionalConfigSync";
    public const string EpicLootGuid = "randyknapp.mods.epicloot";

    // Raised every frame from Update; a handler that throws is removed.
    internal static event Action Tick;

    // Prefabs are registered only on the first OnVanillaPrefabsAvailable.
    private bool _prefabsDone;

    // Every feature, in the order its init, prefab and patch stages run.
    internal static readonly IFeature[] Features =
    {
        new BridgeFeature(),
        new StoreFeature(),
        new NetFeature(),
        new VaultFeature(),
        new RuneCacheFeature(),
        new TierFeature(),
        new UiFeature(),
        new ShelfViewFeature(),
        new Admin.AdminFeature(),
    };

    internal static Harmony Harmony;
    internal static Plugin Instance;

    private void Awake()
    {
        Instance = this;
        // Log goes first so every later step can report. Cfg is bound before the start line, which
        // reads Cfg.Summary.
        Log.Init(Logger);
        Cfg.Init(Config);
        Loc.Register();
        // Run catches each feature separately, so one failing Init leaves the rest to initialise
        // in array order.
        foreach (var f in Features) { Run(f, "init", f.Init); }
        // Subscribed only after every Init has run, so prefab registration never comes before a
        // feature's init.
        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        // One line carrying what matters for a bug report.
        Log.Info("start", PluginName + " " + PluginVersion + ": " + Cfg.Summary());
    }

    /// <summary>A feature whose patching fails or throws is reported to Health by name, and the
    /// rest keep running.</summary>
    private void Start()
    {
        // Patching waits for Start, after every feature's Init in Awake.
        Harmony = new Harmony(PluginGuid);
        foreach (var f in Features)
        {
            string failure;
            try { failure = f.Patch(Harmony); }
            catch (Exception ex) { failure = "patching threw " + Log.Innermost(ex); }
            // Patch returns null when installed, or otherwise a reason the feature is off.
            if (failure != null) { Health.Fail(f, failure); }
        }
        Log.Info("patch", Health.Failures.Count == 0
            ? "all " + Features.Length + " features installed"
            : Health.Failures.Count + " feature(s) off: "
              + string.Join("; ", Health.Failures.ToArray()));
        // A changed period restarts the timer at once.
        Cfg.ConfigReloadSeconds.SettingChanged +=
            (_, _) => ScheduleReload();
        ScheduleReload();
    }

    private void Update()
    {
        // The loop works on one snapshot of the handlers, so removing a throwing one mid-loop does
        // not disturb it.
        var tick = Tick;
        if (tick == null) { return; }
        foreach (Action a in tick.GetInvocationList())
        {
            try { a(); }
            catch (Exception ex)
            {
                // A throwing subscriber would stop everyone's pollers for the rest of the
                // session; drop it instead.
                Tick -= a;
                Log.Error(area: "tick", msg: a.Method.DeclaringType?.Name+"."+a.Method.Name
                    + " threw " + Log.Innermost(ex) + "; that handler is removed");
            }
        }
    }

    /// <summary>Registers every feature's prefabs once, when the vanilla prefabs are
    /// available.</summary>
    private void OnVanillaPrefabs()
    {
        // The flag and the unsubscribe together keep registration to one pass even if the event
        // fires again.
        if (_prefabsDone) { return; }
        _prefabsDone = true;
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
        foreach (var f in Features) { Run(f, "prefabs", f.RegisterPrefabs); }
    }

    /// <summary>Runs one stage of a feature; a throw is reported to Health so one feature cannot
    /// take the others down.</summary>
    private static void Run(IFeature f, string stage, Action action)
    {
        try { action(); }
        catch (Exception ex) { Health.Fail(f, stage + " threw " + Log.Innermost(ex)); }
    }

    private void ScheduleReload()
    {
        // Cancels first, so a setting change never leaves two repeating timers.
        CancelInvoke(nameof(ReloadTick));
        var period = Cfg.ConfigReloadSeconds.Value;
        // A period of 0 or less turns polling off. Positive periods under a second are raised to 1
        // s, so 0.2 polls every second.
        if (period > 0f) { InvokeRepeating(nameof(ReloadTick), Mathf.Max(1f, period), Mathf.Max(1f, period)); }
    }

    private void ReloadTick()
    {
        // A failed poll only warns; the repeating timer keeps going.
        try { Cfg.PollReload(); }
        catch (Exception ex) { Log.Warn("cfg", "config poll failed: " + ex.Message); }
    }
}
