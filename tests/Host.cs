using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BetterTraders.Example;
using UnityEngine;
using Xunit;

// The plugin's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterTraders.Tests
{
    /// <summary>
    /// The host's part, once per run: BepInEx loads ConditionalConfigSync and the plugin, with a
    /// settings file that already holds one changed value.
    /// </summary>
    internal static class Host
    {
        internal const string SavedLabel = "Verkaufen";
        internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "bettertraders-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly BaseUnityPlugin Plugin;
        private static readonly Dictionary<ConfigDefinition, object> loaded = new Dictionary<ConfigDefinition, object>();

        static Host()
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, BetterTradersPlugin.Guid + ".cfg"), "[Selling]\nButtonLabel = " + SavedLabel + "\n");
            Paths.ConfigPath = ConfigFolder;
            Chainloader.LoadPlugins(typeof(ConditionalConfigSync.Plugin), typeof(BetterTradersPlugin));
            Plugin = Chainloader.PluginInfos[BetterTradersPlugin.Guid].Instance;
            foreach (var entry in Plugin.Config) loaded[entry.Key] = entry.Value.BoxedValue;
        }

        /// <summary>Puts every setting back to what was loaded.</summary>
        internal static void ResetSettings()
        {
            foreach (var entry in Plugin.Config) entry.Value.BoxedValue = loaded[entry.Key];
        }
    }

    /// <summary>
    /// Each test starts from the example's world, with the first boss defeated, and leaves it with
    /// the store closed, the world gone and the settings as loaded.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly World World;

        protected WorldTest()
        {
            _ = Host.Plugin;
            World = World.Build();
            World.DefeatBosses(1);
        }

        public virtual void Dispose()
        {
            World.Store.Hide();
            UnityEngine.Object.Destroy(World.Store.gameObject);
            UnityEngine.Object.Destroy(World.Db.gameObject);
            Host.ResetSettings();
        }

        /// <summary>One frame of the game: time moves on and the store updates.</summary>
        protected void Frame(float seconds = 1f)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            World.Store.Update();
        }
    }
}
