// Stand-in for BepInEx's Chainloader: plays the host, loading the plugins of the given assemblies in dependency order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Finds every BaseUnityPlugin type with [BepInPlugin] in the assemblies, orders them so that their
        /// dependencies (hard, and soft ones when present) come first, skips those whose hard dependency is
        /// missing, and for each in turn adds its PluginInfo and creates it on a new GameObject (Awake runs then).
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            Dictionary<string, Type> found = new Dictionary<string, Type>();
            foreach (Type t in assemblies.SelectMany(a => a.GetTypes()))
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta != null && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && !PluginInfos.ContainsKey(meta.GUID))
                {
                    found[meta.GUID] = t;
                }
            }
            List<string> order = new List<string>();
            HashSet<string> visited = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
            {
                Visit(guid, found, visited, order);
            }
            foreach (string guid in order)
            {
                Type t = found[guid];
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                string[] missing = t.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                PluginInfo info = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
                PluginInfos[guid] = info;
                GameObject go = new GameObject(meta.Name);
                info.Instance = (BaseUnityPlugin)go.AddComponent(t);
            }
        }

        private static void Visit(string guid, Dictionary<string, Type> found, HashSet<string> visited, List<string> order)
        {
            if (!visited.Add(guid))
            {
                return;
            }
            foreach (BepInDependency d in found[guid].GetCustomAttributes<BepInDependency>())
            {
                if (found.ContainsKey(d.DependencyGUID))
                {
                    Visit(d.DependencyGUID, found, visited, order);
                }
            }
            order.Add(guid);
        }

        /// <summary>
        /// Forgets every loaded plugin.
        /// </summary>
        public static void Reset()
        {
            PluginInfos.Clear();
        }
    }
}
