using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;

namespace BetterTraders
{
    // Jatify has its own store window with its own sell button
    // (StoreWindow.Sell), which goes around StoreGui's. The purse applies there
    // too: the prefix refuses a sale the trader can't afford, and the postfix
    // takes what the sale paid out of her purse.
    internal static class JatifySellPatch
    {
        private const string StoreWindowType = "Jatify.UI.StoreWindow";
        private const string SellMethod = "Sell";
        /// <summary>
        /// Set before patching, so a failed attempt is never retried in the same session.
        /// </summary>
        private static bool tried;

        // Once per session; without Jatify's sell method nothing is hooked.
        internal static void Ensure()
        {
            if (tried || !JatifyCompat.Loaded) return;
            tried = true;
            try
            {
                var window = JatifyCompat.JatifyType(StoreWindowType);
                var sell = window != null
                    ? AccessTools.Method(window, SellMethod, new[] { typeof(StoreGui), typeof(ItemData) })
                    : null;
                if (sell == null) return;
                new Harmony(BetterTradersPlugin.Guid).Patch(sell,
                    prefix: new HarmonyMethod(typeof(JatifySellPatch), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(JatifySellPatch), nameof(Postfix)));
            }
            catch (Exception ex)
            {
                BetterTradersPlugin.Log.LogWarning("Couldn't hook Jatify's sell button; Hildir and the Bog Witch pay without counting their coins there: " + ex.Message);
            }
        }

        /// <summary>
        /// __0 and __1 are Sell's StoreGui and ItemData by position. __state -1 means nothing to
        /// settle.
        /// </summary>
        private static bool Prefix(StoreGui __0, ItemData __1, ref bool __result, out int __state)
        {
            __state = -1;
            var player = Player.m_localPlayer;
            var trader = SellPanel.CurrentTrader(__0);
            // This postfix runs even when the prefix refuses the sale, so __state stays -1 and
            // Settle then does nothing.
            if (player == null || __1 == null || !TraderPurse.ActiveFor(trader)) return true;

            // The asking price is value times stack, e.g. 3 items worth 50 each ask 150.
            if (!TraderPurse.CanPay(trader, __1.m_shared.m_value * __1.m_stack, player))
            {
                // Refuses the sale: Jatify's Sell is skipped and reports false.
                __result = false;
                return false;
            }

            // Coins are counted before Sell runs, so Settle can take the difference.
            __state = TraderPurse.PlayerCoins(player, __0);
            return true;
        }

        private static void Postfix(StoreGui __0, int __state)
        {
            ValuableSale.Settle(__0, __state);
        }
    }
}
