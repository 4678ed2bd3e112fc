using System;
using BepInEx.Logging;

namespace Hoard;

/// <summary>
/// Log levels: off silences Info, debug adds the Debug lines; Warn and Error are always written.
/// </summary>
internal static class Log
{
    /// <summary>
    /// Null until Init. Every write goes through ?., so lines logged before Init are dropped.
    /// </summary>
    private static ManualLogSource _src;

    public static void Init(ManualLogSource src)
    {
        _src = src;
    }

    /// <summary>Whether the configured log level writes Debug lines.</summary>
    public static bool DebugEnabled => Cfg.LogLevel != null && Cfg.LogLevel.Value == LogDetail.Debug;

    public static void Info(string area, string msg)
    {
        // While Cfg.LogLevel is still null, Info writes; only an explicit Off silences it.
        if (Cfg.LogLevel != null && Cfg.LogLevel.Value == LogDetail.Off) { return; }
        _src?.LogInfo("[" + area + "] " + msg);
    }

    /// <summary>Written at info severity, marked as debug, only when debug logging is on.</summary>
    public static void Debug(string area, string msg)
    {
        if (!DebugEnabled) { return; }
        _src?.LogInfo("[" + area + "] (debug) " + msg);
    }

    /// <summary>A recoverable problem; never suppressed by the log level.</summary>
    public static void Warn(string area, string msg) => _src?.LogWarning("[" + area + "] " + msg);

    /// <summary>Failures only: never suppressed by any toggle.</summary>
    public static void Error(string area, string msg) => _src?.LogError("[" + area + "] " + msg);

    /// <summary>The innermost exception's type name and message.</summary>
    public static string Innermost(Exception ex)
    {
        // Walks to the deepest cause; ex itself must not be null.
        while (ex.InnerException != null) { ex = ex.InnerException; }
        return ex.GetType().Name + ": " + ex.Message;
    }
}
