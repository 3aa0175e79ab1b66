/*
 * Checks that buying from Haldor pays into his purse and selling draws on it. It also checks that
 * the store window shows a purse label only for a trader that has a purse.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace BetterTraders.Tests
{
    public class PurseTests : ShopTest
    {
        private static string PurseShown()
        {
            // The label is found by name, and it is gone whenever the window shows no purse.
            var label = GameObject.Find("bt-trader-coins");
            return label != null ? label.GetComponentInChildren<TMP_Text>().text : null;
        }

        [Fact]
        public void BuyingFromHaldorFillsHisPurseAndSellingToHimEmptiesIt()
        {
            World.Give("Ruby", 2, 0, 1);
            World.Give("Coins", 300, 7, 3);
            World.Store.Show(World.Haldor);
            // StartingCoins 500 and 250 for Eikthyr.
            Assert.Equal(750, TraderPurse.Coins(World.Haldor));

            // Row 3 is 10 cooked meat at 48.
            World.Store.SelectItem(3);
            World.Store.m_buyButton.onClick.Invoke();
            Assert.Equal(10, World.Bag.CountItems("$item_cookedmeat"));
            Assert.Equal(300 - 48, PlayerCoins);
            Assert.Equal(750 + 48, TraderPurse.Coins(World.Haldor));

            ClickSell();
            Assert.Equal(252 + 40, PlayerCoins);
            Assert.Equal(798 - 40, TraderPurse.Coins(World.Haldor));
        }

        [Fact]
        public void TheStoreWindowShowsTheCoinsOfATraderWithAPurse()
        {
            World.Give("Ruby", 2, 0, 1);
            World.Store.Show(World.Haldor);
            Frame();
            Assert.Equal("750", PurseShown());

            ClickSell();
            Frame();
            Assert.Equal("710", PurseShown());

            World.Store.Hide();
            Frame();
            // Hiding the store removes the label.
            Assert.Null(PurseShown());

            World.Store.Show(World.Hildir);
            Frame();
            Assert.Equal("750", PurseShown());
            World.Store.Hide();

            // A trader made here with one ware has no purse, so no label is shown.
            var peddler = World.MakeTrader("Peddler", "$npc_peddler", ("Wood", 10, 5, ""));
            World.Store.Show(peddler);
            Frame();
            Assert.Null(PurseShown());
        }
    }
}
