// Stand-in for BepInEx's chainloader: lists and starts plug-ins, each on its own GameObject, by GUID, dependencies first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Plug-ins start in the order of their GUIDs (case-insensitive), a type named by another's
        /// BepInDependency before it. Each plug-in is listed in
        /// PluginInfos before AddComponent runs its Awake, so it sees itself and those before it.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            Dictionary<string, Type> byGuid = pluginTypes.ToDictionary(type => type.GetCustomAttribute<BepInPlugin>().GUID);
            HashSet<Type> started = new HashSet<Type>();
            void Start(Type type)
            {
                if (!started.Add(type)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Type first)) Start(first);
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                new GameObject(metadata.Name).AddComponent(type);
            }
            foreach (Type type in byGuid.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => pair.Value)) Start(type);
        }

        public static void Reset()
        {
            PluginInfos.Clear();
        }
    }
}
