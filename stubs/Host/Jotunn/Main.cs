// Stand-in for Jotunn's plug-in identity (Main.ModGuid), its presence as a loaded plug-in
// (JotunnPlugin, found by the loader in this assembly), the network-compatibility attribute and the
// Jotunn.Extensions namespace.
using System;
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        internal static readonly ManualLogSource Log = new ManualLogSource(ModName);
    }

    /// <summary>Makes Jotunn a loaded plug-in, so plug-ins depending on Main.ModGuid load.</summary>
    [BepInPlugin(Main.ModGuid, Main.ModName, Main.Version)]
    public class JotunnPlugin : BaseUnityPlugin
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    /// <summary>Declares how strictly clients and server must share the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Jotunn's extension methods; none are used, the namespace only has to exist.</summary>
    public static class ExtensionsNamespace
    {
    }
}
