using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BetterTraders
{
    // A trader's purse: the coins she can pay when the player sells her
    // something. What the player pays for her wares goes in, what she pays for
    // a sale comes out. It's kept on her ZDO, starts at PurseStart, grows by
    // PursePerBoss for each listed boss defeated up to PurseMax, and is filled
    // back up after PurseRefreshDays days.
    internal static class TraderPurse
    {
        private const string CoinsKey = "BetterTraders.TraderCoins";
        private const string BossesKey = "BetterTraders.TraderCoinsBosses";
        private const string DayKey = "BetterTraders.TraderCoinsDay";
        private const string ChangeRpc = "BetterTraders_ChangeCoins";
        /// <summary>
        /// A stored coin count below zero is treated as unset and replaced by PurseStart.
        /// </summary>
        private const int Unset = -1;
        private const char KeySeparator = ',';

        internal static bool Active =>
            BetterTradersPlugin.PurseEnabled.Value && BetterTradersPlugin.SellEnabled.Value &&
            Player.m_localPlayer != null;

        /// <summary>
        /// Haldor's purse follows PurseEnabled and SellEnabled. Hildir and the Bog Witch have their
        /// own switches, and any other trader has no purse.
        /// </summary>
        internal static bool ActiveFor(Trader trader) => trader != null && Player.m_localPlayer != null &&
            (BetterTradersPlugin.IsHaldor(trader) ? Active
                : BetterTradersPlugin.IsHildir(trader) ? BetterTradersPlugin.HildirHasCoins.Value
                : BetterTradersPlugin.IsWitch(trader) && BetterTradersPlugin.WitchHasCoins.Value);

        // True when the purse doesn't apply or holds enough; otherwise the
        // seller is told how much is left.
        internal static bool CanPay(Trader trader, int amount, Humanoid seller)
        {
            if (!ActiveFor(trader)) return true;
            // An amount of zero or less always passes, since the purse is never below zero.
            if (Coins(trader) >= amount) return true;
            if (seller != null)
            {
                seller.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(trader.m_name) + " can't afford that, only " +
                    Coins(trader).ToString("N0") + " coins left.");
            }
            return false;
        }

        /// <summary>
        /// Counts coins by the store's coin prefab name.
        /// </summary>
        internal static int PlayerCoins(Player player, StoreGui gui) =>
            player.GetInventory().CountItems(gui.m_coinPrefab.m_itemData.m_shared.m_name);

        internal static void Register(Trader trader)
        {
            var view = View(trader);
            if (view == null) return;
            // Every client asks through the RPC; only the ZDO's owner writes, see Change.
            view.Register(ChangeRpc, (long sender, int amount) => Change(view, amount));
        }

        internal static int Coins(Trader trader)
        {
            var view = View(trader);
            return view == null ? 0 : Current(view.GetZDO()).Coins;
        }

        internal static bool Spend(Trader trader, int amount)
        {
            var view = View(trader);
            // Checked on this client's copy before asking; the owner still clamps at zero.
            if (view == null || Current(view.GetZDO()).Coins < amount) return false;
            view.InvokeRPC(ChangeRpc, -amount);
            return true;
        }

        internal static void Add(Trader trader, int amount)
        {
            var view = View(trader);
            if (view != null) view.InvokeRPC(ChangeRpc, amount);
        }

        private static ZNetView View(Trader trader)
        {
            var view = trader != null ? trader.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view : null;
        }

        // Applied only by the ZDO's owner.
        private static void Change(ZNetView view, int amount)
        {
            if (!view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            State state = Current(zdo);
            // The bosses and day are written too, so a boss top-up is recorded and never granted
            // again.
            zdo.Set(CoinsKey, Math.Max(0, state.Coins + amount));
            zdo.Set(BossesKey, string.Join(KeySeparator.ToString(), state.Bosses));
            // A day of -1, meaning the day is unknown, is never stored.
            if (state.Day >= 0) zdo.Set(DayKey, state.Day);
        }

        // The stored purse (PurseStart when unset), topped up by PursePerBoss
        // the first time each listed boss is found defeated, capped at
        // PurseMax; after PurseRefreshDays days it is filled back up to what
        // the start and the defeated bosses give.
        private static State Current(ZDO zdo)
        {
            int coins = zdo.GetInt(CoinsKey, Unset);
            if (coins < 0) coins = BetterTradersPlugin.PurseStart.Value;
            var bosses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The bosses already paid for, matched ignoring case.
            foreach (string key in zdo.GetString(BossesKey, "").Split(KeySeparator))
                if (key.Length > 0) bosses.Add(key);
            foreach (string key in BetterTradersPlugin.PurseBossKeys.Value.Split(KeySeparator))
            {
                string boss = key.Trim();
                if (boss.Length == 0 || bosses.Contains(boss) || !Defeated(boss)) continue;
                bosses.Add(boss);
                // With PurseMax 1000, PursePerBoss 250 and 900 coins, only 100 is added.
                int room = BetterTradersPlugin.PurseMax.Value - coins;
                if (room > 0) coins += Math.Min(BetterTradersPlugin.PursePerBoss.Value, room);
            }
            int today = Today();
            int last = zdo.GetInt(DayKey, Unset);
            // Refills only when both days are known and time hasn't gone backwards. It is saved
            // only by the next Change.
            if (today >= 0 && last >= 0 && today >= last && BetterTradersPlugin.PurseRefreshDays.Value > 0
                && today - last >= BetterTradersPlugin.PurseRefreshDays.Value)
            {
                // With PurseStart 500, PursePerBoss 250 and 2 bosses, the refill is 1000, capped
                // at PurseMax. Coins are raised to it, never lowered.
                int refill = Mathf.Min(BetterTradersPlugin.PurseStart.Value
                    + bosses.Count * BetterTradersPlugin.PursePerBoss.Value, BetterTradersPlugin.PurseMax.Value);
                coins = Math.Max(coins, refill);
            }
            else if (today >= 0 && last >= 0 && today >= last) today = last;
            return new State {Coins = Math.Max(0, coins), Bosses = bosses, Day = today};
        }

        /// <summary>
        /// Unset while the environment or network isn't up.
        /// </summary>
        private static int Today() =>
            EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : Unset;

        // A boss counts as defeated once its global key is set.
        private static bool Defeated(string key) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

        private sealed class State
        {
            internal int Coins;
            internal HashSet<string> Bosses;
            internal int Day;
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.Start))]
    internal static class TraderPurseRegisterPatch
    {
        /// <summary>
        /// Each trader registers its purse RPC on Start.
        /// </summary>
        private static void Postfix(Trader __instance) => TraderPurse.Register(__instance);
    }
}
