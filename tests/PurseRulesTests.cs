/*
 * Checks the rules of a trader's purse: its start and per-boss coins, and a cap that boss gains
 * keep but purchases pass. It also checks the refill after a set number of days and the refusal of
 * a sale the purse can't cover.
 */
using Xunit;

namespace BetterTraders.Tests
{
    public class PurseRulesTests : RuleWorldTest
    {
        /// <summary>Buys the given row of the open store with the store's buy button.</summary>
        private void Buy(int row)
        {
            World.Store.SelectItem(row);
            World.Store.m_buyButton.onClick.Invoke();
        }

        /// <summary>
        /// Net time is in seconds, so day 2 is twice the day length.
        /// </summary>
        private void Day(int day) => World.Net.m_netTime = day * (double)EnvMan.instance.m_dayLengthSec;

        [Fact]
        public void ThePurseStartsAtStartingCoinsAndPaysEachListedBossOnce()
        {
            BetterTradersPlugin.PurseStart.Value = 300;
            BetterTradersPlugin.PursePerBoss.Value = 100;
            BetterTradersPlugin.PurseBossKeys.Value = "defeated_eikthyr, defeated_bonemass";
            World.Give("Ruby", 2, 0, 1);
            World.Store.Show(World.Haldor);
            // 300 to start and 100 for Eikthyr; Bonemass isn't defeated yet.
            Assert.Equal(400, Purse());

            // The sale books Eikthyr as paid, so his 100 isn't added again.
            ClickSell();
            Assert.Equal(40, Count("Coins"));
            Assert.Equal(360, Purse());

            // The second boss's key isn't in PurseBossKeys, so nothing is added; the third boss is
            // paid 100.
            World.DefeatBosses(2);
            Assert.Equal(360, Purse());
            World.DefeatBosses(3);
            Assert.Equal(460, Purse());
        }

        [Fact]
        public void BossGainsStopAtMaxCoinsWhilePurchasesStillAddAboveIt()
        {
            BetterTradersPlugin.PurseMax.Value = 600;
            World.Give("Coins", 400, 7, 3);
            World.Store.Show(World.Haldor);
            // 500 + 250 would be 750, so the purse is capped at 600.
            Assert.Equal(600, Purse());

            // Row 1 costs 338 (400 − 62), and all of it goes into the purse past its cap.
            Buy(1);
            Assert.Equal(62, Count("Coins"));
            Assert.Equal(938, Purse());

            World.DefeatBosses(2);
            Assert.Equal(938, Purse());
        }

        [Fact]
        public void ThePurseFillsBackUpAfterRefreshDaysNeverDownAndNeverWithZeroDays()
        {
            World.Give("Ruby", 2, 0, 1);
            World.Give("Coins", 100, 7, 3);
            World.Store.Show(World.Haldor);
            ClickSell();
            // 750 less the rubies' 40.
            Assert.Equal(710, Purse());

            // One second short of day 2, nothing refills.
            World.Net.m_netTime = 2 * EnvMan.instance.m_dayLengthSec - 1;
            Assert.Equal(710, Purse());
            // Back to 500 + 250 for Eikthyr.
            Day(2);
            Assert.Equal(750, Purse());

            // Row 2 costs 68, which takes the purse to 818, above the 750 it refills to.
            Buy(2);
            Assert.Equal(818, Purse());
            Day(4);
            Assert.Equal(818, Purse());

            // Would fill up to 900 + 250.
            BetterTradersPlugin.PurseStart.Value = 900;
            // Zero refresh days turns refilling off, even after 40 days.
            BetterTradersPlugin.PurseRefreshDays.Value = 0;
            Day(40);
            Assert.Equal(818, Purse());
            BetterTradersPlugin.PurseRefreshDays.Value = 2;
            // Set back to 2, the next read refills the purse to 900 + 250.
            Assert.Equal(1150, Purse());
        }

        [Fact]
        public void ASaleThePurseCannotCoverIsRefusedAndChangesNothing()
        {
            BetterTradersPlugin.PurseStart.Value = 0;
            BetterTradersPlugin.PursePerBoss.Value = 30;
            World.Give("Ruby", 2, 0, 1);
            World.Give("Coins", 7, 7, 3);

            World.Store.Show(World.Haldor);
            // The 40 coin sale is more than the 30 coin purse, so it is refused with a message.
            ClickSell();
            World.Store.Hide();
            // The game's own sell button offers the first valuable, the rubies for 40.
            World.Store.Show(World.Witch);
            World.Store.m_sellButton.onClick.Invoke();

            Assert.Equal(new[] { "Center: Haldor can't afford that, only 30 coins left.", "Center: Bog Witch can't afford that, only 30 coins left." }, World.Hud.m_shown);
            Assert.Equal(2, Count("Ruby"));
            Assert.Equal(7, Count("Coins"));
            Assert.Equal(30, Purse());
            World.Store.Hide();
            World.Store.Show(World.Haldor);
            // Reopening the shop neither refills the purse nor pays a boss again.
            Assert.Equal(30, Purse());
        }
    }
}
