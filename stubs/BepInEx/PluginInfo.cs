// Stand-in for BepInEx's PluginInfo: what the loader knows about one plugin.
using System;
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, Type type)
        {
            Metadata = metadata;
            Type = type;
            Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency));
        }

        public BepInPlugin Metadata { get; }

        public IEnumerable<BepInDependency> Dependencies { get; }

        public BaseUnityPlugin Instance { get; internal set; }

        internal Type Type { get; }
    }
}
