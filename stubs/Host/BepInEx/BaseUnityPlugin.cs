// Stand-in for BepInEx 5's plug-in surface: BaseUnityPlugin, the BepInPlugin and BepInDependency
// attributes and PluginInfo. A plug-in's Info, Logger and Config are set in its constructor, so
// they are ready when AddComponent runs its Awake.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Base class of every plug-in; lives as a component on the loader's manager object.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = BepInPlugin.Of(GetType())
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
            // The loader registers the info before it adds the component; a plug-in made directly
            // (tests) registers itself.
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) || info.Instance != null)
            {
                info = new PluginInfo
                {
                    Metadata = meta,
                    Dependencies = BepInDependency.Of(GetType()),
                    Location = GetType().Assembly.Location,
                    TypeName = GetType().FullName,
                };
                Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    /// <summary>Names a plug-in: GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }

        internal static BepInPlugin Of(Type t) =>
            (BepInPlugin)GetCustomAttribute(t, typeof(BepInPlugin), false);
    }

    /// <summary>Declares that a plug-in needs (hard) or may use (soft) another plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }

        internal static List<BepInDependency> Of(Type t) =>
            GetCustomAttributes(t, typeof(BepInDependency), false).Cast<BepInDependency>().ToList();
    }

    /// <summary>What the loader knows about one plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new List<BepInDependency>();
        public string Location { get; set; }
        public string TypeName { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}
