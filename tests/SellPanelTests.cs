/*
 * Tests the sell panel that a shop opens beside the store window. It checks which items it lists
 * and at what price, how rows are selected and sold, and when it refreshes and closes. It also
 * checks where the panel sits on screen and the tooltips of items the trader would buy. ShopTest
 * holds the helpers the shop tests share, which read the panel's rows and text by name.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace BetterTraders.Tests
{
    /// <summary>What the player sees of a shop and of the sell panel beside it.</summary>
    public abstract class ShopTest : WorldTest
    {
        /// <summary>
        /// Added after an item's description when the trader would buy that item.
        /// </summary>
        protected const string Flavor = "\n<color=#C8A464><i>Valuable to the right person.</i></color>";

        /// <summary>
        /// Null while no panel is open, which the tests after Hide rely on.
        /// </summary>
        protected static GameObject Panel => GameObject.Find("BetterTraders_SellPanel");

        protected int PlayerCoins => World.Bag.CountItems("$item_coins");

        /// <summary>Each offered ware as "prefab stack price".</summary>
        protected static string[] Offers(Trader trader) =>
            trader.GetAvailableItems().Select(i => i.m_prefab.name + " " + i.m_stack + " " + i.m_price).ToArray();

        /// <summary>Each shown row of the sell panel as "name price".</summary>
        protected static string[] Rows() =>
            Utils.FindChild(Panel.transform, "ListRoot").Cast<Transform>().Where(row => row.gameObject.activeSelf)
                .Select(row => Text(row, "name") + " " + Text(row, "price")).ToArray();

        /// <summary>
        /// Rows are named Offer_ followed by their index.
        /// </summary>
        protected static Transform Row(int index) => Utils.FindChild(Panel.transform, "Offer_" + index);

        /// <summary>
        /// The panel's sell button carries the name of the store's buy button and is found by that
        /// name within the panel.
        /// </summary>
        protected void ClickSell() =>
            Utils.FindChild(Panel.transform, World.Store.m_buyButton.name).GetComponent<Button>().onClick.Invoke();

        protected static string Text(Transform parent, string part) => Utils.FindChild(parent, part).GetComponent<TMP_Text>().text;

        /// <summary>
        /// GetWorldCorners fills bottom left, top left, top right, bottom right, so [1] is the top
        /// left and [2] the top right.
        /// </summary>
        protected static Vector3[] Corners(Transform rect)
        {
            var corners = new Vector3[4];
            ((RectTransform)rect).GetWorldCorners(corners);
            return corners;
        }
    }

    public class SellPanelTests : ShopTest
    {
        [Fact]
        public void HaldorsShopOpensTheSellPanelWithARowPerOfferAndSellsTheSelectedRow()
        {
            World.Give("AxeBronze", 1, 0, 0, 2);
            World.Give("Ruby", 2, 0, 1);
            World.Give("Copper", 10, 1, 1);
            World.Give("AxeBronze", 1, 2, 1, 2);
            World.Give("Wood", 20, 3, 1);
            World.Give("CookedMeat", 5, 4, 1);
            World.Give("Coins", 300, 7, 3);

            World.Store.Show(World.Haldor);

            // Ruby: its value 20 × 2. Copper: 2 × 1.2 × 10 × 0.05 = 1.2. AxeBronze ★2: (95 + 4 Bronze × 9 × 1.25) × 0.05 = 7.
            // CookedMeat: 1.6 × 5 × 0.05 = 0.4, at least 1. Wood is raw; the axe on the hotbar stays out.
            Assert.Equal(new[] { "Ruby x2 40", "Copper x10 1", "AxeBronze ★2 7", "CookedMeat x5 1" }, Rows());
            // While the panel is open, the holder of the store's own sell button is hidden.
            Assert.False(World.Store.m_sellButton.transform.parent.gameObject.activeSelf);
            // The first row starts selected.
            Assert.True(Row(0).Find("selected").gameObject.activeSelf);

            Row(1).GetComponent<Button>().onClick.Invoke();
            Assert.False(Row(0).Find("selected").gameObject.activeSelf);
            Assert.True(Row(1).Find("selected").gameObject.activeSelf);

            // Copper is selected, so its 10 go for 1 coin and its row leaves the list.
            ClickSell();

            Assert.Equal(301, PlayerCoins);
            Assert.Equal(0, World.Bag.CountItems("$item_copper"));
            Assert.Equal("TopLeft: Sold 10xCopper for 1 coins", World.Hud.m_shown.Last());
            Assert.Equal(new[] { "Ruby x2 40", "AxeBronze ★2 7", "CookedMeat x5 1" }, Rows());
        }

        [Fact]
        public void TheListFollowsTheInventoryOnTheNextFrameAndClosesWithTheStore()
        {
            World.Give("Copper", 10, 1, 1);
            World.Store.Show(World.Haldor);

            // Rubies given after Show appear only after a frame.
            World.Give("Ruby", 1, 2, 1);
            Assert.Equal(new[] { "Copper x10 1" }, Rows());
            Frame();
            Assert.Equal(new[] { "Copper x10 1", "Ruby 20" }, Rows());

            World.Store.Hide();
            // Hiding the store destroys the panel and shows the store's own sell button again.
            Assert.Null(Panel);
            Assert.True(World.Store.m_sellButton.transform.parent.gameObject.activeSelf);

            // Hildir's shop gets no panel and keeps the game's sell button.
            World.Store.Show(World.Hildir);
            Frame();
            Assert.Null(Panel);
            Assert.True(World.Store.m_sellButton.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ThePanelSitsRightOfTheStoreWindowOrLeftWhenTheScreenHasNoRoom()
        {
            // The store window is 400 wide, from x 760 to 1160, on a 1920 wide screen.
            World.Store.Show(World.Haldor);
            var store = Corners(World.Store.m_rootPanel.transform);
            Assert.Equal(new Vector3(760f, 840f, 0f), store[1]);

            // Right of it by the gap 8 and the offset 20: 1160 + 8 + 20.
            var panel = Corners(Panel.transform);
            Assert.Equal(new Vector3(1188f, 840f, 0f), panel[1]);
            // The panel is 400 wide, like the store window.
            Assert.Equal(1588f, panel[2].x);

            // 1160 + 400 + 8 passes a 1500 wide screen, so it goes left: 760 - 8 on the right edge, plus the offset 20.
            Screen.width = 1500;
            Frame();
            panel = Corners(Panel.transform);
            // The panel's top right after the move, at the same height as before.
            Assert.Equal(772f, panel[2].x);
            Assert.Equal(840f, panel[2].y);
        }

        [Fact]
        public void ItemsHaldorWouldBuyCarryTheFlavorLineRightAfterTheirDescription()
        {
            var ruby = World.Give("Ruby", 2, 0, 1);
            var wood = World.Give("Wood", 20, 1, 1);

            Assert.Equal("$item_ruby_description" + Flavor + "\nValue: 40\nWeight: 2.0", ruby.GetTooltip());
            // Wood gets neither the flavor line nor a value line.
            Assert.Equal("$item_wood_description\nWeight: 20.0", wood.GetTooltip());
        }

        [Fact]
        public void HoveringASellRowShowsTheItemsTooltipAfterTheDelay()
        {
            World.Give("Ruby", 2, 0, 1);
            World.Store.Show(World.Haldor);
            var row = Row(0);

            row.GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
            // After 0.25 seconds there is no tooltip yet; after another 0.5 there is.
            Frame(0.25f);
            Assert.Null(GameObject.Find("BetterTraders_Tooltip"));
            Frame(0.5f);

            var tooltip = GameObject.Find("BetterTraders_Tooltip");
            Assert.NotNull(tooltip);
            Assert.Equal("Ruby x2", Text(tooltip.transform, "Topic"));
            // The text holds the localized description, not the key GetTooltip gave above, and it
            // ends with the same flavor and value lines.
            Assert.Equal("A Ruby from the example world." + Flavor + "\nValue: 40\nWeight: 2.0", Text(tooltip.transform, "Text"));

            row.GetComponent<IPointerExitHandler>().OnPointerExit(new PointerEventData());
            // Leaving the row removes the tooltip at once.
            Assert.Null(GameObject.Find("BetterTraders_Tooltip"));
        }
    }
}
