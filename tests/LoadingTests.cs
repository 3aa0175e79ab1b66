/*
 * Checks the plugin's start-up: saved settings are bound and written, and shared ones are
 * registered for config sync. It also checks that the cached price table is emptied by a setting
 * change, a new ObjectDB or a copied one.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterTraders.Tests
{
    public class LoadingTests : WorldTest
    {
        [Fact]
        public void AwakeBindsTheSavedSettingsAndRegistersTheSharedOnes()
        {
            Assert.Equal(Host.SavedLabel, BetterTradersPlugin.SellLabel.Value);
            var file = File.ReadAllText(Path.Combine(Host.ConfigFolder, BetterTradersPlugin.Guid + ".cfg"));
            Assert.Contains("PriceMultiplier = 4", file);
            // The sync is found by the plugin's Guid. SellLabel stays local while BuyMultiplier is
            // shared.
            var sync = ConditionalConfigSync.ConfigSync.ConfigSyncs.Single(s => s.Name == BetterTradersPlugin.Guid);
            Assert.Contains(BetterTradersPlugin.BuyMultiplier, sync.ConfigEntries);
            Assert.DoesNotContain(BetterTradersPlugin.SellLabel, sync.ConfigEntries);
            Assert.Equal("Lock Configuration", sync.LockingConfigEntry.Definition.Key);
        }

        [Fact]
        public void ASettingChangeANewObjectDBAndACopiedOneEachEmptyThePriceTable()
        {
            int MeadPrice() => World.Haldor.GetAvailableItems().Single(ware => ware.m_prefab.name == "MeadBaseHealthMinor").m_price;
            var mead = World.Db.m_recipes.Single(recipe => recipe.m_item.name == "MeadBaseHealthMinor");
            // 10 Raspberries × 0.675 × 1.25 = 8.4375 a piece, 10 of them × PriceMultiplier 4.
            Assert.Equal(338, MeadPrice());

            // The change empties the table: 8.4375 × 10 × 2 = 168.75, rounded to 169.
            BetterTradersPlugin.BuyMultiplier.Value = 2f;
            Assert.Equal(169, MeadPrice());

            // The table is kept for the same ObjectDB and trader: a changed item shows only after a clear.
            mead.m_amount = 2;
            Assert.Equal(169, MeadPrice());
            // Adding this ObjectDB counts as a new one and empties the table. The instance is
            // pointed back at World.Db, so the next read uses the mead's amount of 2.
            var other = new GameObject("OtherDB").AddComponent<ObjectDB>();
            ObjectDB.instance = World.Db;
            // 8.4375 / 2 × 10 × 2 = 84.375.
            Assert.Equal(84, MeadPrice());

            other.m_items.AddRange(World.Db.m_items);
            other.m_recipes.AddRange(World.Db.m_recipes.Select(recipe => recipe == mead
                ? new Recipe { m_item = mead.m_item, m_amount = 4, m_resources = mead.m_resources }
                : recipe));
            // Copying in the other DB empties the table again and brings in the recipe that makes
            // 4.
            World.Db.CopyOtherDB(other);
            // 8.4375 / 4 × 10 × 2 = 42.1875.
            Assert.Equal(42, MeadPrice());
            // Destroyed so the extra ObjectDB doesn't outlive the test.
            Object.Destroy(other.gameObject);
        }
    }
}
