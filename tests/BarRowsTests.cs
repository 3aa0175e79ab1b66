/*
 * Checks that bar rows stay out of the sell list: the hotbar row 0 while HideBarItems is on, and
 * the bar rows of Jatify.UI when that plugin is loaded.
 */
using Xunit;

namespace BetterTraders.Tests
{
    public class BarRowsTests : ShopTest
    {
        [Fact]
        public void TheHotbarRowIsOfferedOnlyWithHideBarItemsOff()
        {
            World.Give("Ruby", 2, 0, 0);
            World.Give("Copper", 10, 1, 1);

            World.Store.Show(World.Haldor);
            Assert.Equal(new[] { "Copper x10 1" }, Rows());
            World.Store.Hide();

            // With the setting off, the rubies on the hotbar come back at 20 each, 40 for the two.
            BetterTradersPlugin.HideBarItems.Value = false;
            World.Store.Show(World.Haldor);
            Assert.Equal(new[] { "Ruby x2 40", "Copper x10 1" }, Rows());
        }
    }

    public class JatifyBarRowsTests : WithPluginTest
    {
        public JatifyBarRowsTests() : base(typeof(Jatify.UI.Plugin))
        {
        }

        [Fact]
        public void JatifysBarRowsAreKeptOutOfTheSellList()
        {
            World.Give("Copper", 10, 1, 1);
            World.Give("Ruby", 2, 0, 3);

            // SpecialRows.Start: the bottom row of the 4 high grid.
            World.Store.Show(World.Haldor);
            Assert.Equal(new[] { "Copper x10 1" }, Rows());
        }
    }
}
