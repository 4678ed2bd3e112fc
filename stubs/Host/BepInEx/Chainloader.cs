// Stand-in for BepInEx 5's Chainloader: the registry of loaded plug-ins and the loader that finds
// the plug-in classes in the given assemblies, orders them by their dependencies and adds each as a
// component of one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every plug-in known to the loader, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in only: the folder holding config/ and LogOutput.log.</summary>
        public static string RootDir { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(RootDir, "config");

        /// <summary>The object every plug-in component lives on.</summary>
        public static GameObject ManagerObject { get; private set; }

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Stand-in only: loads every plug-in class found in <paramref name="assemblies"/>,
        /// dependencies first; returns the ones loaded, in load order.</summary>
        public static List<PluginInfo> Load(IEnumerable<Assembly> assemblies, string rootDir)
        {
            RootDir = rootDir;
            Directory.CreateDirectory(ConfigPath);
            Logging.Logger.LogPath = Path.Combine(rootDir, "LogOutput.log");

            var found = new Dictionary<string, Type>();
            foreach (Assembly asm in assemblies.Distinct())
                foreach (Type t in asm.GetTypes())
                {
                    if (t.IsAbstract || !t.IsSubclassOf(typeof(BaseUnityPlugin))) continue;
                    BepInPlugin meta = BepInPlugin.Of(t);
                    if (meta == null) continue;
                    if (found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                        Log.LogWarning($"{t.FullName} left out: another plug-in has the GUID {meta.GUID}");
                    else found[meta.GUID] = t;
                }

            var order = new List<string>();
            var seen = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Visit(guid, found, seen, order);

            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<PluginInfo>();
            foreach (string guid in order)
            {
                Type t = found[guid];
                BepInPlugin meta = BepInPlugin.Of(t);
                List<BepInDependency> deps = BepInDependency.Of(t);
                string missing = MissingDependency(deps);
                if (missing != null)
                {
                    Log.LogError($"{meta.Name} {meta.Version} not started: {missing}");
                    continue;
                }
                var info = new PluginInfo { Metadata = meta, Dependencies = deps, Location = t.Assembly.Location, TypeName = t.FullName };
                PluginInfos[guid] = info;
                Log.LogInfo($"starting {meta.Name} {meta.Version} ({guid})");
                try
                {
                    ManagerObject.AddComponent(t);
                    loaded.Add(info);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"{meta.Name} {meta.Version} failed to start: {(ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex)}");
                }
            }
            return loaded;
        }

        // Depth-first: a plug-in's dependencies (hard or soft) that are being loaded go before it.
        private static void Visit(string guid, Dictionary<string, Type> found, HashSet<string> seen, List<string> order)
        {
            if (!seen.Add(guid)) return;
            foreach (BepInDependency d in BepInDependency.Of(found[guid]))
                if (found.ContainsKey(d.DependencyGUID)) Visit(d.DependencyGUID, found, seen, order);
            order.Add(guid);
        }

        // Why a plug-in can't load, or null. Only loaded or registered plug-ins count as present.
        private static string MissingDependency(IEnumerable<BepInDependency> deps)
        {
            foreach (BepInDependency d in deps)
            {
                bool hard = (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                if (!PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo dep))
                {
                    if (hard)
                        return $"it needs {d.DependencyGUID}, which is missing";
                    continue;
                }
                Version have = dep.Metadata?.Version;
                if (hard && have != null && have < d.MinimumVersion)
                    return $"it needs {d.DependencyGUID} {d.MinimumVersion} or newer, but {have} is loaded";
            }
            return null;
        }
    }
}
