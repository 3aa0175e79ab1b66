using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;

namespace BetterTraders
{
    // The sell button: a sale the trader can't afford is refused up front, and
    // whatever coins the sale put in the player's inventory come out of her
    // purse afterwards.
    [HarmonyPatch]
    internal static class StoreSellPatch
    {
        private const string SellMethod = "SellItem";
        private const string SellableMethod = "GetSellableItem";
        /// <summary>
        /// Bound in Prepare; the prefix relies on Prepare having found both methods.
        /// </summary>
        private static Func<StoreGui, ItemData> Sellable;

        private static bool Prepare()
        {
            MethodInfo sell = AccessTools.Method(typeof(StoreGui), SellMethod);
            // Without either method the whole patch is skipped.
            if (sell == null || AccessTools.Method(typeof(StoreGui), SellableMethod) == null)
            {
                BetterTradersPlugin.Log.LogWarning("Valheim's sell button has changed; Hildir and the Bog Witch pay for valuables without counting their coins.");
                return false;
            }
            Sellable = AccessTools.MethodDelegate<Func<StoreGui, ItemData>>(
                AccessTools.Method(typeof(StoreGui), SellableMethod));
            return true;
        }

        private static MethodBase TargetMethod() => AccessTools.Method(typeof(StoreGui), SellMethod);

        private static bool Prefix(StoreGui __instance, out int __state)
        {
            __state = -1;
            Player player = Player.m_localPlayer;
            Trader trader = SellPanel.CurrentTrader(__instance);
            if (player == null || !TraderPurse.ActiveFor(trader)) return true;

            // The coins are counted before the sale, so the difference
            // afterwards is what it paid.
            ItemData item = Sellable(__instance);
            if (item == null) return true;
            // Vanilla SellItem is skipped. Harmony still runs the postfix, and __state stays -1,
            // so Settle does nothing.
            if (!TraderPurse.CanPay(trader, item.m_shared.m_value * item.m_stack, player)) return false;

            // Counted last, only for a sale that goes ahead.
            __state = TraderPurse.PlayerCoins(player, __instance);
            return true;
        }

        // Takes whatever the sale paid out of the trader's purse.
        private static void Postfix(StoreGui __instance, int __state) => ValuableSale.Settle(__instance, __state);
    }

    internal static class ValuableSale
    {
        // Shared by both sell buttons: the coins the player gained since
        // coinsBefore come out of the trader's purse.
        internal static void Settle(StoreGui gui, int coinsBefore)
        {
            Player player = Player.m_localPlayer;
            // -1 marks a sale that was refused or had no purse.
            if (coinsBefore < 0 || player == null) return;
            // E.g. 120 coins before and 270 after takes 150 from her purse.
            int earned = TraderPurse.PlayerCoins(player, gui) - coinsBefore;
            if (earned > 0) TraderPurse.Spend(SellPanel.CurrentTrader(gui), earned);
        }
    }
}
