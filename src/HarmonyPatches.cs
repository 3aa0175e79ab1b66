using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterTraders
{
    // Adds a flavour line to an item's tooltip when the trader would buy it.
    // The line goes right after the item's description when the tooltip starts
    // with it; otherwise it is put in front of the whole tooltip. Crafting and
    // appended tooltips are left alone.
    //
    // The sellable test is PriceTable.WouldBuy; any throw from it means no line.
    [HarmonyPatch]
    internal static class SellableTooltipPatch
    {
        /// <summary>
        /// Picks the six-parameter static GetTooltip overload by exact signature; if the game
        /// changes that signature the lookup yields null.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(ItemDrop.ItemData),
                nameof(ItemDrop.ItemData.GetTooltip),
                new Type[] {
                    typeof(ItemDrop.ItemData),
                    typeof(int),
                    typeof(bool),
                    typeof(float),
                    typeof(int),
                    typeof(bool) });
        }

        /// <summary>
        /// Harmony skips this patch when the overload is not found, instead of failing to patch.
        /// </summary>
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(
            ItemDrop.ItemData item,
            bool crafting,
            bool appending,
            ref string __result)
        {
            if (crafting || appending || item == null || __result == null) return;
            if (!BetterTradersPlugin.ModEnabled.Value || !BetterTradersPlugin.SellEnabled.Value) return;
            var flavor = BetterTradersPlugin.FlavorText.Value;
            if (string.IsNullOrEmpty(flavor)) return;
            // A throw while pricing counts as "would not buy", so a tooltip is never broken by the
            // price lookup.
            try { if (!PriceTable.WouldBuy(item)) return; }
            catch (Exception) { return; }

            // A null description becomes empty, and an empty description never matches, so such
            // items take the prepend branch.
            var name = item.m_shared.m_description ?? "";
            var injected = "\n<color=#C8A464><i>" + flavor + "</i></color>";
            // Ordinal comparison: the test is on the exact characters of the description, not on
            // culture rules.
            if (name.Length > 0 && __result.StartsWith(name, StringComparison.Ordinal))
            {
                // Inserting at the description's length puts the line directly after it, before
                // whatever followed.
                __result = __result.Insert(name.Length, injected);
            }
            else
            {
                // The tooltip doesn't start with the description: put the line
                // in front, without its leading newline.
                __result = injected.Substring(1) + "\n" + __result;
            }
        }
    }

    // Adds the Bog Witch's idols or Haldor's wares to the trader's item list.
    //
    // GetAvailableItems feeds the buy panel as well as later reads of the list,
    // so the extra rows are added here rather than when the panel is shown.
    [HarmonyPatch(typeof(Trader),
        nameof(Trader.GetAvailableItems))]
    internal static class TraderAvailableItemsPatch
    {
        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            // The witch branch returns early, so a trader matching WitchName never also gets
            // Haldor's wares.
            if (BetterTradersPlugin.ModEnabled.Value
                && BetterTradersPlugin.WitchSellsIdols.Value
                && BetterTradersPlugin.Matches(__instance, BetterTradersPlugin.WitchName.Value))
            {
                try { PriceTable.AppendIdols(__result); }
                catch (Exception e)
                {
                    BetterTradersPlugin.Log.LogError("Building the Bog Witch's idols failed: " + e);
                }
                return;
            }

            if (!BetterTradersPlugin.IsHaldor(__instance)) return;

            try
            {
                // Prices are built before appending, since AppendWares reads them; a failure is
                // logged and the list is left as it was built so far.
                PriceTable.EnsureBuilt(__instance);
                PriceTable.AppendWares(__result);
            }
            catch (Exception e)
            {
                BetterTradersPlugin.Log.LogError("Building Haldor's shop failed: " + e);
            }
        }
    }

    // Prices Haldor's items before the panel opens, then hides the vanilla sell
    // button and opens SellPanel (or closes it for any other trader).
    [HarmonyPatch(typeof(StoreGui),
        nameof(StoreGui.Show))]
    internal static class StoreShowPatch
    {
        // The sell button's parent when it is a holder of its own, otherwise the
        // sell button itself.
        internal static GameObject SellButtonHolder(StoreGui gui)
        {
            if (gui == null || gui.m_sellButton == null) return null;
            var parent = gui.m_sellButton.transform.parent;
            // A parent that is the root panel is not treated as a holder, so hiding never takes
            // the whole panel down.
            if (parent != null && gui.m_rootPanel != null && parent != gui.m_rootPanel.transform)
                return parent.gameObject;
            return gui.m_sellButton.gameObject;
        }

        private static void Prefix(Trader trader)
        {
            // Pricing runs before Show, so the panel has prices when it opens.
            if (!BetterTradersPlugin.IsHaldor(trader)) return;
            try { PriceTable.EnsureBuilt(trader); }
            catch (Exception e)
            {
                BetterTradersPlugin.Log.LogError("Pricing Haldor's items failed: " + e);
            }
        }

        private static void Postfix(StoreGui __instance, Trader trader)
        {
            var haldor = BetterTradersPlugin.IsHaldor(trader);

            // The vanilla button stays visible for other traders and when selling through this mod
            // is turned off.
            SellButtonHolder(__instance)?.SetActive(!haldor || !BetterTradersPlugin.SellEnabled.Value);

            if (haldor) SellPanel.Open(__instance);
            else SellPanel.Close();
        }
    }

    // Closes the sell panel and brings the vanilla sell button back.
    [HarmonyPatch(typeof(StoreGui), "Hide")]
    internal static class StoreHidePatch
    {
        private static void Postfix(StoreGui __instance)
        {
            SellPanel.Close();

            // Always restored on hide, so the next trader starts with the vanilla button shown.
            StoreShowPatch.SellButtonHolder(__instance)?.SetActive(true);
        }
    }

    // Drives the sell panel every frame while the store is updated.
    [HarmonyPatch(typeof(StoreGui), "Update")]
    internal static class StoreUpdatePatch
    {
        private static void Postfix(StoreGui __instance)
        {
            SellPanel.Tick(__instance);
        }
    }

    // The item database was replaced by another one's items: drop cached prices.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDBCopyPatch
    {
        private static void Postfix()
        {
            // Cached prices refer to the old database's items and would be stale after the copy.
            PriceTable.Clear();
        }
    }

    // A fresh item database: drop cached prices.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        private static void Postfix()
        {
            PriceTable.Clear();
        }
    }
}
