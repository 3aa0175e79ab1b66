using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BetterTraders.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ItemDrop.ItemData.ItemType;
using Biome = Heightmap.Biome;

namespace BetterTraders.Tests
{
    /// <summary>
    /// What the rule tests read off the store window (rows as "name = price", the trader's purse,
    /// the player's coins) and the gathered items they add to their world.
    /// </summary>
    public abstract class RuleWorldTest : WorldTest
    {
        /// <summary>Opens the trader's store afresh and reads its list.</summary>
        protected List<string> Shop(Trader trader, World world = null)
        {
            var store = (world ?? World).Store;
            store.Hide();
            store.Show(trader);
            return Rows(store.m_listRoot);
        }

        protected List<string> SellRows() => Rows(Utils.FindChild(SellPanelRoot(), "ListRoot"));

        /// <summary>The sell panel's button, which sells the selected (at first the top) row.</summary>
        protected void ClickSell() => Utils.FindChild(SellPanelRoot(), "Button").GetComponent<Button>().onClick.Invoke();

        /// <summary>The coins of the trader whose store is open, as the store shows them after a frame.</summary>
        protected int Purse()
        {
            Frame();
            var text = Utils.FindChild(World.Store.transform, "bt-trader-coins").GetComponentInChildren<TMP_Text>().text;
            return int.Parse(text, NumberStyles.Number, CultureInfo.CurrentCulture);
        }

        protected int Count(string item) => World.Bag.CountItems("$item_" + item.ToLowerInvariant());

        /// <summary>An item picked from a plant of its own in the given biomes.</summary>
        protected ItemDrop.ItemData.SharedData Gathered(string name, ItemDrop.ItemData.ItemType type, int maxStack, Biome biome = Biome.Meadows)
        {
            var shared = World.Item(name, type, maxStack);
            FoundIn(name, "Pickable_" + name, biome);
            return shared;
        }

        protected void FoundIn(string item, string source, Biome biome)
        {
            World.Source(source, biome).AddComponent<Pickable>().m_itemPrefab = World.ItemOf(item).gameObject;
        }

        private Transform SellPanelRoot() => Utils.FindChild(World.Store.transform, "BetterTraders_SellPanel");

        private static List<string> Rows(Transform list)
        {
            var rows = new List<string>();
            foreach (Transform row in list)
            {
                if (row.gameObject.activeSelf) rows.Add(Text(row, "name") + " = " + Text(row, "price"));
            }
            return rows;
        }

        private static string Text(Transform row, string part) => Utils.FindChild(row, part).GetComponent<TMP_Text>().text;
    }

    public class PricingRulesTests : RuleWorldTest
    {
        [Fact]
        public void ANarrowSourceCountsAtItsLowestBiomeAndBeatsABroadOneThatCountsAtItsHighest()
        {
            var broad = Biome.Meadows | Biome.BlackForest | Biome.Swamp;
            Gathered("Resin", Material, 50, broad);
            World.Item("Thistle", Material, 50);
            FoundIn("Thistle", "Thistle_fields", broad);
            FoundIn("Thistle", "Thistle_hills", Biome.Mountain | Biome.Plains);
            BetterTradersPlugin.LogPrices.Value = true;

            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Shop(World.Haldor);
            }
            finally
            {
                Console.SetOut(console);
            }

            var lines = log.ToString().Replace("\r", "").Split('\n');
            // Three biomes make a broad source: the Swamp, its highest, worth 10 a piece there.
            Assert.Contains("Resin: Swamp (vegetation Pickable_Resin (many biomes)), Raw, value 10, unlocked by defeated_bonemass", lines);
            // The two-biome source counts at the Mountain, not the Plains, and wins over the broad Swamp.
            Assert.Contains("Thistle: Mountain (vegetation Thistle_hills), Raw, value 16, unlocked by defeated_dragon", lines);
        }

        [Fact]
        public void BiomeOverridesReplaceAScannedTierAndOutlastTheDerivation()
        {
            BetterTradersPlugin.BiomeOverrides.Value = "Raspberry=BlackForest,Copper=Swamp";

            // The meads made from raspberries wait for gd_king now; the Black Forest jam is a meal,
            // one boss early.
            Assert.Equal(new[] { "BeltStrength = 950", "CookedMeat x10 = 48", "QueensJam x10 = 65" }, Shop(World.Haldor));

            World.DefeatBosses(2);
            Assert.Equal(new[]
            {
                "BeltStrength = 950", "YmirRemains = 120", "MeadBaseHealthMinor x10 = 338", "Tin x10 = 96",
                "MeadHealthMinor x10 = 68", "CookedMeat x10 = 48", "QueensJam x10 = 65",
            }, Shop(World.Haldor));

            // Copper stays in the Swamp though smelted from Black Forest ore, and Bronze follows it.
            World.DefeatBosses(3);
            var rows = Shop(World.Haldor);
            Assert.Contains("Copper x10 = 96", rows);
            Assert.Contains("Bronze x10 = 360", rows);
        }

