// Stand-in for BepInEx's Chainloader: the list of loaded plugins and the loading of them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's part: every plugin is listed first, then each is added to a GameObject of its
        // own (which runs its Awake), after the plugins it depends on that are among them.
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            var infos = new List<PluginInfo>();
            foreach (var type in pluginTypes)
            {
                var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                var info = new PluginInfo(metadata, type);
                PluginInfos[metadata.GUID] = info;
                infos.Add(info);
            }

            var ordered = new List<PluginInfo>();
            foreach (var info in infos)
            {
                Visit(info, infos, ordered, new HashSet<PluginInfo>());
            }

            foreach (var info in ordered)
            {
                var holder = new GameObject(info.Metadata.Name);
                info.Instance = (BaseUnityPlugin)holder.AddComponent(info.Type);
            }
        }

        private static void Visit(PluginInfo info, List<PluginInfo> loading, List<PluginInfo> ordered, HashSet<PluginInfo> path)
        {
            // A plugin already placed, or one on the current path (a cycle), is not placed again.
            if (ordered.Contains(info) || !path.Add(info))
            {
                return;
            }
            foreach (var dependency in info.Dependencies)
            {
                var needed = loading.Find(other => other.Metadata.GUID == dependency.DependencyGUID);
                if (needed != null)
                {
                    Visit(needed, loading, ordered, path);
                }
            }
            ordered.Add(info);
        }
    }
}
