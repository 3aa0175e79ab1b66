// Stand-in for BepInEx's plugin attributes: BepInPlugin and BepInDependency.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            // A version string that System.Version can't parse throws here. BepInEx's attribute
            // leaves Version null instead.
            Version = new Version(version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = dependencyGuid;
            Flags = flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }
}
