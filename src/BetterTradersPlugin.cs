/*
 * Sets up the trading plugin. On load it binds every setting into the BepInEx config file, and
 * registers most of them with the ConditionalConfigSync plugin when that plugin is installed. It
 * then applies all Harmony patches in the assembly. Settings live in internal static ConfigEntry
 * fields and are read through .Value, so a changed value is seen on the next read; any change also
 * calls PriceTable.Clear. ConfigSyncCompat holds every reference to the optional sync library and
 * must be initialized before entries are added to it. Matches and the IsHaldor, IsHildir and
 * IsWitch helpers decide which in-game Trader each group of settings applies to.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetterTraders;

/// <summary>
/// The soft dependency lets the plugin load without ConditionalConfigSync, but when that plugin is
/// installed it is loaded first, so Awake already finds it in Chainloader.PluginInfos.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("_shudnal.ConditionalConfigSync", BepInDependency.DependencyFlags.SoftDependency)]
public class BetterTradersPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid also names the Harmony instance in Awake and the sync registration in
    /// ConfigSyncCompat.Initialize, so changing it changes both identities.
    /// </summary>
    public const string Guid = "com.drabevex.bettertraders";
    public const string Name = "Better Traders";
    /// <summary>
    /// Passed as both CurrentVersion and MinimumRequiredVersion when the sync object is created.
    /// </summary>
    public const string Version = "1.1.6";

    /// <summary>
    /// Must match the GUID in the BepInDependency attribute, because it is the key looked up in
    /// Chainloader.PluginInfos.
    /// </summary>
    private const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
    /// <summary>
    /// Set once at the start of Awake and read by BindShared. Every ConfigSyncCompat call is
    /// guarded by it, since that class uses types from the optional assembly.
    /// </summary>
    private static bool configSyncAvailable;

    /// <summary>
    /// Static copy of the instance logger, so code without the plugin instance can log. It is null
    /// until Awake runs.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// Master switch: when it is false, IsHaldor, IsHildir and IsWitch all return false whatever
    /// the names say.
    /// </summary>
    internal static ConfigEntry<bool> ModEnabled;
    /// <summary>
    /// A comma list that Matches compares against both the trader's m_name and its prefab name.
    /// </summary>
    internal static ConfigEntry<string> TraderName;

    // buying
    internal static ConfigEntry<bool> BuyEnabled;
    /// <summary>
    /// Buy multiplier bounds are 0.1 to 100. Going by the entry's description, the default 4 turns
    /// an item valued 10 into a 40-coin offer.
    /// </summary>
    private const float DefaultBuyMultiplier = 4f;
    private const float MinBuyMultiplier = 0.1f;
    private const float MaxBuyMultiplier = 100f;
    internal static ConfigEntry<float> BuyMultiplier;

    /// <summary>
    /// The lower bound of 1 keeps a purchase from giving zero items.
    /// </summary>
    private const int DefaultBuyStackSize = 10;
    private const int MinBuyStackSize = 1;
    private const int MaxBuyStackSize = 100;
    internal static ConfigEntry<int> BuyStackSize;
    internal static ConfigEntry<bool> SellsRefined;
    internal static ConfigEntry<bool> SellsCraftedMaterials;
    internal static ConfigEntry<bool> SellsMeads;
    internal static ConfigEntry<bool> SellsGear;
    internal static ConfigEntry<string> ExtraWares;
    internal static ConfigEntry<string> ExcludedItems;
    internal static ConfigEntry<bool> ExcludeKeys;

    // daily meals
    internal static ConfigEntry<bool> DailyMeals;
    /// <summary>
    /// Each biome offers 1 to 10 meals a day, with a default of 2.
    /// </summary>
    private const int DefaultMealsPerBiome = 2;
    private const int MinMealsPerBiome = 1;
    private const int MaxMealsPerBiome = 10;
    internal static ConfigEntry<int> MealsPerBiome;
    /// <summary>
    /// The discount is capped at 90 percent. At the default of 25, a meal normally priced 100 would
    /// be offered at 75.
    /// </summary>
    private const float DefaultMealDiscount = 25f;
    private const float MinMealDiscount = 0f;
    private const float MaxMealDiscount = 90f;
    internal static ConfigEntry<float> MealDiscount;

    // selling
    internal static ConfigEntry<bool> BuysCrafted;
    internal static ConfigEntry<bool> BuysProcessed;
    internal static ConfigEntry<string> ExtraPurchases;
    internal static ConfigEntry<bool> SellEnabled;
    internal static ConfigEntry<bool> BuysAmmo;
    internal static ConfigEntry<string> SellLabel;
    internal static ConfigEntry<string> FlavorText;
    internal static ConfigEntry<string> SellTitle;
    internal static ConfigEntry<float> SellPanelGap;
    internal static ConfigEntry<float> SellPanelOffsetX;
    internal static ConfigEntry<float> SellPanelOffsetY;
    /// <summary>
    /// The gap can be negative, down to -500, which lets the sell panel overlap the shop. The
    /// default is 8 pixels.
    /// </summary>
    private const float DefaultPanelGap = 8f;
    private const float PanelGapLimit = 500f;
    /// <summary>
    /// The sell panel is shifted 20 pixels on X and 0 on Y by default. Both offsets are limited to
    /// plus or minus 1000.
    /// </summary>
    private const float DefaultPanelOffsetX = 20f;
    private const float DefaultPanelOffsetY = 0f;
    private const float PanelOffsetLimit = 1000f;
    /// <summary>
    /// The default of 0.05 means, per the entry's description, that an item valued 100 fetches 5
    /// coins. Zero is allowed.
    /// </summary>
    private const float DefaultSellMultiplier = 0.05f;
    private const float MinSellMultiplier = 0f;
    private const float MaxSellMultiplier = 10f;
    internal static ConfigEntry<float> SellMultiplier;
    internal static ConfigEntry<bool> ValuablesAtFullValue;
    internal static ConfigEntry<bool> HideBarItems;

    // trader coins
    internal static ConfigEntry<bool> PurseEnabled;
    /// <summary>
    /// Worked through the RefreshDays description with these defaults: after three bosses the usual
    /// amount is 500 + 3 × 250 = 1250. After six bosses it reaches 2000, and a seventh boss stays
    /// capped at 2000.
    /// </summary>
    private const int DefaultStartingCoins = 500;
    internal static ConfigEntry<int> PurseStart;
    private const int DefaultCoinsPerBoss = 250;
    internal static ConfigEntry<int> PursePerBoss;
    private const int DefaultMaxCoins = 2000;
    internal static ConfigEntry<int> PurseMax;
    /// <summary>
    /// Zero is the shared lower bound for StartingCoins, CoinsPerBoss and MaxCoins. The first two
    /// are capped at 100000, and MaxCoins at 1000000.
    /// </summary>
    private const int MinCoinSetting = 0;
    private const int MaxCoinGain = 100000;
    private const int MaxCoinCap = 1000000;
    /// <summary>
    /// The default lists seven keys, one per boss.
    /// </summary>
    internal static ConfigEntry<string> PurseBossKeys;
    /// <summary>
    /// RefreshDays ranges from 0 to 100 days, with a default of 2.
    /// </summary>
    private const int DefaultRefreshDays = 2;
    private const int MinRefreshDays = 0;
    private const int MaxRefreshDays = 100;
    internal static ConfigEntry<int> PurseRefreshDays;

    // pricing
    internal static ConfigEntry<string> TierPrices;
    /// <summary>
    /// Markups are bounded 1 to 10, so neither markup can value an output below its inputs. At the
    /// default 1.25, crafting inputs worth 8 give an item worth 10.
    /// </summary>
    private const float DefaultCraftMarkup = 1.25f;
    private const float DefaultConversionMarkup = 1.2f;
    private const float MinMarkup = 1f;
    private const float MaxMarkup = 10f;
    internal static ConfigEntry<float> CraftMarkup;
    internal static ConfigEntry<float> ConversionMarkup;
    /// <summary>
    /// Going by the FoodValue description, a food giving 50 health, 40 stamina and 0 eitr is worth
    /// 90 × 0.05 = 4.5 at the default, before any duration bonus.
    /// </summary>
    private const float DefaultFoodValue = 0.05f;
    private const float MinFoodValue = 0f;
    private const float MaxFoodValue = 10f;
    internal static ConfigEntry<float> FoodValue;
    /// <summary>
    /// ValueOverrides, BiomeOverrides and BossPrefabs are stored as raw comma-separated Key=value
    /// strings.
    /// </summary>
    internal static ConfigEntry<string> ValueOverrides;
    internal static ConfigEntry<string> BiomeOverrides;
    internal static ConfigEntry<string> BossPrefabs;

    /// <summary>
    /// Bound with plain Config.Bind below, so this is a local debug switch and is not synced.
    /// </summary>
    internal static ConfigEntry<bool> LogPrices;

    // Bog Witch
    internal static ConfigEntry<bool> WitchSellsIdols;
    internal static ConfigEntry<string> WitchName;
    internal static ConfigEntry<string> IdolPrices;
    internal static ConfigEntry<string> Idols;
    internal static ConfigEntry<bool> WitchHasCoins;

    // Hildir
    internal static ConfigEntry<bool> HildirBuysChests;
    internal static ConfigEntry<bool> HildirHasCoins;
    internal static ConfigEntry<string> HildirName;
    internal static ConfigEntry<string> HildirChestPrices;

    /// <summary>
    /// Order matters here. The logger is copied first. The sync object is created before any
    /// BindShared call, because AddConfigEntry casts the stored object and would throw if it were
    /// still null. PatchAll comes last, so every static entry is assigned before a patched method
    /// can read it.
    /// </summary>
    private void Awake()
    {
        Log = Logger;

        // Finding the key here means the sync plugin is already loaded, which the soft dependency
        // arranges.
        configSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
        if (configSyncAvailable)
        {
            // Must run before the locking entry and any BindShared call, since those use the
            // object created here.
            ConfigSyncCompat.Initialize(Guid, Name, Version);
        }

        // Bound with plain Config.Bind rather than BindShared, because it goes to the sync layer
        // as the locking entry instead of as an ordinary synced value. It is still created, and
        // nothing here reads it, when the sync plugin is absent.
        var lockConfiguration = Config.Bind("General", "Lock Configuration", true,
            "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
        if (configSyncAvailable)
        {
            ConfigSyncCompat.AddLockingConfigEntry(lockConfiguration);
        }

        // Entries bound through BindShared are registered for sync when the sync plugin is
        // present; otherwise they are purely local.
        ModEnabled = BindShared("General", "Enabled", true,
            "Lets Haldor buy crafted goods from you and sell refined goods once you have beaten the boss of the biome they come from.");

        TraderName = BindShared("General", "TraderName", "Haldor",
            "Prefab name of Haldor. Several can be listed, separated by commas.");

        // what he sells
        BuyEnabled = BindShared("Buying", "Enabled", true,
            "Add items to Haldor's shop. Each item only appears once the boss of the biome it comes from has been defeated on the world.");
        // The AcceptableValueRange makes BepInEx clamp the stored value into these bounds.
        BuyMultiplier = BindShared("Buying", "PriceMultiplier", DefaultBuyMultiplier, new ConfigDescription(
            "Haldor's selling price is an item's value times this. Higher makes buying more expensive.",
            new AcceptableValueRange<float>(MinBuyMultiplier, MaxBuyMultiplier)));
        BuyStackSize = BindShared("Buying", "StackSize", DefaultBuyStackSize, new ConfigDescription(
            "How many of a stackable item one purchase gives, capped at the item's stack size.",
            new AcceptableValueRange<int>(MinBuyStackSize, MaxBuyStackSize)));
        SellsRefined = BindShared("Buying", "SellsRefined", true,
            "Haldor sells what comes out of a smelter, blast furnace, kiln, eitr refinery, spinning wheel or windmill: metal bars, coal, refined eitr, linen thread and flour. Never the ore or raw material that goes in.");
        SellsCraftedMaterials = BindShared("Buying", "SellsCraftedMaterials", true,
            "Haldor sells crafted materials such as bronze, iron nails and chains.");
        SellsMeads = BindShared("Buying", "SellsMeads", true,
            "Haldor sells meads. Meals are only sold through his daily menu (see Daily Meals).");
        SellsGear = BindShared("Buying", "SellsGear", false,
            "Haldor also sells crafted weapons, armour and tools.");
        ExtraWares = BindShared("Buying", "ExtraItems", "",
            "Comma separated item prefab names Haldor also sells, on top of the groups above. They still unlock with their biome's boss.");
        // The default is one string joined with +. Each piece ends in a comma, because without it
        // the last name of one piece would fuse with the first name of the next into a single
        // entry.
        ExcludedItems = BindShared("Buying", "ExcludedItems",
            "Coins,CryptKey,Wishbone,DvergrKey,TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen," +
            "TrophyGoblinKing,TrophySeekerQueen,TrophyFader",
            "Comma separated item prefab names Haldor never sells, even if they belong to a group above.");
        ExcludeKeys = BindShared("Buying", "ExcludeKeys", true,
            "Haldor never sells keys: any item that opens a door, or whose name contains \"key\".");

        DailyMeals = BindShared("Daily Meals", "Enabled", true,
            "Haldor sells meals only through a daily menu: a few meals each day, picked at random from every biome he has unlocked, at a discount. " +
            "A biome's meals unlock one boss early: Black Forest meals once Eikthyr is defeated, Plains meals once Moder is, and Meadows meals from the start.");
        MealsPerBiome = BindShared("Daily Meals", "MealsPerBiome", DefaultMealsPerBiome, new ConfigDescription(
            "How many meals from each unlocked biome Haldor offers each day.",
            new AcceptableValueRange<int>(MinMealsPerBiome, MaxMealsPerBiome)));
        MealDiscount = BindShared("Daily Meals", "DiscountPercent", DefaultMealDiscount, new ConfigDescription(
            "How much cheaper the daily meals are than Haldor's usual prices, in percent.",
            new AcceptableValueRange<float>(MinMealDiscount, MaxMealDiscount)));

        // what he buys
        SellEnabled = BindShared("Selling", "Enabled", true,
            "Let Haldor buy crafted and processed goods and valuables from you. A sell panel next to his shop lists everything you carry that he'll buy.");
        // From here through PanelOffsetY the entries use Config.Bind directly. These button,
        // title, tooltip and layout settings are not registered for sync, so each player keeps
        // their own values.
        SellLabel = Config.Bind("Selling", "ButtonLabel", "Sell",
            "Text on the sell panel's button.");
        FlavorText = Config.Bind("Selling", "FlavorText", "Valuable to the right person.",
            "Line added under the description of every item Haldor would buy, when you hover over it. Leave empty to turn it off.");
        HideBarItems = Config.Bind("Selling", "HideBarItems", true,
            "Items on your hotbar, and in the food, tools and mead bars of JatifyUI or AzuExtendedPlayerInventory, are left out of the sell list.");
        SellTitle = Config.Bind("Selling", "PanelTitle", "Sell",
            "Title of the sell panel, in place of the shop's title.");
        // The range is symmetric, so a negative gap is accepted as well as a positive one.
        SellPanelGap = Config.Bind("Selling", "PanelGap", DefaultPanelGap, new ConfigDescription(
            "Space in pixels between Haldor's shop and the sell panel.",
            new AcceptableValueRange<float>(-PanelGapLimit, PanelGapLimit)));
        SellPanelOffsetX = Config.Bind("Selling", "PanelOffsetX", DefaultPanelOffsetX, new ConfigDescription(
            "Moves the sell panel right (positive) or left (negative) from its place next to the shop.",
            new AcceptableValueRange<float>(-PanelOffsetLimit, PanelOffsetLimit)));
        SellPanelOffsetY = Config.Bind("Selling", "PanelOffsetY", DefaultPanelOffsetY, new ConfigDescription(
            "Moves the sell panel up (positive) or down (negative).",
            new AcceptableValueRange<float>(-PanelOffsetLimit, PanelOffsetLimit)));
        BuysCrafted = BindShared("Selling", "BuysCrafted", true,
            "Haldor buys anything made at a workbench, forge or other crafting station: gear, tools, food and crafted materials.");
        BuysAmmo = BindShared("Selling", "BuysAmmo", false,
            "Haldor buys arrows, bolts and other ammo. Off by default, since ammo is cheap to make in bulk. Ammo listed in ExtraItems is still bought.");
        BuysProcessed = BindShared("Selling", "BuysProcessed", true,
            "Haldor buys smelted, cooked and fermented goods: metal bars, coal, cooked meat, meads and the like.");
        // The default already names two gathered items, so clearing it stops Haldor buying them.
        ExtraPurchases = BindShared("Selling", "ExtraItems", "Sap,Softtissue",
            "Comma separated item prefab names Haldor also buys, for rare gathered goods a trader would want. He never buys raw materials such as wood, stone or ore unless they are listed here.");
        SellMultiplier = BindShared("Selling", "PriceMultiplier", DefaultSellMultiplier, new ConfigDescription(
            "Haldor pays an item's value times this. Lower means he pays less.",
            new AcceptableValueRange<float>(MinSellMultiplier, MaxSellMultiplier)));
        ValuablesAtFullValue = BindShared("Selling", "ValuablesAtFullValue", true,
            "Valuables like amber, rubies and silver necklaces still sell for their full vanilla value.");

        PurseEnabled = BindShared("Trader Coins", "Enabled", true,
            "Haldor only has so many coins to buy your goods with. Selling to him spends his coins, buying from him gives him yours.");
        // The starting, per-boss and maximum coin amounts are also used for the Bog Witch and
        // Hildir when their HasCoins settings are on, per those entries' descriptions.
        PurseStart = BindShared("Trader Coins", "StartingCoins", DefaultStartingCoins, new ConfigDescription(
            "Coins Haldor has to spend when you first trade with him.",
            new AcceptableValueRange<int>(MinCoinSetting, MaxCoinGain)));
        PursePerBoss = BindShared("Trader Coins", "CoinsPerBoss", DefaultCoinsPerBoss, new ConfigDescription(
            "Coins Haldor gains each time a boss is defeated.",
            new AcceptableValueRange<int>(MinCoinSetting, MaxCoinGain)));
        PurseMax = BindShared("Trader Coins", "MaxCoins", DefaultMaxCoins, new ConfigDescription(
            "Defeating bosses never raises Haldor's coins above this. Coins you spend on his wares still add to what he has.",
            new AcceptableValueRange<int>(MinCoinSetting, MaxCoinCap)));
        // The default holds seven keys, one per boss, matching the boss list in BossPrefabs minus
        // the Deep North boss.
        PurseBossKeys = BindShared("Trader Coins", "BossKeys",
            "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader",
            "Comma separated keys set when a boss is defeated. Each one adds CoinsPerBoss to Haldor's coins once.");
        // The description is built by string concatenation. Only its text is split; the value
        // range is 0 to 100.
        PurseRefreshDays = BindShared("Trader Coins", "RefreshDays", DefaultRefreshDays, new ConfigDescription(
            "Every this many in-game days Haldor's coins are topped back up to his usual amount: " +
            "StartingCoins plus CoinsPerBoss for each defeated boss, up to MaxCoins. " +
            "Coins he has above that from your purchases are kept. 0 turns it off.",
            new AcceptableValueRange<int>(MinRefreshDays, MaxRefreshDays)));

        // pricing
        TierPrices = BindShared("Pricing", "BiomeValues",
            "Meadows=1,BlackForest=2,Swamp=10,Ocean=10,Mountain=16,Plains=25,Mistlands=35,AshLands=45,DeepNorth=60",
            "Value of one raw material from each biome, before stack size is taken into account. " +
            "Crafted, smelted and cooked items are worth what goes into them, and items Haldor already sells keep his price as their value.");
        // CraftMarkup and ConversionMarkup share the same 1 to 10 bounds.
        CraftMarkup = BindShared("Pricing", "CraftMarkup", DefaultCraftMarkup, new ConfigDescription(
            "A crafted item is worth its ingredients times this.",
            new AcceptableValueRange<float>(MinMarkup, MaxMarkup)));
        ConversionMarkup = BindShared("Pricing", "ConversionMarkup", DefaultConversionMarkup, new ConfigDescription(
            "A smelted, cooked or fermented item is worth what goes in times this.",
            new AcceptableValueRange<float>(MinMarkup, MaxMarkup)));
        FoodValue = BindShared("Pricing", "FoodValue", DefaultFoodValue, new ConfigDescription(
            "Food is valued by what it gives you instead of its ingredients: health, stamina and eitr added up, times this. Food that lasts longer than usual is worth a bit more.",
            new AcceptableValueRange<float>(MinFoodValue, MaxFoodValue)));
        ValueOverrides = BindShared("Pricing", "ValueOverrides", "",
            "Comma separated ItemPrefab=value pairs that replace the worked out value of one item, for example Wood=2,Iron=40.");
        // This is another concatenated default, where each piece again has to end in a comma.
        BiomeOverrides = BindShared("Pricing", "BiomeOverrides",
            "IronScrap=Swamp,SurtlingCore=BlackForest,AncientSeed=BlackForest,WitheredBone=Swamp,Crystal=Mountain," +
            "DragonEgg=Mountain,BlackMetalScrap=Plains,BugMeat=Mistlands,Carapace=Mistlands," +
            "BlackCore=Mistlands,Softtissue=Mistlands,Sap=Mistlands,RoyalJelly=Mistlands,DvergrNeedle=Mistlands",
            "Comma separated ItemPrefab=Biome pairs for items whose biome can't be worked out, mostly loot from dungeons. Biomes: Meadows, BlackForest, Swamp, Ocean, Mountain, Plains, Mistlands, AshLands, DeepNorth.");
        // Ocean maps to Bonemass, the same boss as Swamp, so items from both biomes unlock
        // together.
        BossPrefabs = BindShared("Pricing", "BossPrefabs",
            "Meadows=Eikthyr,BlackForest=gd_king,Swamp=Bonemass,Ocean=Bonemass,Mountain=Dragon,Plains=GoblinKing," +
            "Mistlands=SeekerQueen,AshLands=Fader,DeepNorth=FrozenKing",
            "Comma separated Biome=BossPrefab pairs. Items from a biome are sold once that boss has been defeated on the world.");

        // Bog Witch
        WitchSellsIdols = BindShared("Bog Witch", "SellsIdols", true,
            "The Bog Witch sells the idols used to upgrade gear at the Forge of Potential. " +
            "Each idol only appears once the boss of its biome has been defeated.");
        WitchName = BindShared("Bog Witch", "TraderName", "BogWitch",
            "Prefab name of the Bog Witch. Several can be listed, separated by commas.");
        // The default lists 16 idols, an armor and a weapon idol for each of eight biomes. Ocean
        // is not among them.
        Idols = BindShared("Bog Witch", "Idols",
            "Upgrader0Armor=Meadows,Upgrader0Weapon=Meadows,Upgrader1Armor=BlackForest,Upgrader1Weapon=BlackForest," +
            "Upgrader2Armor=Swamp,Upgrader2Weapon=Swamp,Upgrader3Armor=Mountain,Upgrader3Weapon=Mountain," +
            "Upgrader4Armor=Plains,Upgrader4Weapon=Plains,Upgrader5Armor=Mistlands,Upgrader5Weapon=Mistlands," +
            "Upgrader6Armor=AshLands,Upgrader6Weapon=AshLands,Upgrader7Armor=DeepNorth,Upgrader7Weapon=DeepNorth",
            "Comma separated IdolPrefab=Biome pairs: the idols the Bog Witch sells and the biome whose boss unlocks each. If a biome's boss can't be found, the idol unlocks with the boss before it.");
        // The default prices Ocean at 1500 even though no default idol uses Ocean.
        IdolPrices = BindShared("Bog Witch", "IdolPrices",
            "Meadows=500,BlackForest=1000,Swamp=1500,Ocean=1500,Mountain=2500,Plains=3500,Mistlands=5000,AshLands=7000,DeepNorth=9000",
            "Comma separated Biome=coins pairs: what one idol from each biome costs.");
        WitchHasCoins = BindShared("Bog Witch", "HasCoins", true,
            "The Bog Witch only has so many coins to pay for the valuables you sell her, like Haldor. " +
            "Buying from her gives her your coins. She starts with, gains and tops back up to the amounts under Trader Coins.");

        // Hildir
        HildirBuysChests = BindShared("Hildir", "BuysExtraChests", true,
            "Once you have returned one of Hildir's chests, she buys any more of that chest you bring her. " +
            "Use the chest on her as you would to return it.");
        HildirName = BindShared("Hildir", "TraderName", "Hildir",
            "Prefab name of Hildir. Several can be listed, separated by commas.");
        // The description text includes HildirChestPatch.DefaultChestPrice at bind time, so the
        // written help follows that constant.
        HildirChestPrices = BindShared("Hildir", "ChestPrices", "chest_hildir1=100,chest_hildir2=200,chest_hildir3=300",
            "Comma separated ChestPrefab=coins pairs. A chest that isn't listed sells for " +
            HildirChestPatch.DefaultChestPrice + " coins.");
        HildirHasCoins = BindShared("Hildir", "HasCoins", true,
            "Hildir only has so many coins to pay for the valuables and chests you sell her, like Haldor. " +
            "Buying from her gives her your coins. She starts with, gains and tops back up to the amounts under Trader Coins.");

        // This is a local-only setting bound without sync, like the selling panel's layout
        // entries.
        LogPrices = Config.Bind("Debug", "LogPrices", false,
            "Write every item's biome, value and prices to the log the first time Haldor's shop opens.");

        // The handler ignores which entry changed. Any change, including local layout settings
        // like PanelGap, calls PriceTable.Clear.
        Config.SettingChanged += (sender, args) => PriceTable.Clear();

        // This applies every Harmony-attributed patch in this assembly under the Guid id.
        new Harmony(Guid).PatchAll();
    }

    /// <summary>
    /// A convenience overload that wraps a plain description in a ConfigDescription with no value
    /// range.
    /// </summary>
    private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
    {
        return BindShared(section, key, defaultValue, new ConfigDescription(description));
    }

    /// <summary>
    /// Binds the entry locally, then registers it for sync only if the sync plugin was found. The
    /// same entry comes back either way, so callers need not care whether sync exists.
    /// </summary>
    private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        var entry = Config.Bind(section, key, defaultValue, description);
        if (configSyncAvailable)
        {
            ConfigSyncCompat.AddConfigEntry(entry);
        }
        return entry;
    }

    /// <summary>
    /// Returns true when any comma-separated name matches this trader. A null trader, or names that
    /// are null or contain only blanks and commas, give false.
    /// </summary>
    internal static bool Matches(Trader trader, string names)
    {
        if (trader == null)
        {
            return false;
        }
        // The prefab name is compared case-insensitively below, while m_name must match exactly.
        var prefab = Utils.GetPrefabName(trader.gameObject);
        // Null names become an empty string. That yields a single empty candidate, which is
        // skipped, so the method returns false.
        var candidates = (names ?? "").Split(',');
        foreach (var candidate in candidates)
        {
            // Trimming and skipping empties makes a list like " Haldor , ,Hildir" work, including
            // a trailing comma.
            var wanted = candidate.Trim();
            if (wanted.Length == 0)
            {
                continue;
            }
            // Only the candidate is trimmed, not the trader's names. For example, "haldor" matches
            // a prefab named "Haldor", but it matches m_name only if the case is identical.
            if (trader.m_name == wanted || string.Equals(prefab, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// IsHaldor, IsHildir and IsWitch each read ModEnabled and their name list on every call, so
    /// edits to either take effect on the next check.
    /// </summary>
    internal static bool IsHaldor(Trader trader) => ModEnabled.Value && Matches(trader, TraderName.Value);

    internal static bool IsHildir(Trader trader) => ModEnabled.Value && Matches(trader, HildirName.Value);

    internal static bool IsWitch(Trader trader) => ModEnabled.Value && Matches(trader, WitchName.Value);
}

/// <summary>
/// Every use of ConditionalConfigSync types is confined to this class. Its methods are called only
/// when the sync plugin was found in Awake.
/// </summary>
internal static class ConfigSyncCompat
{
    /// <summary>
    /// Typed as object so the field's declaration does not name a type from the optional assembly.
    /// Each method casts it back before use.
    /// </summary>
    private static object configSync;

    /// <summary>
    /// NoInlining keeps each body a separate method. That way the optional assembly's types are
    /// resolved only when such a method actually runs, not when a caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Initialize(string guid, string name, string version)
    {
        // The sync object takes the plugin's own Guid, display name and Version. It also sets
        // ModRequired.
        configSync = new ConditionalConfigSync.ConfigSync(guid)
        {
            DisplayName = name,
            CurrentVersion = version,
            MinimumRequiredVersion = version,
            ModRequired = true
        };
    }

    /// <summary>
    /// This hands the Lock Configuration entry to the sync layer as its locking entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
    {
        ((ConditionalConfigSync.ConfigSync)configSync).AddLockingConfigEntry(entry);
    }

    /// <summary>
    /// A generic wrapper used by BindShared for each shared entry. It casts the stored object back
    /// to ConfigSync, so it needs Initialize to have run first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
    {
        ((ConditionalConfigSync.ConfigSync)configSync).AddConfigEntry(entry);
    }
}
