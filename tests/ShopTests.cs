/*
 * Checks what Haldor and the Bog Witch offer as bosses fall, the game day advances and meal
 * settings change. Each offer is compared as a row of item name, stack size and price. Every test
 * changes plugin settings and the World fixture, so the expected rows depend on that fixture's
 * starting state.
 */
using UnityEngine;
using Xunit;

namespace BetterTraders.Tests
{
    public class ShopTests : ShopTest
    {
        [Fact]
        public void HaldorAddsTheWaresOfEachTierOnceItsBossKeyIsSet()
        {
            // Daily meals are off here, so the first assertion holds only fixed wares and no meal
            // rows.
            BetterTradersPlugin.DailyMeals.Value = false;

            // Values × 10 × 4: MeadBase 10 Raspberries × 0.675 × 1.25 = 8.4375; MeadHealthMinor 8.4375 / 6 × 1.2 = 1.6875.
            Assert.Equal(new[] { "BeltStrength 1 950", "MeadBaseHealthMinor 10 338", "MeadHealthMinor 10 68" }, Offers(World.Haldor));

            // Two defeated bosses unlock the next tier. YmirRemains is slotted among the earlier
            // wares and the Black Forest metals are appended at the end.
            World.DefeatBosses(2);

            // Copper and Tin 2 × 1.2 = 2.4; Bronze (2 × 2.4 + 2.4) × 1.25 = 9.
            Assert.Equal(new[]
            {
                "BeltStrength 1 950", "YmirRemains 1 120", "MeadBaseHealthMinor 10 338", "MeadHealthMinor 10 68",
                "Bronze 10 360", "Copper 10 96", "Tin 10 96",
            }, Offers(World.Haldor));
        }

        [Fact]
        public void HaldorOffersTheSameDiscountedMealsAllDayFromEachUnlockedBiome()
        {
            var food = ItemDrop.ItemData.ItemType.Consumable;
            // Three meals are added, two made from RawMeat and one from Guck. The Guck pickable is
            // tied to the Swamp, which puts GuckStew in that biome's meal pool.
            Example.World.Food(World.Item("BoarJerky", food, 20), 25, 25, 1500);
            Example.World.Food(World.Item("MeatStew", food, 10), 20, 20, 1500);
            World.Recipe("BoarJerky", 1, ("RawMeat", 1, 0));
            World.Recipe("MeatStew", 1, ("RawMeat", 2, 0));
            World.Item("Guck", ItemDrop.ItemData.ItemType.Material, 50);
            World.Source("Pickable_Guck", Heightmap.Biome.Swamp).AddComponent<Pickable>().m_itemPrefab = World.ItemOf("Guck").gameObject;
            Example.World.Food(World.Item("GuckStew", food, 10), 30, 30, 1500);
            World.Recipe("GuckStew", 1, ("Guck", 1, 0));

            // Food × 0.05 × 10 × 4 × 0.75: BoarJerky 50 → 75, MeatStew 40 → 60, CookedMeat 40 × 0.8 → 48,
            // QueensJam 54 × 0.8 → 64.8. Meadows meals draw two of three with System.Random(day × 1000 + 0);
            // the Black Forest's QueensJam comes with Eikthyr, the Swamp's GuckStew only with the Elder.
            var day0 = new[] { "BeltStrength 1 950", "MeadBaseHealthMinor 10 338", "MeadHealthMinor 10 68", "MeatStew 10 60", "BoarJerky 10 75", "QueensJam 10 65" };
            Assert.Equal(day0, Offers(World.Haldor));
            // At 1199 the rows still match day 0 and at 1200 they change, so a new day and a new
            // seeded draw begin at 1200.
            World.Net.m_netTime = 1199;
            Assert.Equal(day0, Offers(World.Haldor));

            World.Net.m_netTime = 1200;
            // The first three rows are the fixed wares, so slicing from index 3 leaves only the
            // meals.
            Assert.Equal(new[] { "BoarJerky 10 75", "CookedMeat 10 48", "QueensJam 10 65" }, Offers(World.Haldor)[3..]);

            // With one meal per biome, the Meadows contributes BoarJerky and the Black Forest its
            // QueensJam.
            BetterTradersPlugin.MealsPerBiome.Value = 1;
            Assert.Equal(new[] { "BoarJerky 10 75", "QueensJam 10 65" }, Offers(World.Haldor)[3..]);

            // Felling the second boss opens the Swamp pool, whose only meal is GuckStew.
            World.DefeatBosses(2);
            // 60 × 0.05 × 10 × 4 × 0.75.
            Assert.Contains("GuckStew 10 90", Offers(World.Haldor));
        }

        [Fact]
        public void TheBogWitchSellsTheIdolsOfUnlockedBiomesAfterHerOwnWares()
        {
            // Her own Feathers come first, then the tier-0 idols. After two bosses, the tier-1
            // pair is appended at double the price.
            Assert.Equal(new[] { "Feathers 10 50", "Upgrader0Armor 1 500", "Upgrader0Weapon 1 500" }, Offers(World.Witch));

            World.DefeatBosses(2);

            Assert.Equal(new[]
            {
                "Feathers 10 50", "Upgrader0Armor 1 500", "Upgrader0Weapon 1 500", "Upgrader1Armor 1 1000", "Upgrader1Weapon 1 1000",
            }, Offers(World.Witch));
        }
    }
}
