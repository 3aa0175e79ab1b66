using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace BetterTraders
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class BetterTradersPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.bettertraders";
        public const string Name = "Better Traders";
        public const string Version = "1.0.2";

        private const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        private static bool ConfigSyncAvailable;
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> ModEnabled;

        // Which trader is Haldor
        internal static ConfigEntry<string> TraderName;

        // Buying: what Haldor sells
        internal static ConfigEntry<bool> BuyEnabled;
        internal static ConfigEntry<float> BuyMultiplier;
        internal static ConfigEntry<int> BuyStackSize;

        internal static ConfigEntry<bool> SellsRefined;
        internal static ConfigEntry<bool> SellsCraftedMaterials;
        internal static ConfigEntry<bool> SellsFood;
        internal static ConfigEntry<bool> SellsGear;
        internal static ConfigEntry<string> ExtraWares;
        internal static ConfigEntry<string> ExcludedItems;
        internal static ConfigEntry<bool> ExcludeKeys;

        // Selling: what Haldor will take from the player
        internal static ConfigEntry<bool> BuysCrafted;
        internal static ConfigEntry<bool> BuysProcessed;
        internal static ConfigEntry<string> ExtraPurchases;
        internal static ConfigEntry<bool> SellEnabled;
        internal static ConfigEntry<string> SellLabel;
        internal static ConfigEntry<string> FlavorText;
        internal static ConfigEntry<string> SellTitle;
        internal static ConfigEntry<float> SellPanelGap;
        internal static ConfigEntry<float> SellPanelOffsetX;
        internal static ConfigEntry<float> SellPanelOffsetY;

        // Pricing
        internal static ConfigEntry<float> SellMultiplier;
        internal static ConfigEntry<bool> ValuablesAtFullValue;
        internal static ConfigEntry<string> TierPrices;
        internal static ConfigEntry<float> CraftMarkup;
        internal static ConfigEntry<float> ConversionMarkup;
        internal static ConfigEntry<float> FoodValue;
        internal static ConfigEntry<string> ValueOverrides;
        internal static ConfigEntry<string> BiomeOverrides;
        internal static ConfigEntry<string> BossPrefabs;
        internal static ConfigEntry<bool> LogPrices;

        // The Bog Witch selling the idols used to upgrade gear
        internal static ConfigEntry<bool> WitchSellsIdols;
        internal static ConfigEntry<string> WitchName;
        internal static ConfigEntry<string> IdolPrices;
        internal static ConfigEntry<string> Idols;

        // Hildir buying back more of a chest once one has been returned
        internal static ConfigEntry<bool> HildirBuysChests;
        internal static ConfigEntry<string> HildirName;
        internal static ConfigEntry<string> HildirChestPrices;

        private void Awake()
        {
            Log = Logger;
            // Checked once, before any entry is bound, because BindShared reads this flag to
            // decide whether to register each entry for syncing.
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
            if (ConfigSyncAvailable)
            {
                // Must run before any AddConfigEntry or AddLockingConfigEntry call, since those
                // cast the stored sync object and would fail on null.
                ConfigSyncCompat.Initialize(Guid, Name, Version);
            }

            // The lock entry is bound with plain Config.Bind and registered as the locking entry
            // rather than a normal synced one.
            var lockConfig = Config.Bind("General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddLockingConfigEntry(lockConfig);
            }

            ModEnabled = BindShared("General", "Enabled", true,
                "Lets Haldor buy crafted goods from you and sell refined goods once you have beaten the boss of the biome they come from.");
            TraderName = BindShared("General", "TraderName", "Haldor",
                "Prefab name of Haldor. Several can be listed, separated by commas.");

            BuyEnabled = BindShared("Buying", "Enabled", true,
                "Add items to Haldor's shop. Each item only appears once the boss of the biome it comes from has been defeated on the world.");
            // Haldor sells at value × 4 by default and buys at value × 0.05, so reselling an item
            // to him returns about one eightieth of its price.
            BuyMultiplier = BindShared("Buying", "PriceMultiplier", 4f,
                new ConfigDescription("Haldor's selling price is an item's value times this. Higher makes buying more expensive.", new AcceptableValueRange<float>(0.1f, 100f)));
            BuyStackSize = BindShared("Buying", "StackSize", 10,
                new ConfigDescription("How many of a stackable item one purchase gives, capped at the item's stack size.", new AcceptableValueRange<int>(1, 100)));

            SellsRefined = BindShared("Buying", "SellsRefined", true,
                "Haldor sells what comes out of a smelter, blast furnace, kiln, eitr refinery, spinning wheel or windmill: metal bars, coal, refined eitr, linen thread and flour. Never the ore or raw material that goes in.");
            SellsCraftedMaterials = BindShared("Buying", "SellsCraftedMaterials", true,
                "Haldor sells crafted materials such as bronze, iron nails and chains.");
            SellsFood = BindShared("Buying", "SellsFood", true,
                "Haldor sells cooked and prepared food and meads.");
            SellsGear = BindShared("Buying", "SellsGear", false,
                "Haldor also sells crafted weapons, armour and tools.");
            ExtraWares = BindShared("Buying", "ExtraItems", "",
                "Comma separated item prefab names Haldor also sells, on top of the groups above. They still unlock with their biome's boss.");
            ExcludedItems = BindShared("Buying", "ExcludedItems", "Coins,CryptKey,Wishbone,DvergrKey,TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen,TrophyGoblinKing,TrophySeekerQueen,TrophyFader",
                "Comma separated item prefab names Haldor never sells, even if they belong to a group above.");
            ExcludeKeys = BindShared("Buying", "ExcludeKeys", true,
                "Haldor never sells keys: any item that opens a door, or whose name contains \"key\".");

            SellEnabled = BindShared("Selling", "Enabled", true,
                "Let Haldor buy crafted and processed goods and valuables from you. A sell panel next to his shop lists everything you carry that he'll buy.");
            // Panel text and layout entries use Config.Bind directly, so each player keeps their
            // own values and the server never overrides them.
            SellLabel = Config.Bind("Selling", "ButtonLabel", "Sell", "Text on the sell panel's button.");
            FlavorText = Config.Bind("Selling", "FlavorText", "Valuable to the right person.",
                "Line added under the description of every item Haldor would buy, when you hover over it. Leave empty to turn it off.");
            SellTitle = Config.Bind("Selling", "PanelTitle", "Sell",
                "Title of the sell panel, in place of the shop's title.");
            SellPanelGap = Config.Bind("Selling", "PanelGap", 8f,
                new ConfigDescription("Space in pixels between Haldor's shop and the sell panel.", new AcceptableValueRange<float>(-500f, 500f)));
            SellPanelOffsetX = Config.Bind("Selling", "PanelOffsetX", 20f,
                new ConfigDescription("Moves the sell panel right (positive) or left (negative) from its place next to the shop.", new AcceptableValueRange<float>(-1000f, 1000f)));
            SellPanelOffsetY = Config.Bind("Selling", "PanelOffsetY", 0f,
                new ConfigDescription("Moves the sell panel up (positive) or down (negative).", new AcceptableValueRange<float>(-1000f, 1000f)));
            BuysCrafted = BindShared("Selling", "BuysCrafted", true,
                "Haldor buys anything made at a workbench, forge or other crafting station: gear, tools, food and crafted materials.");
            BuysProcessed = BindShared("Selling", "BuysProcessed", true,
                "Haldor buys smelted, cooked and fermented goods: metal bars, coal, cooked meat, meads and the like.");
            ExtraPurchases = BindShared("Selling", "ExtraItems", "Sap,Softtissue",
                "Comma separated item prefab names Haldor also buys, for rare gathered goods a trader would want. He never buys raw materials such as wood, stone or ore unless they are listed here.");

            SellMultiplier = BindShared("Selling", "PriceMultiplier", 0.05f,
                new ConfigDescription("Haldor pays an item's value times this. Lower means he pays less.", new AcceptableValueRange<float>(0f, 10f)));
            ValuablesAtFullValue = BindShared("Selling", "ValuablesAtFullValue", true,
                "Valuables like amber, rubies and silver necklaces still sell for their full vanilla value.");

            // The values are per raw item from each biome. Crafted and processed items build on
            // these through CraftMarkup and ConversionMarkup. For example, a crafted item from two
            // Swamp materials worth 10 each is 2 × 10 × 1.25 = 25.
            TierPrices = BindShared("Pricing", "BiomeValues", "Meadows=1,BlackForest=2,Swamp=10,Ocean=10,Mountain=16,Plains=25,Mistlands=35,AshLands=45,DeepNorth=60",
                "Value of one raw material from each biome, before stack size is taken into account. Crafted, smelted and cooked items are worth what goes into them, and items Haldor already sells keep his price as their value.");
            CraftMarkup = BindShared("Pricing", "CraftMarkup", 1.25f,
                new ConfigDescription("A crafted item is worth its ingredients times this.", new AcceptableValueRange<float>(1f, 10f)));
            ConversionMarkup = BindShared("Pricing", "ConversionMarkup", 1.2f,
                new ConfigDescription("A smelted, cooked or fermented item is worth what goes in times this.", new AcceptableValueRange<float>(1f, 10f)));
            FoodValue = BindShared("Pricing", "FoodValue", 0.05f,
                new ConfigDescription("Food is valued by what it gives you instead of its ingredients: health, stamina and eitr added up, times this. Food that lasts longer than usual is worth a bit more.", new AcceptableValueRange<float>(0f, 10f)));
            ValueOverrides = BindShared("Pricing", "ValueOverrides", "",
                "Comma separated ItemPrefab=value pairs that replace the worked out value of one item, for example Wood=2,Iron=40.");
            BiomeOverrides = BindShared("Pricing", "BiomeOverrides", "IronScrap=Swamp,SurtlingCore=BlackForest,AncientSeed=BlackForest,WitheredBone=Swamp,Crystal=Mountain,DragonEgg=Mountain,BlackMetalScrap=Plains,BugMeat=Mistlands,Carapace=Mistlands,BlackCore=Mistlands,Softtissue=Mistlands,Sap=Mistlands,RoyalJelly=Mistlands,DvergrNeedle=Mistlands",
                "Comma separated ItemPrefab=Biome pairs for items whose biome can't be worked out, mostly loot from dungeons. Biomes: Meadows, BlackForest, Swamp, Ocean, Mountain, Plains, Mistlands, AshLands, DeepNorth.");
            BossPrefabs = BindShared("Pricing", "BossPrefabs", "Meadows=Eikthyr,BlackForest=gd_king,Swamp=Bonemass,Ocean=Bonemass,Mountain=Dragon,Plains=GoblinKing,Mistlands=SeekerQueen,AshLands=Fader,DeepNorth=FrozenKing",
                "Comma separated Biome=BossPrefab pairs. Items from a biome are sold once that boss has been defeated on the world.");
            // Debug logging stays local to each player too.
            LogPrices = Config.Bind("Debug", "LogPrices", false,
                "Write every item's biome, value and prices to the log the first time Haldor's shop opens.");

            WitchSellsIdols = BindShared("Bog Witch", "SellsIdols", true,
                "The Bog Witch sells the idols used to upgrade gear at the Forge of Potential. Each idol only appears once the boss of its biome has been defeated.");
            WitchName = BindShared("Bog Witch", "TraderName", "BogWitch",
                "Prefab name of the Bog Witch. Several can be listed, separated by commas.");
            // A biome that has no boss falls back to the boss of the biome before it, as the
            // description states.
            Idols = BindShared("Bog Witch", "Idols",
                "Upgrader0Armor=Meadows,Upgrader0Weapon=Meadows,Upgrader1Armor=BlackForest,Upgrader1Weapon=BlackForest,Upgrader2Armor=Swamp,Upgrader2Weapon=Swamp,Upgrader3Armor=Mountain,Upgrader3Weapon=Mountain,Upgrader4Armor=Plains,Upgrader4Weapon=Plains,Upgrader5Armor=Mistlands,Upgrader5Weapon=Mistlands,Upgrader6Armor=AshLands,Upgrader6Weapon=AshLands,Upgrader7Armor=DeepNorth,Upgrader7Weapon=DeepNorth",
                "Comma separated IdolPrefab=Biome pairs: the idols the Bog Witch sells and the biome whose boss unlocks each. If a biome's boss can't be found, the idol unlocks with the boss before it.");
            IdolPrices = BindShared("Bog Witch", "IdolPrices", "Meadows=500,BlackForest=1000,Swamp=1500,Ocean=1500,Mountain=2500,Plains=3500,Mistlands=5000,AshLands=7000,DeepNorth=9000",
                "Comma separated Biome=coins pairs: what one idol from each biome costs.");

            HildirBuysChests = BindShared("Hildir", "BuysExtraChests", true,
                "Once you have returned one of Hildir's chests, she buys any more of that chest you bring her. Use the chest on her as you would to return it.");
            HildirName = BindShared("Hildir", "TraderName", "Hildir",
                "Prefab name of Hildir. Several can be listed, separated by commas.");
            // Chests not listed here sell for 100 coins, as the description states.
            HildirChestPrices = BindShared("Hildir", "ChestPrices", "chest_hildir1=100,chest_hildir2=200,chest_hildir3=300",
                "Comma separated ChestPrefab=coins pairs. A chest that isn't listed sells for 100 coins.");

            // Any changed setting, shared or local, empties the price cache so prices are worked
            // out again from the new values on next use.
            Config.SettingChanged += (sender, args) =>
            {
                PriceTable.Clear();
            };

            // Patches are applied last, after every entry is bound, so no patched method can read
            // a ConfigEntry that is still null.
            new Harmony(Guid).PatchAll();
        }

        /// <summary>
        /// Wraps a plain text description so callers without a value range can use the same path.
        /// </summary>
        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            return BindShared(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Every gameplay setting is bound through here so the same entry gets synced when the
        /// library is present and still works as a plain local entry without it.
        /// </summary>
        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddConfigEntry(entry);
            }
            return entry;
        }

        /// <summary>Is this trader one of the named ones?</summary>
        internal static bool Matches(Trader trader, string names)
        {
            // A null trader never matches, so callers can pass a lookup result without checking it
            // first.
            if (trader == null) return false;
            var prefab = Utils.GetPrefabName(trader.gameObject);
            foreach (var wanted in (names ?? "").Split(','))
            {
                var name = wanted.Trim();
                if (name.Length == 0) continue;
                // m_name is compared exactly, while the prefab name ignores case.
                if (trader.m_name == name || string.Equals(prefab, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsHaldor(Trader trader)
        {
            return ModEnabled.Value && Matches(trader, TraderName.Value);
        }
    }

    /// <summary>
    /// Every touch of ConditionalConfigSync goes through this class, so the rest of the plugin
    /// loads and runs without that library installed.
    /// </summary>
    internal static class ConfigSyncCompat
    {
        private static object configSync;

        /// <summary>
        /// Kept out of line so the ConditionalConfigSync types are only resolved when this method
        /// runs, which Awake only allows after finding the plugin. Inlined into Awake, a missing
        /// soft dependency could fail the load.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            var sync = new ConditionalConfigSync.ConfigSync(guid);
            sync.DisplayName = name;
            sync.CurrentVersion = version;
            // The minimum version equals the current one, so clients must run exactly this version
            // to connect while the mod is required.
            sync.MinimumRequiredVersion = version;
            sync.ModRequired = true;
            configSync = sync;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConditionalConfigSync.ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            ((ConditionalConfigSync.ConfigSync)configSync).AddConfigEntry(entry, ConditionalConfigSync.ConfigSyncMode.Normal);
        }
    }
}
