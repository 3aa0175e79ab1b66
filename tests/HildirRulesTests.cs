/*
 * Checks how Hildir treats her chests. A spare chest, whose run key is already set, sells for its
 * listed price or else 100. A price of 0 or an open run leaves the chest to the game's own
 * turn-in. A chest from another player pays nothing, and her purse refuses a chest it can't cover.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterTraders.Tests
{
    public class HildirRulesTests : RuleWorldTest
    {
        private const string Sold = "Pleasure doing business!";

        [Fact]
        public void ASpareChestSellsForItsListedPriceOr100AndAPriceOf0LeavesItToTheTurnIn()
        {
            // Keys match whatever their case. "lots" is no number, so chest 2 gets the 100, as
            // does chest 4, which isn't listed, and chest 3's 0 hands it to the turn-in.
            BetterTradersPlugin.HildirChestPrices.Value = "CHEST_HILDIR1=150,chest_hildir2=lots,chest_hildir3=0";
            for (int n = 2; n <= 4; n++)
            {
                World.Item("chest_hildir" + n, ItemDrop.ItemData.ItemType.Misc, 1);
                // Chests 2 to 4 become turn-in items like the first, each setting its own run key.
                World.Hildir.m_useItems.Add(new Trader.TraderUseItem { m_prefab = World.ItemOf("chest_hildir" + n), m_removesItem = true, m_setsGlobalKey = "hildir" + n });
            }
            // With all four keys set, every run counts as returned, so each chest is a spare.
            for (int n = 1; n <= 4; n++) World.Zone.SetGlobalKey("hildir" + n);
            var chests = Enumerable.Range(1, 4).Select(n => World.Give("chest_hildir" + n, 1, n - 1, 1)).ToArray();

            Assert.True(World.Hildir.UseItem(World.Player, chests[0]));
            Assert.Equal(150, Count("Coins"));
            Assert.True(World.Hildir.UseItem(World.Player, chests[1]));
            Assert.True(World.Hildir.UseItem(World.Player, chests[3]));
            Assert.Equal(350, Count("Coins"));
            // Chest 3 is still taken, by the turn-in, but it pays nothing and shows no message.
            Assert.True(World.Hildir.UseItem(World.Player, chests[2]));
            Assert.Equal(350, Count("Coins"));

            Assert.DoesNotContain(World.Bag.GetAllItems(), item => item.m_shared.m_name.StartsWith("$item_chest"));
            Assert.Equal(new[] { "TopLeft: Sold chest_hildir1 for 150 coins", "TopLeft: Sold chest_hildir2 for 100 coins", "TopLeft: Sold chest_hildir4 for 100 coins" }, World.Hud.m_shown);
            Assert.Equal(new[] { Sold, Sold, Sold }, World.Hildir.m_said);
            // 500 + 250 for Eikthyr, less the 350 paid.
            World.Store.Show(World.Hildir);
            Assert.Equal(400, Purse());
        }

        [Fact]
        public void TheGameTakesTheChestWhileHerRunIsOpenOrWhenSomeoneElseHandsItIn()
        {
            // The key hildir1 isn't set yet, so the game takes the chest and sets the key, and
            // nothing is paid.
            Assert.True(World.Hildir.UseItem(World.Player, World.Give("chest_hildir1", 1, 0, 1)));
            Assert.True(World.Zone.GetGlobalKey("hildir1"));
            Assert.Equal(0, Count("chest_hildir1"));
            Assert.Equal(0, Count("Coins"));

            // A player other than the local one gets only the game's turn-in, even with the key
            // now set, and no message or line from her.
            var visitor = new GameObject("Visitor").AddComponent<Player>();
            var theirs = visitor.GetInventory().AddItem("chest_hildir1", 1, 1, 0, 0L, "");
            Assert.True(World.Hildir.UseItem(visitor, theirs));
            Assert.Equal(0, visitor.GetInventory().CountItems("$item_chest_hildir1"));
            Assert.Equal(0, visitor.GetInventory().CountItems("$item_coins"));
            Assert.Empty(World.Hud.m_shown);
            Assert.Empty(World.Hildir.m_said);
        }

        [Fact]
        public void HerPurseRefusesAChestItCannotCover()
        {
            // With no start coins and 50 for Eikthyr the purse holds 50, short of the chest's 100.
            BetterTradersPlugin.PurseStart.Value = 0;
            BetterTradersPlugin.PursePerBoss.Value = 50;
            World.Zone.SetGlobalKey("hildir1");

            // UseItem still reports the item used, though the chest stays with the player.
            Assert.True(World.Hildir.UseItem(World.Player, World.Give("chest_hildir1", 1, 0, 1)));
            Assert.Equal(new[] { "Center: Hildir can't afford that, only 50 coins left." }, World.Hud.m_shown);
            Assert.Equal(1, Count("chest_hildir1"));
            Assert.Equal(0, Count("Coins"));
            World.Store.Show(World.Hildir);
            Assert.Equal(50, Purse());
        }
    }
}
