/*
 * Postfix on Trader.GetAvailableItems that appends entries to the list the game returns. An error
 * is logged and the list is kept with whatever was already added.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace BetterTraders
{
    // The shop lists: the Bog Witch adds her idols, Haldor his extra wares and meals.
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class TraderAvailableItemsPatch
    {
        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            if (BetterTradersPlugin.ModEnabled.Value && BetterTradersPlugin.WitchSellsIdols.Value &&
                BetterTradersPlugin.Matches(__instance, BetterTradersPlugin.WitchName.Value))
            {
                try { PriceTable.AppendIdols(__result); }
                catch (Exception ex) { BetterTradersPlugin.Log.LogError("Building the Bog Witch's idols failed: " + ex); }
                // The Bog Witch's branch returns here, so Haldor's wares and meals are never added
                // to her list.
                return;
            }

            if (!BetterTradersPlugin.IsHaldor(__instance)) return;
            try
            {
                // The table is ensured here too, since the list can be requested without
                // StoreGui.Show's prefix having built it.
                PriceTable.EnsureBuilt(__instance);
                PriceTable.AppendWares(__result);
                PriceTable.AppendMeals(__result);
            }
            catch (Exception ex)
            {
                BetterTradersPlugin.Log.LogError("Building Haldor's shop failed: " + ex);
            }
        }
    }
}
