/*
 * Drives the trade rules through Shop rows (name, optional quality star, count and price) and
 * through SellRows for what Haldor buys from the player. Tests toggle settings for gear, refined
 * and crafted goods, extra and excluded items, ammo, sell multiplier, valuables, meal discount,
 * boss prefabs and idol prices. They also check Matches and IsHaldor against trader names. One
 * test builds its own world and destroys its objects in a finally block.
 */
using BetterTraders.Example;
using UnityEngine;
using Xunit;
using static ItemDrop.ItemData.ItemType;

namespace BetterTraders.Tests
{
    public class TradeRulesTests : RuleWorldTest
    {
        [Fact]
        public void HaldorSellsRefinedCraftedMaterialsAndMeadsButGearOnlyWhenAskedAndMealsOnlyOnTheMenu()
        {
            // Two bosses down brings the metals and both meals in alongside the meads.
            World.DefeatBosses(2);
            Assert.Equal(new[]
            {
                "BeltStrength = 950", "YmirRemains = 120", "MeadBaseHealthMinor x10 = 338", "MeadHealthMinor x10 = 68",
                "Bronze x10 = 360", "Copper x10 = 96", "Tin x10 = 96", "CookedMeat x10 = 48", "QueensJam x10 = 65",
            }, Shop(World.Haldor));

            // With gear on and refined goods, crafted materials and daily meals off, the metals,
            // the meals and MeadBaseHealthMinor drop out while AxeBronze appears.
            BetterTradersPlugin.SellsGear.Value = true;
            BetterTradersPlugin.SellsRefined.Value = false;
            BetterTradersPlugin.SellsCraftedMaterials.Value = false;
            BetterTradersPlugin.DailyMeals.Value = false;
            // The axe stacks to 1: 95 × 1 × 4. The meals stay off the list though meads are sold.
            Assert.Equal(new[] { "BeltStrength = 950", "YmirRemains = 120", "MeadHealthMinor x10 = 68", "AxeBronze = 380" }, Shop(World.Haldor));
        }

        [Fact]
        public void ExtraItemsAddWaresButNotPastExcludedItemsKeysOrTheirBoss()
        {
            World.Item("Charm", Material, 50);
            World.Recipe("Charm", 1, ("Wood", 2, 0));
            // A door that uses Charm as its m_keyItem makes Charm a key, which keeps it off the
            // list while ExcludeKeys is on.
            World.Prefab(new GameObject("crypt_door")).AddComponent<Door>().m_keyItem = World.ItemOf("Charm");
            World.Item("Keystone", Material, 50);
            World.Recipe("Keystone", 1, ("Wood", 4, 0));
            // Entries are split on commas with spaces trimmed. Wood is in both lists and the
            // exclusion wins, so no Wood row appears.
            BetterTradersPlugin.ExtraWares.Value = "RawMeat, Wood,CopperOre";
            BetterTradersPlugin.ExcludedItems.Value = "Wood,MeadHealthMinor";

            // CopperOre is held back because its Black Forest boss still lives. MeadHealthMinor is
            // held back because it is excluded.
            Assert.Equal(new[]
            {
                "BeltStrength = 950", "MeadBaseHealthMinor x10 = 338", "RawMeat x10 = 40", "CookedMeat x10 = 48", "QueensJam x10 = 65",
            }, Shop(World.Haldor));

            // With keys allowed and two bosses down, Charm, Keystone and CopperOre all appear.
            BetterTradersPlugin.ExcludeKeys.Value = false;
            World.DefeatBosses(2);
            var rows = Shop(World.Haldor);
            Assert.Contains("Charm x10 = 100", rows);       // 2 wood × 1.25 × 10 × 4
            Assert.Contains("Keystone x10 = 200", rows);
            Assert.Contains("CopperOre x10 = 80", rows);    // Black Forest ore, worth 2
        }

        [Fact]
        public void HaldorBuysAmmoOnlyWhenAllowedOrListedAndNeverRawMaterials()
        {
            World.Item("ArrowWood", Ammo, 100);
            World.Recipe("ArrowWood", 20, ("Wood", 8, 0));
            World.Item("ArrowFire", Ammo, 100);
            World.Recipe("ArrowFire", 20, ("Wood", 16, 0));
            // A multiplier of 1 pays each item's computed value unchanged.
            BetterTradersPlugin.SellMultiplier.Value = 1f;
            BetterTradersPlugin.ExtraPurchases.Value = "ArrowFire";
            World.Give("ArrowWood", 40, 0, 1);
            World.Give("ArrowFire", 40, 1, 1);
            World.Give("Wood", 20, 2, 1);
            World.Give("CopperOre", 20, 3, 1);

            // 16 wood for 20 arrows: 0.8 × 1.25 = 1 a piece.
            Shop(World.Haldor);
            // Only the listed ArrowFire is bought. ArrowWood waits for BuysAmmo, and Wood and
            // CopperOre are raw materials that are never bought.
            Assert.Equal(new[] { "ArrowFire x40 = 40" }, SellRows());

            BetterTradersPlugin.BuysAmmo.Value = true;
            Shop(World.Haldor);
            // ArrowWood takes 8 wood per 20 arrows, half of ArrowFire, so 40 arrows fetch 40 × 0.5
            // = 20.
            Assert.Equal(new[] { "ArrowWood x40 = 20", "ArrowFire x40 = 40" }, SellRows());
        }

