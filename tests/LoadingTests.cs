using System.IO;
using System.Linq;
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
            var sync = ConditionalConfigSync.ConfigSync.ConfigSyncs.Single(s => s.Name == BetterTradersPlugin.Guid);
            Assert.Contains(BetterTradersPlugin.BuyMultiplier, sync.ConfigEntries);
            Assert.DoesNotContain(BetterTradersPlugin.SellLabel, sync.ConfigEntries);
            Assert.Equal("Lock Configuration", sync.LockingConfigEntry.Definition.Key);
        }
    }
}
