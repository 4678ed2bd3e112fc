/*
 * Binds every setting on the plug-in's ConfigFile under numbered sections, keeps a parsed tier
 * table, and builds the ward settings on demand. Init must run first: it binds the entries, builds
 * Tiers, wires the change handlers and records the file's stamp. Until then WardSettingsNow
 * returns the defaults, Summary reports "config not bound" and PollReload does nothing. A later
 * edit flows from PollReload through ConfigFile.Reload to each changed entry's SettingChanged,
 * then to the handlers wired in Init. Ward keys raise WardSettingChanged, tier keys rebuild Tiers
 * and then raise it, UI keys raise UiSettingsChanged, and piece keys go to PieceCosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Hoard.Pieces;
using Hoard.Pure;

namespace Hoard;

/// <summary>
/// Every setting, bound on the plug-in's ConfigFile. Readers take <c>.Value</c> live; the derived
/// values (the tier table, the ward settings) are rebuilt or read fresh, and changes are announced
/// through the entries' SettingChanged and the two events below. The file is re-read by
/// <see cref="PollReload"/> when it changed on disk.
/// </summary>
internal static class Cfg
{
    /// <summary>
    /// The section name is part of each entry's definition, so renaming a section moves its
    /// entries, and values saved under the old name are no longer read.
    /// </summary>
    const string General = "1 General", PiecesSection = "2 Pieces", AccessSection = "3 Access",
        WardsSection = "4 Wards", TiersSection = "5 Tiers", StoreSection = "6 Store", ClientSection = "9 Client";

    public static ConfigEntry<LogDetail> LogLevel;
    public static ConfigEntry<float> ConfigReloadSeconds;

    public static ConfigEntry<string> HoardBuildCost;
    public static ConfigEntry<string> RuneCacheBuildCost;
    public static ConfigEntry<int> RuneCacheFreeRows;
    public static ConfigEntry<float> RuneCacheTableRange;

    public static ConfigEntry<float> AccessRange;
    public static ConfigEntry<float> AccessTolerance;
    public static ConfigEntry<int> MaxItemsPerPut;

    public static ConfigEntry<float> SnapshotDebounceSeconds;
    public static ConfigEntry<int> SnapshotCopies;
    public static ConfigEntry<int> JournalMaxMB;

    public static ConfigEntry<float> UiScale;
    public static ConfigEntry<bool> TooltipCompare;
    public static ConfigEntry<bool> ShelfView;

    /// <summary>
    /// These are private and read only through WardSettingsNow, so a caller gets all five ward
    /// rules together in one object.
    /// </summary>
    static ConfigEntry<bool> _wardStores;
    static ConfigEntry<OffWardAccess> _offWardAccess;
    static ConfigEntry<float> _wardRange;
    static ConfigEntry<int> _historyLength;
    static ConfigEntry<UnwardedHoards> _unwarded;

    static ConfigEntry<int> _baseSlots;
    /// <summary>
    /// One cell per tier above 0, bound as keys Tier1 up to Tier{MaxTier}; tier 0 has only a slot
    /// count (_baseSlots).
    /// </summary>
    static readonly ConfigEntry<string>[] _tierCells = new ConfigEntry<string>[TierTable.MaxTier];

    static ConfigFile _file;
    /// <summary>
    /// The config file's last-write ticks and length; a length of -1 means the file was absent when
    /// stamped.
    /// </summary>
    static (long time, long length) _stamp;
    /// <summary>
    /// Handler and setting names already warned about; never cleared, so a handler that keeps
    /// throwing is warned about once per session.
    /// </summary>
    static readonly HashSet<string> _reported = new HashSet<string>();

    /// <summary>The tier ladder; the defaults until Init, rebuilt whenever a tier setting changes.</summary>
    public static TierTable Tiers { get; private set; } = TierTable.Parse(TierTable.DefaultBaseSlots, TierTable.Defaults);

    /// <summary>A ward or tier setting changed (its key): open windows are re-resolved.</summary>
    public static event Action<string> WardSettingChanged;

    /// <summary>A setting that changes the window's layout or tooltips changed.</summary>
    public static event Action UiSettingsChanged;

    public static void Init(ConfigFile file)
    {
        _file = file;
        // The ward entries take their defaults from WardSettings.Defaults, so a fresh file matches
        // what WardSettingsNow returns before Init.
        var ward = WardSettings.Defaults;

        LogLevel = file.Bind(General, "LogLevel", LogDetail.Info, "Off writes only warnings and errors; Debug adds detail lines.");
        ConfigReloadSeconds = file.Bind(General, "ConfigReloadSeconds", 10f,
            "How often (seconds) the config file is checked for edits and re-read; 0 or less turns it off, values under 1 count as 1.");

        HoardBuildCost = file.Bind(PiecesSection, "HoardBuildCost", "FineWood:10, Bronze:2",
            "The Hoard's build cost: Prefab:amount, comma-separated; - for free.");
        RuneCacheBuildCost = file.Bind(PiecesSection, "RuneCacheBuildCost", "FineWood:10, DustMagic:5",
            "The Rune Cache's build cost: Prefab:amount, comma-separated; - for free.");
        RuneCacheFreeRows = file.Bind(PiecesSection, "RuneCacheFreeRows", ShelfMap.DefaultFreeRows,
            new ConfigDescription("Free rows under the Rune Cache's six shelf rows.", new AcceptableValueRange<int>(ShelfMap.MinFreeRows, ShelfMap.MaxFreeRows)));
        RuneCacheTableRange = file.Bind(PiecesSection, "RuneCacheTableRange", 10f,
            new ConfigDescription("How close (metres) an enchanting table must be to build a Rune Cache.", new AcceptableValueRange<float>(1f, 50f)));

        AccessRange = file.Bind(AccessSection, "AccessRange", 5f,
            new ConfigDescription("How far (metres) from a Hoard its window stays open.", new AcceptableValueRange<float>(1f, 20f)));
        AccessTolerance = file.Bind(AccessSection, "AccessTolerance", 1f,
            new ConfigDescription("Extra metres the server allows over AccessRange (movement lag).", new AcceptableValueRange<float>(0f, 10f)));
        MaxItemsPerPut = file.Bind(AccessSection, "MaxItemsPerPut", 10,
            new ConfigDescription("Most items one deposit request carries.", new AcceptableValueRange<int>(1, 100)));

        _wardStores = file.Bind(WardsSection, "WardStores", ward.WardStores,
            "On: a Hoard inside a player ward opens that ward's store. Off: wards only block Hoards of players they don't permit.");
        _offWardAccess = file.Bind(WardsSection, "OffWardAccess", ward.OffWardAccess,
            "Who may open a ward's store while the ward is off: its owner only, or anyone it permits.");
        _wardRange = file.Bind(WardsSection, "WardRange", ward.WardRange,
            new ConfigDescription("The radius (metres) a ward covers for stores; 0 = each ward's own.", new AcceptableValueRange<float>(0f, WardRadius.Max)));
        _historyLength = file.Bind(WardsSection, "HistoryLength", ward.HistoryLength,
            new ConfigDescription("History lines the window shows; 0 hides the History tab.", new AcceptableValueRange<int>(0, WardSettings.DefaultHistoryLength)));
        _unwarded = file.Bind(WardsSection, "UnwardedHoards", ward.UnwardedHoards,
            "What a Hoard outside every ward opens: Vanilla = the one shared store, otherwise each player's own store.");

        _baseSlots = file.Bind(TiersSection, "BaseSlots", TierTable.DefaultBaseSlots,
            new ConfigDescription("Tier 0's capacity.", new AcceptableValueRange<int>(1, 10000)));
        for (int i = 0; i < _tierCells.Length; i++)
        {
            // TierTable.Defaults must hold at least MaxTier cells, or this indexing throws.
            _tierCells[i] = file.Bind(TiersSection, "Tier" + (i + 1), TierTable.Defaults[i],
                "Tier " + (i + 1) + ": 'gate; slots; Prefab:amount, ...' (gate = a world key, - for none; costs - for free).");
        }

        SnapshotDebounceSeconds = file.Bind(StoreSection, "SnapshotDebounceSeconds", 2f,
            new ConfigDescription("Quiet time (seconds) after a change before the store writes a snapshot.", new AcceptableValueRange<float>(0f, 300f)));
        SnapshotCopies = file.Bind(StoreSection, "SnapshotCopies", 10,
            new ConfigDescription("Older snapshots kept beside the newest.", new AcceptableValueRange<int>(1, 100)));
        JournalMaxMB = file.Bind(StoreSection, "JournalMaxMB", 16,
            new ConfigDescription("Size (MB) at which the journal is rotated into a snapshot.", new AcceptableValueRange<int>(1, 1024)));

        UiScale = file.Bind(ClientSection, "UiScale", 1f,
            new ConfigDescription("Scale of the Hoard window.", new AcceptableValueRange<float>(0.5f, 2f)));
        TooltipCompare = file.Bind(ClientSection, "TooltipCompare", true, "Show the equipped item beside a hovered row's tooltip.");
        ShelfView = file.Bind(ClientSection, "RuneCacheShelfView", false, "Show an open Rune Cache as a labelled shelf (opt-in).");

        // Runs only after every tier entry is bound, since it reads them all; false skips the
        // "tiers rebuilt" line at start, but parse warnings are still logged.
        RebuildTiers(false);
        foreach (var e in new ConfigEntryBase[] { _wardStores, _offWardAccess, _wardRange, _historyLength, _unwarded })
        {
            // Copied to a local in each pass so every handler raises its own key.
            string key = e.Definition.Key;
            e.SettingChanged += (_, _) => Raise(WardSettingChanged, key);
        }
        // All tier cells plus BaseSlots; each handler rebuilds the whole table before raising, so
        // listeners already see the new Tiers.
        foreach (var e in new List<ConfigEntryBase>(_tierCells) { _baseSlots })
        {
            string key = e.Definition.Key;
            e.SettingChanged += (_, _) => { RebuildTiers(true); Raise(WardSettingChanged, key); };
        }
        UiScale.SettingChanged += (_, _) => Raise(UiSettingsChanged);
        TooltipCompare.SettingChanged += (_, _) => Raise(UiSettingsChanged);
        // Each piece handler goes through Apply under its setting's name, so a throwing cost
        // update is warned about once per setting and doesn't escape SettingChanged.
        HoardBuildCost.SettingChanged += (_, _) => Apply("HoardBuildCost", () => PieceCosts.ApplyCost(true, "HoardBuildCost changed"));
        RuneCacheBuildCost.SettingChanged += (_, _) => Apply("RuneCacheBuildCost", () => PieceCosts.ApplyCost(false, "RuneCacheBuildCost changed"));
        RuneCacheFreeRows.SettingChanged += (_, _) => Apply("RuneCacheFreeRows", () => PieceCosts.ApplyRows("RuneCacheFreeRows changed"));
        // Taken after all binding, so a file written while binding doesn't count as an edit at the
        // first poll.
        _stamp = Stamp();
    }

    /// <summary>One line for the start log.</summary>
    public static string Summary()
    {
        if (_file == null) return "config not bound";
        // InvariantCulture prints the floats with a dot in any locale, e.g. "access 5+1 m, 10 per
        // put".
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "log {0}, reload {1} s; tiers 0-{2} reachable ({3} to {4} slots); {5}; access {6}+{7} m, {8} per put; costs [{9}] / [{10}], Rune Cache +{11} rows; shelf view {12}, UI scale {13}",
            LogLevel.Value, ConfigReloadSeconds.Value, Tiers.HighestReachable, Tiers.BaseSlots, Tiers.SlotsFor(Tiers.HighestReachable),
            WardSettingsNow(), AccessRange.Value, AccessTolerance.Value, MaxItemsPerPut.Value,
            HoardBuildCost.Value, RuneCacheBuildCost.Value, RuneCacheFreeRows.Value, ShelfView.Value ? "on" : "off", UiScale.Value);
    }

    /// <summary>Re-reads the file when its time stamp or length changed since the last look.</summary>
    public static void PollReload()
    {
        if (_file == null) return;
        var stamp = Stamp();
        // A missing file (length -1) never triggers a reload, and an unchanged time and length
        // pair means no edit.
        if (stamp.length < 0 || stamp == _stamp) return;
        // Stored before Reload, so a reload that throws is not retried until the file changes
        // again.
        _stamp = stamp;
        // Reload sets each entry from the file; only the changed ones raise SettingChanged.
        _file.Reload();
        Log.Info("cfg", "config file re-read: " + Summary());
    }

    /// <summary>The ward rules as they stand now (a fresh object per call).</summary>
    public static WardSettings WardSettingsNow()
    {
        // Before Init the ward entries are still null.
        if (_wardStores == null) return WardSettings.Defaults;
        return new WardSettings
        {
            WardStores = _wardStores.Value, OffWardAccess = _offWardAccess.Value, WardRange = _wardRange.Value,
            HistoryLength = _historyLength.Value, UnwardedHoards = _unwarded.Value,
        };
    }

    /// <summary>
    /// A piece cost setting as a list; an unreadable one is reported and its default used. Unknown
    /// item names are left to the caller (PieceCosts checks them against ObjectDB).
    /// </summary>
    public static List<Cost> PieceCost(ConfigEntry<string> entry)
    {
        // For example "FineWood:10, Bronze:2" gives two costs; on a parse failure the warning
        // names the section, key, bad value and the reason.
        if (TierTable.TryParseCosts(entry.Value, out List<Cost> costs, out string error)) return costs;
        Log.Warn("cfg", $"{entry.Definition.Section} {entry.Definition.Key} '{entry.Value}': {error}; using the default '{entry.DefaultValue}'");
        TierTable.TryParseCosts((string)entry.DefaultValue, out costs, out error);
        return costs;
    }

    static void RebuildTiers(bool changed)
    {
        // Reads every cell's current value into one array, so Parse sees the whole ladder as one
        // set.
        var cells = new string[_tierCells.Length];
        for (int i = 0; i < cells.Length; i++) cells[i] = _tierCells[i].Value;
        Tiers = TierTable.Parse(_baseSlots.Value, cells);
        // Parse warnings are logged on every rebuild, at Init as well as after each tier change.
        foreach (string w in Tiers.Warnings) Log.Warn("cfg", w);
        if (changed) Log.Info("cfg", $"tiers rebuilt: 0-{Tiers.HighestReachable} reachable, {Tiers.BaseSlots} to {Tiers.SlotsFor(Tiers.HighestReachable)} slots");
    }

    static (long time, long length) Stamp()
    {
        var f = new FileInfo(_file.ConfigFilePath);
        // (0, -1) for an absent file, which PollReload treats as nothing to read.
        return f.Exists ? (f.LastWriteTimeUtc.Ticks, f.Length) : (0L, -1L);
    }

    // Each handler runs on its own, so one throwing subscriber doesn't stop the rest; reported once each.
    static void Raise(Delegate handlers, params object[] args)
    {
        // No subscribers leaves the event field null.
        if (handlers == null) return;
        // Splitting the multicast delegate lets each subscriber run even when an earlier one
        // throws.
        foreach (Delegate d in handlers.GetInvocationList())
        {
            // DynamicInvoke wraps a handler's exception in TargetInvocationException, which is why
            // Log.Innermost is used to report the real cause.
            try { d.DynamicInvoke(args); }
            catch (Exception e) { Once(d.Method.DeclaringType?.Name + "." + d.Method.Name, Log.Innermost(e)); }
        }
    }

    /// <summary>
    /// Runs a piece cost update and routes any exception to the once-per-key warning.
    /// </summary>
    static void Apply(string key, Action apply)
    {
        try { apply(); }
        catch (Exception e) { Once(key, Log.Innermost(e)); }
    }

    static void Once(string who, string what)
    {
        // HashSet.Add returns false for a name already present, so only the first failure from
        // each source is logged.
        if (_reported.Add(who)) Log.Warn("cfg", "applying a setting change in " + who + " threw " + what + " (reported once)");
    }
}
