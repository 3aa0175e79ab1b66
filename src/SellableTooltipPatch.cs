/*
 * Harmony postfix on the six-argument ItemData.GetTooltip overload. It adds a coloured, italic
 * flavor line only to ordinary tooltips, not crafting or appended ones. Prepare leaves the class
 * unpatched when that overload isn't found.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace BetterTraders
{
    // Items a trader would buy get the configured flavor line in their tooltip,
    // right under the description.
    [HarmonyPatch]
    internal static class SellableTooltipPatch
    {
        private const string FlavorColour = "#C8A464";

        private static MethodBase TargetMethod() =>
            AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });

        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
        {
            // Crafting and appended tooltips are left untouched.
            if (crafting || appending || item == null || __result == null) return;
            if (!BetterTradersPlugin.ModEnabled.Value || !BetterTradersPlugin.SellEnabled.Value) return;

            string flavor = BetterTradersPlugin.FlavorText.Value;
            if (string.IsNullOrEmpty(flavor)) return;

            // Any error in the price lookup counts as "wouldn't buy", so the tooltip still shows.
            try
            {
                if (!PriceTable.WouldBuy(item)) return;
            }
            catch (Exception)
            {
                return;
            }

            string description = item.m_shared.m_description ?? "";
            string line = "\n<color=" + FlavorColour + "><i>" + flavor + "</i></color>";
            // With description "A sword." and a result of "A sword.\n\nDamage…", the line is
            // inserted at index 8, straight after the description.
            if (description.Length > 0 && __result.StartsWith(description, StringComparison.Ordinal))
            {
                __result = __result.Insert(description.Length, line);
                return;
            }

            // Otherwise the leading newline is dropped, and the flavor line goes on top instead.
            __result = line.Substring(1) + "\n" + __result;
        }
    }
}
