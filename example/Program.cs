/*
 * Runs one scripted trading session. It turns the plugin names on the command line into types and
 * loads them, with Better Traders added last, through the chainloader. It then builds a world,
 * fills the player's grid and takes the store through showing, hovering, selling, buying, a second
 * trader and a chest handed to Hildir, printing rows, coins and HUD messages. The static world is
 * shared by every helper and is set before any of them runs. Each UI action is followed by Frame
 * before its results are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterTraders.Example
{
    /// <summary>
    /// The start: does the host's part that BepInEx and the game play for the installed plugin, on
    /// the stand-ins. It loads the plugins named on the command line (ConditionalConfigSync, Jatify,
    /// Azu) and Better Traders, sets up a small world and plays one visit, printing what the player
    /// sees.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The comparer ignores case, so "jatify" or "AZU" on the command line find the same
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, Type> Installable = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "ConditionalConfigSync", typeof(ConditionalConfigSync.Plugin) },
            { "Jatify", typeof(Jatify.UI.Plugin) },
            { "Azu", typeof(AzuExtendedPlayerInventory.Plugin) },
        };

        private static World world;

        private static void Main(string[] args)
        {
            // This is set before LoadPlugins because each plugin's constructor builds its .cfg
            // path from Paths.ConfigPath.
            Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            var plugins = new List<Type>();
            foreach (var name in args)
            {
                // One unknown name ends the run before any plugin is loaded, even if the other
                // names are valid.
                if (!Installable.TryGetValue(name, out var plugin))
                {
                    Console.WriteLine("Unknown plugin '" + name + "'; choose from " + string.Join(", ", Installable.Keys) + ".");
                    return;
                }
                plugins.Add(plugin);
            }
            // Better Traders is last in the list, but LoadPlugins still orders the types so that a
            // plugin's dependencies among them wake first.
            plugins.Add(typeof(BetterTradersPlugin));
            Chainloader.LoadPlugins(plugins.ToArray());
            Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, BetterTradersPlugin.Guid + ".cfg"));

            world = World.Build();
            world.DefeatBosses(1);
            // One chest already returned to Hildir, so she buys the next one.
            world.Hildir.UseItem(world.Player, world.Give("chest_hildir1", 1, 6, 1));
            world.Give("AxeBronze", 1, 0, 0, 2);
            world.Give("Ruby", 2, 0, 1);
            world.Give("Copper", 10, 1, 1);
            world.Give("AxeBronze", 1, 2, 1, 2);
            world.Give("Wood", 20, 3, 1);
            world.Give("CookedMeat", 5, 4, 1);
            var chest = world.Give("chest_hildir1", 1, 5, 1);
            // The bottom row, where Jatify's bars and Azu's equipment row sit.
            world.Give("Tin", 5, 0, 3);
            world.Give("Coins", 300, 7, 3);

            Console.WriteLine("\n== Haldor's shop ==");
            world.Store.Show(world.Haldor);
            Frame();
            Rows(world.Store.m_listRoot);
            var panel = GameObject.Find("BetterTraders_SellPanel").transform;
            Console.WriteLine("\n== Sell panel ==");
            Rows(Utils.FindChild(panel, world.Store.m_listRoot.name));

            Console.WriteLine("\n== Hovering the first row ==");
            var first = Utils.FindChild(panel, "Offer_0");
            // The call is null-conditional, so a row without a pointer-enter handler is simply not
            // hovered, and its tooltip keeps whatever text it already had.
            first.GetComponent<IPointerEnterHandler>()?.OnPointerEnter(new PointerEventData());
            Frame();
            // Without Jatify the panel shows its own tooltip; with it, the row's tooltip holds what Jatify's item tip shows.
            var tooltip = GameObject.Find("BetterTraders_Tooltip");
            Console.WriteLine(tooltip != null ? Utils.FindChild(tooltip.transform, "Text").GetComponent<TMP_Text>().text : Localization.instance.Localize(first.GetComponent<UITooltip>().m_text));

            Console.WriteLine("\n== Selling the first row ==");
            Coins();
            Utils.FindChild(panel, world.Store.m_buyButton.name).GetComponent<Button>().onClick.Invoke();
            Frame();
            Coins();

            var last = world.Store.m_listRoot.GetChild(world.Store.m_listRoot.childCount - 1);
            Console.WriteLine("\n== Buying " + Text(last, "name") + " for " + Text(last, "price") + " ==");
            world.Store.SelectItem(world.Store.m_listRoot.childCount - 2);
            world.Store.m_buyButton.onClick.Invoke();
            Frame();
            Coins();

            world.Store.Hide();
            Console.WriteLine("\n== The Bog Witch's shop ==");
            world.Store.Show(world.Witch);
            Frame();
            Rows(world.Store.m_listRoot);
            world.Store.Hide();

            Console.WriteLine("\n== Giving Hildir the spare chest ==");
            Console.WriteLine("Coins before: " + PlayerCoins());
            world.Hildir.UseItem(world.Player, chest);
            Console.WriteLine("Coins after: " + PlayerCoins());
            foreach (var message in world.Hud.m_shown) Console.WriteLine("Message: " + message);
        }

        /// <summary>One frame of the game: time moves on and the store updates.</summary>
        private static void Frame()
        {
            // Both clocks move on by one second, so checks in the store's Update that compare
            // against either clock see time pass.
            Time.time += 1f;
            Time.unscaledTime += 1f;
            world.Store.Update();
        }

        private static void Rows(Transform list)
        {
            foreach (Transform row in list)
            {
                // Inactive rows are skipped, so only the rows the store has switched on are
                // printed.
                if (!row.gameObject.activeSelf) continue;
                // Names are padded to 32 characters and prices to 6 to line up the columns; a
                // longer name is printed in full and shifts its price right.
                Console.WriteLine("  " + Text(row, "name").PadRight(32) + Text(row, "price").PadLeft(6));
            }
        }

        private static string Text(Transform row, string part) => Utils.FindChild(row, part).GetComponent<TMP_Text>().text;

        /// <summary>
        /// This sums every stack whose shared name is "$item_coins"; for example, stacks of 300 and
        /// 50 give 350.
        /// </summary>
        private static int PlayerCoins() => world.Bag.CountItems("$item_coins");

        private static void Coins()
        {
            // When no object has this name, Haldor's coins print as "-" instead of a number.
            var purse = GameObject.Find("bt-trader-coins");
            Console.WriteLine("Your coins: " + PlayerCoins() + ", Haldor's coins: " + (purse != null ? purse.GetComponentInChildren<TMP_Text>().text : "-"));
        }
    }
}
