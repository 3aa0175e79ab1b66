using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BetterTraders
{
    /// <summary>
    /// Lets Hildir buy back her treasure chests: once a chest's quest key is already set,
    /// handing her another one sells it for coins instead of doing nothing.
    /// </summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.UseItem))]
    internal static class HildirChestPatch
    {
        // Trader.Say is non-public.
        private static readonly Action<Trader, List<string>, string> Say =
            AccessTools.MethodDelegate<Action<Trader, List<string>, string>>(
                AccessTools.Method(typeof(Trader), "Say",
                    new[] { typeof(List<string>), typeof(string) }));

        /// <summary>
        /// Sells the chest for its configured price: removes it, pays the coins, shows the
        /// sold message and plays Hildir's sell line and effect. Anything else - the mod or the
        /// option off, another trader, another user, or a chest whose quest isn't done yet -
        /// stays the stock behaviour.
        /// </summary>
        private static bool Prefix(Trader __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Returning true runs the stock UseItem. Returning false skips it, and __result
            // reports the item as handled.
            if (!BetterTradersPlugin.ModEnabled.Value || !BetterTradersPlugin.HildirBuysChests.Value) return true;
            if (!BetterTradersPlugin.Matches(__instance, BetterTradersPlugin.HildirName.Value)) return true;
            if (item == null || user == null || user != Player.m_localPlayer || ZoneSystem.instance == null) return true;
            foreach (var use in __instance.m_useItems)
            {
                // Only entries that consume the handed item can match a chest.
                if (use == null || use.m_prefab == null || !use.m_removesItem) continue;
                if (item.m_shared.m_name != use.m_prefab.m_itemData.m_shared.m_name) continue;
                // The first entry matching the chest decides. With its key unset the quest isn't
                // done, and the stock hand-in runs.
                if (string.IsNullOrEmpty(use.m_setsGlobalKey) || !ZoneSystem.instance.GetGlobalKey(use.m_setsGlobalKey))
                    return true;

                // The quest is already done for this chest: sell it.
                int price = ChestPrice(use.m_prefab.name);
                // A configured price of zero or less keeps the stock behaviour.
                if (price <= 0) return true;
                var inventory = user.GetInventory();
                // Read before the chest is removed; the flag is passed on to the coins.
                bool wasTraded = inventory.ItemCheated(item.m_shared.m_name, -1, true);
                // Only one chest of a stack is sold.
                inventory.RemoveItem(item, 1);
                var coin = StoreGui.instance != null ? StoreGui.instance.m_coinPrefab : null;
                // "Coins" is used when no store instance is around to name the prefab.
                string coinName = coin != null ? coin.gameObject.name : "Coins";
                inventory.AddItem(coinName, price, 1, 0, 0, "", wasTraded, false);
                var sellIcon = item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0
                    ? item.m_shared.m_icons[0] : null;
                user.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$msg_sold", new[] { item.m_shared.m_name, price.ToString() }),
                    0, sellIcon);
                // A failed reaction is only logged; the sale has already happened.
                try
                {
                    if (__instance.m_randomSell != null && __instance.m_randomSell.Count > 0)
                        Say(__instance, __instance.m_randomSell, "Sell");
                    __instance.m_randomSellFX.Create(__instance.transform.position, Quaternion.identity);
                }
                catch (Exception e)
                {
                    BetterTradersPlugin.Log.LogWarning("Hildir couldn't react to the sale: " + e.Message);
                }
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The price from the configured comma-separated "prefab=price" list; 100 for a
        /// prefab missing from it or a price that doesn't parse.
        /// </summary>
        private static int ChestPrice(string prefab)
        {
            foreach (var pair in BetterTradersPlugin.HildirChestPrices.Value.Split(','))
            {
                int at = pair.IndexOf('=');
                // Skips entries without '=' or with an empty name. Example: with "a=250,b=x", a
                // costs 250 and b costs 100. Names compare case-insensitively, and the first match
                // wins.
                if (at <= 0) continue;
                if (!string.Equals(pair.Substring(0, at).Trim(), prefab, StringComparison.OrdinalIgnoreCase)) continue;
                if (!int.TryParse(pair.Substring(at + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount)) return 100;
                return amount;
            }
            return 100;
        }
    }
}
