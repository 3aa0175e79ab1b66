/*
 * Counts the player's coins before BuySelectedItem runs. Afterwards, any drop in that count is
 * added to the current trader's purse.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterTraders
{
    // A purchase puts what the player paid into the trader's purse; selling is
    // in StoreGuiSellPatch.
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
    internal static class StoreBuyPatch
    {
        private static void Prefix(StoreGui __instance, out int __state)
        {
            // -1 tells the postfix that the purse doesn't apply here.
            __state = -1;
            Player player = Player.m_localPlayer;
            if (player == null || !TraderPurse.ActiveFor(SellPanel.CurrentTrader(__instance))) return;
            __state = TraderPurse.PlayerCoins(player, __instance);
        }

        private static void Postfix(StoreGui __instance, int __state)
        {
            Player player = Player.m_localPlayer;
            if (__state < 0 || player == null) return;

            // 500 coins before and 380 after means 120 go in; a failed purchase leaves paid at 0.
            int paid = __state - TraderPurse.PlayerCoins(player, __instance);
            if (paid > 0) TraderPurse.Add(SellPanel.CurrentTrader(__instance), paid);
        }
    }
}