        [Fact]
        public void MadeItemsTakeTheTierOfWhatTheyAreMadeFrom()
        {
            World.Recipe("Copper", 1, ("Wood", 3, 0));
            FoundIn("Bronze", "Bronze_cache", Biome.Meadows);

            // Copper: the lower of its smelting (Black Forest ore) and its recipe (Meadows wood),
            // worth its recipe's 3 wood × 1.25 = 3.75. Bronze, though found in the Meadows, is made
            // from Black Forest tin.
            Assert.Equal(new[]
            {
                "BeltStrength = 950", "Copper x10 = 150", "MeadBaseHealthMinor x10 = 338", "MeadHealthMinor x10 = 68",
                "CookedMeat x10 = 48", "QueensJam x10 = 65",
            }, Shop(World.Haldor));

            World.DefeatBosses(2);
            var rows = Shop(World.Haldor);
            // (2 × 3.75 + 2.4) × 1.25 = 12.375 a piece.
            Assert.Contains("Bronze x10 = 495", rows);
            Assert.Contains("Tin x10 = 96", rows);
        }

        [Fact]
        public void AConverterOfThisWorldGivesItsOutputTheTierOfItsInput()
        {
            Shop(World.Haldor);
            World.Item("Coal", Material, 50);
            World.Prefab(new GameObject("charcoal_kiln")).AddComponent<Smelter>().m_conversion.Add(
                new Smelter.ItemConversion { m_from = World.ItemOf("Wood"), m_to = World.ItemOf("Coal") });
            World.Db.CopyOtherDB(World.Db);

            // Coal comes from Meadows wood (worth 1): 1 × 1.2 a piece, sold once Eikthyr is down.
            Assert.Contains("Coal x10 = 48", Shop(World.Haldor));
        }

        [Fact]
        public void WareValuesComeFromOwnValueShopPriceFoodRecipeConversionOrTierUnlessOverridden()
        {
            BetterTradersPlugin.BuyMultiplier.Value = 2f;
            BetterTradersPlugin.FoodValue.Value = 0.1f;
            BetterTradersPlugin.CraftMarkup.Value = 1.5f;
            BetterTradersPlugin.ConversionMarkup.Value = 2f;
            BetterTradersPlugin.TierPrices.Value = "Meadows=4";
            BetterTradersPlugin.ValueOverrides.Value = "Pebble=0.01";
            // AmberDust's tier is set here, so only its value is under test.
            BetterTradersPlugin.BiomeOverrides.Value = "AmberDust=Meadows";
            BetterTradersPlugin.ExtraWares.Value = "Amber,Flint,Mushroom,Stone,Pebble,AmberDust";
            Gathered("Amber", Misc, 50).m_value = 5;
            Gathered("Flint", Material, 50);
            World.Haldor.m_items.Add(new Trader.TradeItem { m_prefab = World.ItemOf("Flint"), m_stack = 5, m_price = 60, m_requiredGlobalKey = "defeated_gdking" });
            World.Food(Gathered("Mushroom", Consumable, 50), 10, 30, 900);
            Gathered("Stone", Material, 20);
            Gathered("Pebble", Material, 50);
            World.Item("Torchwood", Material, 50);
            World.Recipe("Torchwood", 2, ("Wood", 6, 0), ("RawMeat", 4, 0));
            World.Item("AmberDust", Material, 50);
            World.Prefab(new GameObject("amber_mill")).AddComponent<Fermenter>().m_conversion.Add(
                new Fermenter.ItemConversion { m_from = World.ItemOf("Amber"), m_to = World.ItemOf("AmberDust"), m_producedItems = 4 });

            // Ten of each at twice the value a piece.
            var rows = Shop(World.Haldor);
            Assert.Contains("Amber x10 = 100", rows);       // its own 5
            Assert.Contains("Flint x10 = 240", rows);       // Haldor's own 60 for 5, while his listing waits for gd_king
            Assert.Contains("Mushroom x10 = 48", rows);     // 40 points × 900 s / 1500 s × 0.1
            Assert.Contains("Torchwood x10 = 600", rows);   // (6 + 4) wood and meat at 4 each, for 2, × 1.5
            Assert.Contains("AmberDust x10 = 50", rows);    // 5 / 4 × 2
            Assert.Contains("Stone x10 = 200", rows);       // 4 × 50 / 20 for stacking to 20
            Assert.Contains("Pebble x10 = 1", rows);        // 0.01 × 20 = 0.2, but at least 1
        }
    }
}
