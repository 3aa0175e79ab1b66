// Stand-in for ConditionalConfigSync's ConfigSync: keeps the entries a mod hands it; the server side of the sync is not rebuilt.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public class ConfigSync
    {
        // Every ConfigSync made, so the host can find a mod's one.
        public static readonly List<ConfigSync> ConfigSyncs = new List<ConfigSync>();

        public ConfigSync(string name)
        {
            Name = name;
            ConfigSyncs.Add(this);
        }

        public string Name { get; }

        public string DisplayName { get; set; }

        public string CurrentVersion { get; set; }

        public string MinimumRequiredVersion { get; set; }

        public bool ModRequired { get; set; }

        public ConfigEntryBase LockingConfigEntry { get; private set; }

        public List<ConfigEntryBase> ConfigEntries { get; } = new List<ConfigEntryBase>();

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingConfigEntry = lockingConfig;
        }

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            ConfigEntries.Add(configEntry);
        }
    }
}
