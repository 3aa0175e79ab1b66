using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;
using Random = UnityEngine.Random;

namespace BetterTraders
{
    // Hildir buys the little chests you turn in for her loot run - the hooks are
    // the vanilla ones in Trader.UseItem, and once a run is completed its chest
    // is paid for in coins.
    [HarmonyPatch(typeof(Trader), nameof(Trader.UseItem))]
    internal static class HildirChestPatch
    {
        /// <summary>
        /// Used when the list has no entry for the chest, or its price doesn't parse as an integer.
        /// </summary>
        internal const int DefaultChestPrice = 100;

        // One chest is sold per use.
        private const int ChestsSoldAtOnce = 1;

        private static readonly Action<Trader, List<string>, string> Say =
            AccessTools.MethodDelegate<Action<Trader, List<string>, string>>(
                AccessTools.Method(typeof(Trader), "Say", new[] { typeof(List<string>), typeof(string) }));

        /// <summary>
        /// Returning true lets vanilla UseItem run. Returning false skips it, and __result becomes
        /// UseItem's return value.
        /// </summary>
        private static bool Prefix(Trader __instance, Humanoid user, ItemData item, ref bool __result)
        {
            if (!BetterTradersPlugin.ModEnabled.Value ||
                !BetterTradersPlugin.HildirBuysChests.Value ||
                !BetterTradersPlugin.Matches(__instance, BetterTradersPlugin.HildirName.Value)) return true;
            // Only the local player's own inventory is changed here. Other users get the vanilla
            // path.
            if (item == null || user == null || user != Player.m_localPlayer || ZoneSystem.instance == null) return true;

            foreach (Trader.TraderUseItem useItem in __instance.m_useItems)
            {
                // Only turn-ins that take the item away are sold; any other use item is left to
                // vanilla.
                if (useItem == null || useItem.m_prefab == null || !useItem.m_removesItem) continue;
                if (item.m_shared.m_name != useItem.m_prefab.m_itemData.m_shared.m_name) continue;

                // Until the run is completed the chest is the vanilla turn-in.
                if (string.IsNullOrEmpty(useItem.m_setsGlobalKey) ||
                    !ZoneSystem.instance.GetGlobalKey(useItem.m_setsGlobalKey))
                    return true;

                // The list is keyed by the prefab's object name, not the localized item name.
                int price = ChestPrice(useItem.m_prefab.name);
                if (price <= 0) return true; // a price of zero or less leaves it to vanilla

                // Set before the purse check, so a refused sale still counts as handled and
                // vanilla doesn't take the chest as a plain turn-in.
                __result = true;
                // Her till pays when it's switched on; she refuses what it can't cover.
                if (TraderPurse.ActiveFor(__instance) && !TraderPurse.CanPay(__instance, price, user)) return false;

                // The purse is debited before the chest leaves, so it's paid from what CanPay just
                // checked.
                if (TraderPurse.ActiveFor(__instance)) TraderPurse.Spend(__instance, price);

                // The chest goes, the coins come in.
                Inventory inventory = user.GetInventory();
                // Read before removal; the coins carry the chest's cheated flag into the
                // inventory.
                bool cheated = inventory.ItemCheated(item.m_shared.m_name);
                inventory.RemoveItem(item, ChestsSoldAtOnce);
                var coin = StoreGui.instance != null ? StoreGui.instance.m_coinPrefab : null;
                string coinName = coin != null ? coin.gameObject.name : "Coins";
                // The whole price arrives as one stack of coins, e.g. a price of 150 adds 150
                // coins.
                inventory.AddItem(coinName, price, 1, 0, 0L, "", cheated);

                Sprite icon = item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0
                    ? item.m_shared.m_icons[0] : null;
                user.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$msg_sold", item.m_shared.m_name, price.ToString()), 0, icon);

                // The vanilla thanks for a sale.
                try
                {
                    // The trade is already done here, so a failure while reacting is only logged.
                    // It doesn't stop the return false below.
                    if (__instance.m_randomSell is { Count: > 0 }) Say(__instance, __instance.m_randomSell, "Sell");
                    __instance.m_randomSellFX.Create(__instance.transform.position,
                        Quaternion.identity, null, 1f, -1, default);
                }
                catch (Exception ex)
                {
                    BetterTradersPlugin.Log.LogWarning("Hildir couldn't react to the sale: " + ex.Message);
                }

                return false;
            }

            return true;
        }

        // The chest price list: "Chest_wood=25,Hildir_reward1=150" -
        // a chest with no price here is still sold, for 100.
        private static int ChestPrice(string prefab)
        {
            // Entries are comma-separated "prefab=price". The first entry whose name matches,
            // ignoring case, wins, and later duplicates are never read.
            foreach (string entry in BetterTradersPlugin.HildirChestPrices.Value.Split(','))
            {
                int split = entry.IndexOf('=');
                // Skips entries with no '=' or with an empty name before it.
                if (split <= 0) continue;
                if (!string.Equals(entry.Substring(0, split).Trim(), prefab, StringComparison.OrdinalIgnoreCase))
                    continue;
                // "Chest_wood=25" gives 25 and "Chest_wood=abc" gives 100. A zero or negative
                // price is returned as is, so the caller hands that chest to vanilla.
                return int.TryParse(entry.Substring(split + 1).Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int price)
                    ? price
                    : DefaultChestPrice;
            }

            return DefaultChestPrice;
        }
    }
}