        [Fact]
        public void SellPricesPayValuablesInFullAddUpgradesAndFollowTheMultiplier()
        {
            World.Give("Ruby", 2, 0, 1);
            World.Give("AxeBronze", 1, 1, 1, 3);
            World.Give("Tin", 5, 2, 1, 3);
            World.Give("CookedMeat", 5, 3, 1);

            // Ruby: 20 × 2 in full. Axe ★3: 95 + (4 + 8) bronze × 9 × 1.25 = 230. Tin ★3 has no
            // recipe: 2.4 + 2 × 1.2 = 4.8 a piece. Meat: 1.6 a piece.
            Shop(World.Haldor);
            // The ruby keeps its full 40, while the axe, tin and meat are scaled down by the
            // fixture's sell multiplier.
            Assert.Equal(new[] { "Ruby x2 = 40", "AxeBronze ★3 = 11", "Tin ★3 x5 = 1", "CookedMeat x5 = 1" }, SellRows());

            BetterTradersPlugin.SellMultiplier.Value = 0.5f;
            BetterTradersPlugin.ValuablesAtFullValue.Value = false;
            Shop(World.Haldor);
            // At 0.5 the ruby is halved too, now that valuables get no exception. The axe gives
            // 230 × 0.5 = 115, tin gives 4.8 × 5 × 0.5 = 12 and meat gives 1.6 × 5 × 0.5 = 4.
            Assert.Equal(new[] { "Ruby x2 = 20", "AxeBronze ★3 = 115", "Tin ★3 x5 = 12", "CookedMeat x5 = 4" }, SellRows());

            BetterTradersPlugin.SellMultiplier.Value = 0f;
            Shop(World.Haldor);
            // A zero multiplier drops every sale instead of listing zero prices.
            Assert.Empty(SellRows());

            BetterTradersPlugin.ValuablesAtFullValue.Value = true;
            Shop(World.Haldor);
            // Valuables at full value still sell even under a zero multiplier.
            Assert.Equal(new[] { "Ruby x2 = 40" }, SellRows());
        }

        [Fact]
        public void MealsUnlockOneBossEarlyAtTheMenuDiscount()
        {
            // A world where Eikthyr still lives.
            var fresh = World.Build();
            try
            {
                // No boss is defeated yet, so the meads are missing but CookedMeat is already
                // offered: meals unlock one boss early.
                Assert.Equal(new[] { "BeltStrength = 950", "CookedMeat x10 = 48" }, Shop(fresh.Haldor, fresh));

                fresh.DefeatBosses(1);
                Assert.Equal(new[]
                {
                    "BeltStrength = 950", "MeadBaseHealthMinor x10 = 338", "MeadHealthMinor x10 = 68", "CookedMeat x10 = 48", "QueensJam x10 = 65",
                }, Shop(fresh.Haldor, fresh));

                // Meat 1.6 and jam 2.16 a piece, 10 × 4 at half price.
                BetterTradersPlugin.MealDiscount.Value = 50f;
                var rows = Shop(fresh.Haldor, fresh);
                // 1.6 × 40 × 0.5 = 32, and for the jam 2.16 × 40 × 0.5 = 43.2, listed as 43.
                Assert.Contains("CookedMeat x10 = 32", rows);
                Assert.Contains("QueensJam x10 = 43", rows);
            }
            finally
            {
                // The separate world's store and objects are torn down even when an assertion
                // fails.
                fresh.Store.Hide();
                Object.Destroy(fresh.Store.gameObject);
                Object.Destroy(fresh.Db.gameObject);
            }
        }

        [Fact]
        public void AnIdolWhoseBossIsMissingWaitsForTheBossBeforeAndOneWithoutAPriceIsNotSold()
        {
            var tierZero = new[] { "Feathers x10 = 50", "Upgrader0Armor = 500", "Upgrader0Weapon = 500" };
            Assert.Equal(tierZero, Shop(World.Witch));

            // gd_missing names no prefab, so the Black Forest idols fall back on the Meadows boss.
            // That boss is already defeated in the shared World, so tier 1 appears.
            BetterTradersPlugin.BossPrefabs.Value = "Meadows=Eikthyr,BlackForest=gd_missing,Swamp=Bonemass";
            Assert.Equal(new[]
            {
                "Feathers x10 = 50", "Upgrader0Armor = 500", "Upgrader0Weapon = 500", "Upgrader1Armor = 1000", "Upgrader1Weapon = 1000",
            }, Shop(World.Witch));

            // Without a BlackForest price its idols disappear again, though their unlock condition
            // still holds.
            BetterTradersPlugin.IdolPrices.Value = "Meadows=500,Swamp=1500";
            Assert.Equal(tierZero, Shop(World.Witch));
        }

        [Fact]
        public void TraderNamesMatchTheNameOrThePrefabSkippingBlanksAndOnlyWhileEnabled()
        {
            var copy = Object.Instantiate(World.Haldor.gameObject).GetComponent<Trader>();
            var nameless = World.MakeTrader("Stranger", "");

            // Entries are trimmed. $npc_haldor matches only in its exact case, while hALDOR
            // matches with case ignored, also on an instantiated copy.
            Assert.True(BetterTradersPlugin.Matches(World.Haldor, "Hildir , $npc_haldor"));
            Assert.False(BetterTradersPlugin.Matches(World.Haldor, "$NPC_HALDOR"));
            Assert.True(BetterTradersPlugin.Matches(World.Haldor, "BogWitch,hALDOR "));
            Assert.True(BetterTradersPlugin.Matches(copy, "haldor"));
            // A trader with an empty name matches neither a list of blank entries nor a null list.
            Assert.False(BetterTradersPlugin.Matches(nameless, " , ,"));
            Assert.False(BetterTradersPlugin.Matches(nameless, null));
            Assert.True(BetterTradersPlugin.IsHaldor(World.Haldor));

            // Disabling the mod makes IsHaldor false even for Haldor himself.
            BetterTradersPlugin.ModEnabled.Value = false;
            Assert.False(BetterTradersPlugin.IsHaldor(World.Haldor));
        }
    }
}
