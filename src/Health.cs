using System.Collections.Generic;

namespace Hoard;

/// <summary>
/// Which features failed, and whether the Hoard as a whole still works: a Core feature failing at
/// any stage (init, patch, prefabs, or later, such as the world store not loading) turns it off.
/// </summary>
internal static class Health
{
    /// <summary>"Feature: reason", in the order the failures happened.</summary>
    public static readonly List<string> Failures = new List<string>();

    /// <summary>False once any Core feature has failed; never turns back on.</summary>
    public static bool CoreOk { get; private set; } = true;

    public static void Fail(IFeature feature, string reason)
    {
        string name = feature != null ? feature.Name : "?";
        bool core = feature != null && feature.Core;
        Failures.Add(name + ": " + reason);
        if (core) { CoreOk = false; }
        // Logged here because a runtime failure has no later summary line.
        if (core) { Log.Error("health", name + " failed: " + reason + "; the Hoard is off"); }
        else { Log.Warn("health", name + " is off: " + reason); }
    }
}
