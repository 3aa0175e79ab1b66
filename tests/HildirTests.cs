/*
 * Checks that once Hildir's run is returned, a second chest of the same kind sells to her for 100
 * out of her 750 coin purse.
 */
using System.Linq;
using Xunit;

namespace BetterTraders.Tests
{
    public class HildirTests : ShopTest
    {
        [Fact]
        public void HildirBuysAnotherChestOnceItsRunWasReturned()
        {
            var returned = World.Give("chest_hildir1", 1, 6, 1);
            var spare = World.Give("chest_hildir1", 1, 5, 1);
            // The first hand-in is the turn-in: the chest is taken, the player gets nothing and
            // the purse is untouched.
            Assert.True(World.Hildir.UseItem(World.Player, returned));
            Assert.Equal(0, PlayerCoins);
            Assert.Equal(750, TraderPurse.Coins(World.Hildir));

            Assert.True(World.Hildir.UseItem(World.Player, spare));

            Assert.Equal(0, World.Bag.CountItems("$item_chest_hildir1"));
            Assert.Equal(100, PlayerCoins);
            Assert.Equal("TopLeft: Sold chest_hildir1 for 100 coins", World.Hud.m_shown.Single());
            Assert.Equal(new[] { "Pleasure doing business!" }, World.Hildir.m_said);
            Assert.Equal(650, TraderPurse.Coins(World.Hildir));
        }
    }
}
