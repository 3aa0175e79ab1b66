// Stand-in for the Jatify UI plugin: its instance, its theme, and its canvas built when it wakes.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Jatify.UI
{
    [BepInPlugin("jatify.ui", "Jatify UI", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;

        // Null until the plugin has woken and built it.
        public Theme ThemeData { get; private set; }

        private void Awake()
        {
            Instance = this;
            ThemeData = new Theme();

            var canvas = new GameObject("JatifyUI");
            canvas.AddComponent<Canvas>();
            StoreWindow.Build(canvas.transform);

            // The store window follows the game's store: shown by Show, hidden by Hide.
            var harmony = new Harmony("jatify.ui");
            var follow = new HarmonyMethod(typeof(StoreWindow), nameof(StoreWindow.Follow));
            harmony.Patch(AccessTools.Method(typeof(StoreGui), nameof(StoreGui.Show)), postfix: follow);
            harmony.Patch(AccessTools.Method(typeof(StoreGui), nameof(StoreGui.Hide)), postfix: follow);
        }
    }

    // The theme's colours as hex strings, and its corner radius.
    public class Theme
    {
        public string text = "#FFFFFF";
        public string accent = "#21D67D";
        public string accentSoft = "#21D67D24";
        public string raised = "#808080";
        public string raised2 = "#2B2B33E6";
        public string line2 = "#FFFFFF29";
        public string glass = "#141417EB";
        public string glassLine = "#FFFFFF26";
        public string dim = "#B3B3BA";
        public float radius = 12f;
    }
}
