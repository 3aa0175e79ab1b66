using System;
using HarmonyLib;
using UnityEngine;

namespace BetterTraders
{
    // Store panel open/close: Haldor's prices are built before the store
    // shows, and Valheim's own sell button makes way for the sell panel.
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    internal static class StoreShowPatch
    {
        // The sell button's parent row, unless that is the root panel itself;
        // then the button alone.
        internal static GameObject SellButtonHolder(StoreGui gui)
        {
            if (gui == null || gui.m_sellButton == null) return null;
            var row = gui.m_sellButton.transform.parent;
            // Hides the row around the button, but never the root panel, which would hide the
            // whole store.
            return row != null && gui.m_rootPanel != null && row != gui.m_rootPanel.transform
                ? row.gameObject : gui.m_sellButton.gameObject;
        }

        /// <summary>
        /// Runs before vanilla Show, so prices are ready when the list is filled. A failure is
        /// logged and the store still opens.
        /// </summary>
        private static void Prefix(Trader trader)
        {
            if (!BetterTradersPlugin.IsHaldor(trader)) return;
            try { PriceTable.EnsureBuilt(trader); }
            catch (Exception ex) { BetterTradersPlugin.Log.LogError("Pricing Haldor's items failed: " + ex); }
        }

        private static void Postfix(StoreGui __instance, Trader trader)
        {
            // Tried on every store open, but Ensure acts only once.
            JatifySellPatch.Ensure();
            bool atHaldor = BetterTradersPlugin.IsHaldor(trader);

            // At Haldor's, with selling on, the sell panel takes the place of
            // Valheim's own button; everywhere else the button stays.
            SellButtonHolder(__instance)?.SetActive(!atHaldor || !BetterTradersPlugin.SellEnabled.Value);

            if (atHaldor) SellPanel.Open(__instance);
            else SellPanel.Close();
        }
    }

    // Leaving the store closes the sell panel and the purse label and brings
    // Valheim's button back.
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
    internal static class StoreHidePatch
    {
        private static void Postfix(StoreGui __instance)
        {
            SellPanel.Close();
            PurseLabel.Hide();
            var holder = StoreShowPatch.SellButtonHolder(__instance);
            // Restored on every close, so a button hidden at Haldor's is back for the next trader.
            if (holder != null) holder.SetActive(true);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
    internal static class StoreUpdatePatch
    {
        private static void Postfix(StoreGui __instance)
        {
            SellPanel.Tick(__instance);
            PurseLabel.Tick(__instance);
        }
    }
}
