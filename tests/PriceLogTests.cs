/*
 * Checks that with LogPrices on, opening Haldor's shop logs his price table to the console once.
 * Each item gets a line with its biome and source, its kind, its value and the boss key that
 * unlocks it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BetterTraders.Tests
{
    public class PriceLogTests : ShopTest
    {
        [Fact]
        public void OpeningHaldorsShopLogsThePriceTableOnce()
        {
            BetterTradersPlugin.LogPrices.Value = true;
            var console = Console.Out;
            var log = new StringWriter();
            // Console output goes into the writer and is put back in finally, even when Show
            // throws.
            Console.SetOut(log);
            try
            {
                World.Store.Show(World.Haldor);
                World.Store.Hide();
                World.Store.Show(World.Haldor);
            }
            finally
            {
                Console.SetOut(console);
            }

            var lines = log.ToString().Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // The shop is shown twice, yet the header appears once: the second Show logs no second
            // table.
            Assert.Single(lines, line => line == "[Info: Better Traders] Haldor's price table:");
            Assert.Contains("Bronze: BlackForest (crafted from Copper), Crafted, value 9, unlocked by defeated_gdking", lines);
            Assert.Contains("CookedMeat: Meadows (made from RawMeat), Cooked, value 1.6, unlocked by defeated_eikthyr", lines);
            Assert.Contains("RawMeat: Meadows (creature Boar), Raw, value 1, unlocked by defeated_eikthyr", lines);
            // Ruby has no known biome and no unlock key, so its line ends at the value.
            Assert.Contains("Ruby: unknown, Valuable, value 20", lines);
            Assert.Contains("Wood: Meadows (vegetation Beech), Raw, value 1, unlocked by defeated_eikthyr", lines);
        }
    }
}
