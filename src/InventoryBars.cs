using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BetterTraders
{
    // Where the rows another inventory mod added to the player inventory begin:
    // Jatify reports its own start row, AzuExtendedPlayerInventory reports how
    // many rows it added at the bottom of the grid.
    internal static class InventoryBars
    {
        private const string AzuGuid = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>
        /// Both lookups run only once per session.
        /// </summary>
        private static bool bound;
        private static Func<int> jatifyStart;
        private static MethodInfo azuAddedRows;
        private static ConfigEntryBase azuEquipmentRow;

        // The first added row, or int.MaxValue when there is none.
        internal static int FirstBarRow(Inventory inventory)
        {
            Bind();
            // Jatify takes precedence. A getter that throws is dropped, and later calls fall back
            // to the Azu path.
            if (jatifyStart != null)
                try { return jatifyStart(); }
                catch (Exception ex) { BetterTradersPlugin.Log.LogWarning("Reading JatifyUI's bar rows failed: " + ex.Message); jatifyStart = null; }

            // Otherwise AzuExtendedPlayerInventory's added rows, counted from the
            // bottom of the grid.
            if (azuAddedRows != null)
            {
                // They only count while its equipment row setting is "On".
                if (azuEquipmentRow != null && azuEquipmentRow.BoxedValue?.ToString() != "On") return int.MaxValue;
                // With 6 rows and 2 added, the first added row is 4. Mathf.Max keeps the result at
                // least 1, and a call that throws drops the method for good.
                try { return Mathf.Max(1, inventory.GetHeight() - (int) azuAddedRows.Invoke(null, new object[] {inventory.GetWidth()})); }
                catch (Exception ex) { BetterTradersPlugin.Log.LogWarning("Reading AzuExtendedPlayerInventory's rows failed: " + ex.Message); azuAddedRows = null; }
            }
            return int.MaxValue;
        }

        private static void Bind()
        {
            if (bound) return;
            bound = true;

            if (JatifyCompat.Loaded)
            {
                var rows = AccessTools.TypeByName("Jatify.UI.SpecialRows");
                var getter = rows != null ? AccessTools.PropertyGetter(rows, "Start") : null;
                if (getter != null)
                    jatifyStart = (Func<int>) Delegate.CreateDelegate(typeof(Func<int>), getter);
            }
            // Azu is bound as well: FirstBarRow falls back to it once Jatify's getter throws.

            // AzuEPI's API is found through the plugin's own assembly.
            if (!Chainloader.PluginInfos.TryGetValue(AzuGuid, out PluginInfo azu) || azu.Instance == null) return;
            // GetAddedRows takes the inventory's width.
            azuAddedRows = azu.Instance.GetType().Assembly.GetType("AzuEPI.API")?.GetMethod(
                "GetAddedRows", new[] {typeof(int)});
            // The equipment row setting is looked up by its section and key names in the plugin's
            // config.
            foreach (var entry in azu.Instance.Config)
                if (entry.Key.Section == "2 - Inventory" && entry.Key.Key == "Enable Equipment Row")
                    azuEquipmentRow = entry.Value;
        }
    }
}
