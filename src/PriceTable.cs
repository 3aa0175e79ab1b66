/*
 * Builds and caches a per-world price table for a trader. Every item prefab gets a biome tier, a
 * value and a source kind, and from those the code works out what the trader sells, what it buys
 * and for how much. Tiers come from scanning vegetation, creature spawns and configured bosses for
 * what they drop, then carrying tiers through recipes and station conversions. Values come from
 * configured overrides, the item's own value, the trader's listed prices, food stats, recipe
 * inputs, conversion inputs or a per-tier fallback. EnsureBuilt fills the shared static caches
 * that AppendWares, AppendMeals and SellPrice read, so it, or WouldBuy, must run first for the
 * current ObjectDB. Clear empties the table, the row lists and the derived caches so the next
 * build starts over.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BetterTraders
{
    /// <summary>
    /// Static and shared by every caller, so one table serves all trades until EnsureBuilt sees a
    /// different trader or ObjectDB and rebuilds.
    /// </summary>
    internal static class PriceTable
    {
        /// <summary>
        /// Quality level of an unupgraded item; recipe amounts are read at this level and SellPrice
        /// counts upgrade steps above it.
        /// </summary>
        private const int BaseQuality = 1;
        /// <summary>
        /// Returned by Rank and HighestRank when a biome mask covers no entry of BiomeOrder; a scan
        /// holding this rank records nothing.
        /// </summary>
        private const int NoRank = -1;

        // A source found in more biomes than this only counts where nothing narrower names the item.
        private const int MostBiomesForNarrowSource = 2;

        // How many drop levels deep a source is followed.
        private const int DeepestDropChain = 4;

        /// <summary>
        /// Upper bound on FindTiers propagation passes; each pass moves tiers one recipe or
        /// conversion step, so an item more making steps away than this is left without a tier.
        /// </summary>
        private const int MostTierPasses = 20;

        /// <summary>
        /// Default value for the first tier when TierPrices doesn't set it; each later tier adds
        /// FallbackBiomeValueStep, so tiers 0, 1 and 2 default to 1, 6 and 11, up to 41 for the
        /// ninth.
        /// </summary>
        private const float FallbackFirstBiomeValue = 1f;
        private const float FallbackBiomeValueStep = 5f;

        /// <summary>
        /// Food burn time that counts as normal: 3000 seconds gives a factor of 2 and 750 seconds a
        /// factor of 0.5, before the clamp to the two factors below.
        /// </summary>
        private const float TypicalFoodSeconds = 1500f;
        private const float ShortestFoodFactor = 0.5f;
        private const float LongestFoodFactor = 2f;
        /// <summary>
        /// Stack size of an ordinary raw item; a raw item's fallback value is scaled by this
        /// divided by its max stack, clamped between CommonestRarity and RarestRarity, so a stack
        /// of 100 gives 0.5 and a stack of 10 gives 5.
        /// </summary>
        private const float TypicalStackSize = 50f;
        private const float CommonestRarity = 0.5f;
        private const float RarestRarity = 5f;

        /// <summary>
        /// One station recipe turning From into To; Amount is how many To one From yields, so each
        /// output's value is the input's value divided by it.
        /// </summary>
        private struct Conversion
        {
            internal ItemDrop From;
            internal ItemDrop To;
            internal int Amount;
            /// <summary>
            /// Refined for smelters and Cooked for cooking stations and fermenters; it becomes the
            /// Source of an output that has no own value and no recipe.
            /// </summary>
            internal Source Kind;
        }

        // Where a value comes from, for the price table log line.
        internal enum Source { Raw, Valuable, Crafted, Refined, Cooked }

        /// <summary>
        /// Share of the base value each upgrade step adds in SellPrice when UpgradeValue finds
        /// nothing, e.g. a value-10 item at quality 3 gains 10 * 0.5 * 2 = 10.
        /// </summary>
        private const float UnknownUpgradeShare = 0.5f;

        /// <summary>
        /// Each idol row sells a single item at the configured price.
        /// </summary>
        private const int IdolStack = 1;

        // Items whose source the scan can't find, with the biome they belong to.
        private const string UntraceableSources = "FlametalOreNew=AshLands";

        /// <summary>
        /// Today's result when the environment or network doesn't exist yet; AppendMeals then adds
        /// nothing.
        /// </summary>
        private const int NoDay = -1;
        /// <summary>
        /// Multiplier on the day in the meal seed so each tier of each day gets its own seed: day
        /// 12, tier 2 seeds with 12002.
        /// </summary>
        private const int DaySeedStride = 1000;
        /// <summary>
        /// MealDiscount is a percentage; a discount of 25 becomes a price factor of 0.75.
        /// </summary>
        private const float Percent = 100f;
        /// <summary>
        /// Price factor for ordinary wares, which unlike meals carry no discount.
        /// </summary>
        private const float FullPrice = 1f;

        /// <summary>
        /// The ObjectDB the table was last built for; a different instance makes WouldBuy and
        /// EnsureBuilt rebuild.
        /// </summary>
        private static ObjectDB builtFor;
        /// <summary>
        /// Trader whose listing fed the last build; EnsureBuilt rebuilds when called with another
        /// one.
        /// </summary>
        private static Trader builtTrader;

        /// <summary>
        /// ObjectDB that tierCache and bossKeyCache were computed for, kept apart from builtFor so
        /// AppendIdols can get tiers without building the whole table.
        /// </summary>
        private static ObjectDB tiersFor;

        /// <summary>
        /// Trader component from the first prefab named in TraderName that has one; Clear doesn't
        /// reset it, and WouldBuy falls back to it when no trader built the table.
        /// </summary>
        private static Trader prefabTrader;
        /// <summary>
        /// Cached station conversions; null makes Conversions scan the prefabs again.
        /// </summary>
        private static List<Conversion> conversions;
        /// <summary>
        /// The price table itself, keyed by item prefab name, one entry per ItemDrop in
        /// ObjectDB.m_items.
        /// </summary>
        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private static readonly List<Trader.TradeItem> wares = new List<Trader.TradeItem>();
        /// <summary>
        /// Maps each ware and meal row back to its entry; AppendMeals reads a row's tier from it.
        /// </summary>
        private static readonly Dictionary<Trader.TradeItem, Entry> wareEntries = new Dictionary<Trader.TradeItem, Entry>();
        /// <summary>
        /// Every meal row that could be offered; AppendMeals picks a few per tier each day.
        /// </summary>
        private static readonly List<Trader.TradeItem> meals = new List<Trader.TradeItem>();
        /// <summary>
        /// Idol rows, built apart from the table and tied to idolsFor.
        /// </summary>
        private static readonly List<Trader.TradeItem> idols = new List<Trader.TradeItem>();
        private static ObjectDB idolsFor;
        /// <summary>
        /// Why each item got its tier, for the log; replaced wholesale by each FindTiers run.
        /// </summary>
        private static Dictionary<string, string> tierOrigins = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// ExtraPurchases, parsed on first use by Buys and cached until Clear.
        /// </summary>
        private static HashSet<string> purchases;

        /// <summary>
        /// One table row. Value is per single item at base quality; Tier indexes BiomeOrder and
        /// means something only when HasTier is set; BossKey is the defeat key configured for
        /// exactly that tier, or null.
        /// </summary>
        internal sealed class Entry
        {
            internal ItemDrop Item;
            internal Source Source;
            internal float Value;
            internal bool HasTier;
            internal int Tier;
            internal string BossKey;
        }

        /// <summary>
        /// First usable recipe for each item, set by FindValues; UpgradeValue reads it to price
        /// upgrades.
        /// </summary>
        private static Dictionary<string, Recipe> recipeByItem = new Dictionary<string, Recipe>(StringComparer.Ordinal);
        /// <summary>
        /// Item prefab name to tier, from FindTiers.
        /// </summary>
        private static Dictionary<string, int> tierCache;
        /// <summary>
        /// Tier to boss defeat key, from FindBossKeys.
        /// </summary>
        private static Dictionary<int, string> bossKeyCache;

        // The index of each biome in BiomeOrder is its tier.
        private static readonly Heightmap.Biome[] BiomeOrder = {
            Heightmap.Biome.Meadows,
            Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp,
            Heightmap.Biome.Ocean,
            Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth,
        };

        /// <summary>Forget the cached table so the next purchase rebuilds it, which a settings change needs.</summary>
        internal static void Clear()
        {
            // Conversions, tiers and boss keys go too, because settings such as BossPrefabs or
            // BiomeOverrides feed them.
            purchases = null;
            conversions = null;
            tiersFor = null;
            tierCache = null;
            bossKeyCache = null;
            // Resetting idolsFor makes AppendIdols rebuild its rows on next use.
            idolsFor = null;
            idols.Clear();
            // A null builtFor together with an empty entries map makes the next WouldBuy or
            // EnsureBuilt rebuild.
            builtFor = null;
            builtTrader = null;
            entries.Clear();
            wares.Clear();
            wareEntries.Clear();
            meals.Clear();
        }

        /// <summary>Tier of the first biome in BiomeOrder that the given biome covers.</summary>
        private static int Rank(Heightmap.Biome biome)
        {
            // Scans from the lowest tier, so a mask covering several biomes gets its lowest:
            // Meadows|Plains gives 0, Plains alone 5. Because the index is the tier, Ocean ranks
            // below Mountain.
            for (int b = 0; b < BiomeOrder.Length; b++)
            {
                if ((biome & BiomeOrder[b]) != 0) return b;
            }
            return NoRank;
        }

        private static bool TryParseBiome(string text, out Heightmap.Biome biome)
        {
            // Trimmed and matched without case, so 'blackforest' and ' BlackForest ' both parse; a
            // result of None counts as failure.
            return Enum.TryParse(text.Trim(), true, out biome) && biome != Heightmap.Biome.None;
        }

        private static Dictionary<string, string> ParsePairs(string raw)
        {
            // Splits on commas into 'name=value' pairs with names compared without case; a part
            // lacking '=' or with an empty name or value is skipped, and a repeated name keeps its
            // last value. Only the first '=' splits, so 'a=b=c' maps a to 'b=c'.
            Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (raw ?? "").Split(','))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string name = part.Substring(0, eq).Trim();
                string value = part.Substring(eq + 1).Trim();
                if (name.Length > 0 && value.Length > 0) pairs[name] = value;
            }
            return pairs;
        }

        private static float ParseFloat(string text, float fallback)
        {
            float value;
            // Invariant culture, so '1.5' reads the same under any system locale; anything
            // unparseable gives the fallback.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Whether the trader would pay anything for this item, building the
        /// table from the configured trader prefab when it isn't built yet.
        /// </summary>
        internal static bool WouldBuy(ItemDrop.ItemData item)
        {
            // Without a dropped prefab there is no name to look up, and without ObjectDB or
            // ZNetScene the table can't be built.
            if (item == null || item.m_dropPrefab == null || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return false;
            }

            // Rebuilds when nothing is built yet or the ObjectDB changed.
            if (entries.Count == 0 || builtFor != ObjectDB.instance)
            {
                // The first name in the comma list whose prefab exists and has a Trader wins;
                // blank names are skipped and the found trader is kept for later calls.
                if (prefabTrader == null)
                {
                    foreach (string name in (BetterTradersPlugin.TraderName.Value ?? "").Split(','))
                    {
                        GameObject prefab = name.Trim().Length > 0 ? ZNetScene.instance.GetPrefab(name.Trim()) : null;
                        prefabTrader = prefab != null ? prefab.GetComponent<Trader>() : null;
                        if (prefabTrader != null) break;
                    }
                }
                // Prefers the trader of the last build, so a rebuild for a new ObjectDB keeps
                // using that trader's listing; the prefab trader is only the fallback.
                EnsureBuilt(builtTrader != null ? builtTrader : prefabTrader);
            }

            // Any positive sell price, including one from ValuablesAtFullValue, counts as buying.
            return SellPrice(item) > 0;
        }

        /// <summary>
        /// Order matters: tiers first, since FindValues prices raw items by tier, then values, then
        /// entries, and only then wares and meals, which read entries. A null trader is allowed and
        /// just contributes no shop prices.
        /// </summary>
        internal static void EnsureBuilt(Trader trader)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || ZNetScene.instance == null) return;
            // Nothing to do when the same database and trader already produced a non-empty table.
            if (builtFor == db && builtTrader == trader && entries.Count > 0) return;
            // Clear wipes the row lists and caches so nothing from an older table survives beside
            // the new one.
            Clear();
            builtFor = db;
            builtTrader = trader;

            // Reuses tiers already computed for this database, e.g. by AppendIdols.
            EnsureTiers(db);
            Dictionary<string, int> tiers = tierCache;
            Dictionary<string, Source> sources;
            Dictionary<string, float> values = FindValues(db, trader, tiers, out sources);
            Dictionary<int, string> keys = bossKeyCache;
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                // Items with no computed value get 0 and count as Raw; a zero value keeps them out
                // of the wares and meal rows.
                Entry entry = new Entry
                {
                    Item = drop,
                    Value = values.TryGetValue(prefab.name, out float value) ? value : 0f,
                    Source = sources.TryGetValue(prefab.name, out Source source) ? source : Source.Raw,
                };
                int tier;
                if (tiers.TryGetValue(prefab.name, out tier))
                {
                    entry.HasTier = true;
                    entry.Tier = tier;
                    // A tier with no configured boss leaves BossKey null, which keeps that tier's
                    // items out of the wares.
                    keys.TryGetValue(tier, out entry.BossKey);
                }
                entries[prefab.name] = entry;
            }
            BuildWares(db);
            BuildMeals();

            if (BetterTradersPlugin.LogPrices.Value) LogTable();
        }

        private static void EnsureTiers(ObjectDB db)
        {
            if (tiersFor == db && tierCache != null) return;
            tiersFor = db;
            tierCache = FindTiers(db);
            // Boss keys are rebuilt together with tiers because both follow BossPrefabs.
            bossKeyCache = FindBossKeys();
        }

        internal static void AppendIdols(List<Trader.TradeItem> list)
        {
            // Idol rows are built once per database; an idol shows only once its boss's defeat
            // flag is set and only when the list doesn't already hold that item.
            ObjectDB db = ObjectDB.instance;
            if (db == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return;
            }

            if (idolsFor != db)
            {
                idolsFor = db;
                idols.Clear();
                BuildIdols(db);
            }

            HashSet<string> present = new HashSet<string>(StringComparer.Ordinal);
            foreach (Trader.TradeItem item in list)
            {
                if (item != null && item.m_prefab != null) present.Add(item.m_prefab.name);
            }

            // An idol the trader already lists keeps that listing.
            foreach (Trader.TradeItem idol in idols)
            {
                // GetGlobalKey tells whether the world has that boss's defeat flag set.
                if (!present.Contains(idol.m_prefab.name) && ZoneSystem.instance.GetGlobalKey(idol.m_requiredGlobalKey))
                {
                    list.Add(idol);
                }
            }
        }

        private static void BuildIdols(ObjectDB db)
        {
            // Boss keys must exist before KeyFor runs below.
            EnsureTiers(db);
            // Tier to idol price from IdolPrices; zero, negative or non-integer prices are
            // ignored, and a later pair for the same tier replaces an earlier one.
            Dictionary<int, int> prices = new Dictionary<int, int>();
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.IdolPrices.Value))
            {
                Heightmap.Biome biome;
                int price;
                if (TryParseBiome(pair.Key, out biome)
                    && int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out price)
                    && price > 0)
                {
                    prices[Rank(biome)] = price;
                }
            }

            List<KeyValuePair<int, ItemDrop>> items = new List<KeyValuePair<int, ItemDrop>>();
            // Idols maps an item prefab name to its biome; unknown biomes and missing items are
            // logged and skipped.
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.Idols.Value))
            {
                Heightmap.Biome biome;
                if (!TryParseBiome(pair.Value, out biome))
                {
                    BetterTradersPlugin.Log.LogWarning("Unknown biome '" + pair.Value + "' for the idol '" + pair.Key + "'.");
                    continue;
                }
                GameObject prefab = db.GetItemPrefab(pair.Key);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    BetterTradersPlugin.Log.LogWarning("The idol '" + pair.Key + "' was not found and won't be sold.");
                    continue;
                }
                int tier = Rank(biome);
                // An idol is kept only when its tier has a price and some boss at or below that
                // tier sets a key; otherwise it is dropped without a warning.
                if (tier < 0 || !prices.ContainsKey(tier) || KeyFor(tier) == null) continue;
                items.Add(new KeyValuePair<int, ItemDrop>(tier, drop));
            }
            // Rows go out by tier, then by localized name in the current culture, so the list
            // reads in progression order.
            items.Sort((a, b) => a.Key != b.Key
                ? a.Key.CompareTo(b.Key)
                : string.Compare(Localize(a.Value.m_itemData.m_shared.m_name), Localize(b.Value.m_itemData.m_shared.m_name), StringComparison.CurrentCulture));

            foreach (KeyValuePair<int, ItemDrop> item in items)
            {
                // m_requiredGlobalKey is what AppendIdols checks on every call.
                idols.Add(new Trader.TradeItem
                {
                    m_prefab = item.Value,
                    m_stack = IdolStack,
                    m_price = prices[item.Key],
                    m_requiredGlobalKey = KeyFor(item.Key),
                    m_buyPlayerEffects = new EffectList(),
                    m_name = "",
                    m_tooltip = "",
                });
            }
        }

        // The defeat key of the nearest boss at or below this tier.
        private static string KeyFor(int tier)
        {
            // Walks down from the tier, so with keys at tiers 0, 1 and 4, tier 3 gives tier 1's
            // key; null when no tier at or below has one.
            for (int i = tier; i >= 0; i--)
            {
                string key;
                if (bossKeyCache.TryGetValue(i, out key) && !string.IsNullOrEmpty(key)) return key;
            }
            return null;
        }

        private static Dictionary<int, string> FindBossKeys()
        {
            // Each BossPrefabs pair names a biome and a creature prefab; the creature's defeat key
            // is stored under the biome's tier, a later pair for the same tier winning. A boss
            // without a Character or without a key is logged and skipped, which keeps its tier's
            // items out of the wares.
            Dictionary<int, string> keys = new Dictionary<int, string>();
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.BossPrefabs.Value))
            {
                Heightmap.Biome biome;
                if (!TryParseBiome(pair.Key, out biome)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(pair.Value);
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character == null || string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                {
                    BetterTradersPlugin.Log.LogWarning("Boss '" + pair.Value + "' for " + biome
                        + " wasn't found or sets no key; Haldor won't sell items from there.");
                    continue;
                }
                keys[Rank(biome)] = character.m_defeatSetGlobalKey;
            }
            return keys;
        }

        private static int BiomeCount(Heightmap.Biome biome)
        {
            // Counts how many BiomeOrder entries a mask covers; Begin uses it to tell broad
            // sources from narrow ones.
            int count = 0;
            foreach (Heightmap.Biome b in BiomeOrder)
            {
                if ((biome & b) != 0) count++;
            }
            return count;
        }

        private static int HighestRank(Heightmap.Biome biome)
        {
            // Mirror of Rank from the top: the last tier the mask covers, so Meadows|Plains gives
            // 5.
            for (int b = BiomeOrder.Length - 1; b >= 0; b--)
            {
                if ((biome & BiomeOrder[b]) != 0) return b;
            }
            return NoRank;
        }

        // Starts a new source: one found in many biomes counts at its highest one.
        private static void Begin(TierScan scan, Heightmap.Biome biome, string origin)
        {
            // More than two biomes makes a source broad: a spawn in Meadows, BlackForest and
            // Plains counts at tier 5 and only fills gaps, while one in Meadows and Plains counts
            // at tier 0.
            scan.IsBroad = BiomeCount(biome) > MostBiomesForNarrowSource;
            scan.Rank = scan.IsBroad ? HighestRank(biome) : Rank(biome);
            scan.Origin = origin;
            // Visited is per source, so a drop reached again from another source is walked again
            // with that source's rank.
            scan.Visited.Clear();
        }

        private static void AddTier(TierScan scan, GameObject prefab)
        {
            // Only ItemDrop prefabs get a tier; trees, rocks and other containers are walked by
            // AddSource but not recorded.
            if (prefab == null || scan.Rank < 0 || prefab.GetComponent<ItemDrop>() == null) return;
            string name = prefab.name;
            Dictionary<string, int> tiers = scan.IsBroad ? scan.Broad : scan.Narrow;
            Dictionary<string, string> from = scan.IsBroad ? scan.BroadFrom : scan.NarrowFrom;
            int existing;
            // The lowest rank wins, so an item from both a tier 1 and a tier 4 source stays at 1,
            // with that lower source's origin.
            if (!tiers.TryGetValue(name, out existing) || scan.Rank < existing)
            {
                tiers[name] = scan.Rank;
                from[name] = scan.Origin;
            }
        }

        private static void AddDropTable(TierScan scan, DropTable table, int depth)
        {
            // Each drop sits one level deeper than the table's owner.
            if (table == null || table.m_drops == null) return;
            foreach (DropTable.DropData drop in table.m_drops)
            {
                AddSource(scan, drop.m_item, depth + 1);
            }
        }

        // Follows everything a source can drop or leave behind, down to DeepestDropChain levels.
        private static void AddSource(TierScan scan, GameObject prefab, int depth)
        {
            // Stops on null, on a source with no tier, past DeepestDropChain and on a prefab
            // already visited for this source, which also ends loops between drop tables. A
            // vegetation prefab is depth 0, its log 1, a sub-log 2.
            if (prefab == null || scan.Rank < 0 || depth > DeepestDropChain || !scan.Visited.Add(prefab)) return;

            AddTier(scan, prefab);

            Pickable pickable = prefab.GetComponent<Pickable>();
            if (pickable != null)
            {
                // A pickable's item is recorded directly; its extra drops are followed one level
                // deeper.
                AddTier(scan, pickable.m_itemPrefab);
                AddDropTable(scan, pickable.m_extraDrops, depth);
            }

            DropOnDestroyed dropOnDestroyed = prefab.GetComponent<DropOnDestroyed>();
            if (dropOnDestroyed != null) AddDropTable(scan, dropOnDestroyed.m_dropWhenDestroyed, depth);

            MineRock rock = prefab.GetComponent<MineRock>();
            if (rock != null) AddDropTable(scan, rock.m_dropItems, depth);

            MineRock5 rock5 = prefab.GetComponent<MineRock5>();
            if (rock5 != null) AddDropTable(scan, rock5.m_dropItems, depth);

            TreeBase tree = prefab.GetComponent<TreeBase>();
            if (tree != null)
            {
                AddDropTable(scan, tree.m_dropWhenDestroyed, depth);
                // A felled tree's log prefab is followed as a source of its own.
                AddSource(scan, tree.m_logPrefab, depth + 1);
            }

            TreeLog log = prefab.GetComponent<TreeLog>();
            if (log != null)
            {
                AddDropTable(scan, log.m_dropWhenDestroyed, depth);
                AddSource(scan, log.m_subLogPrefab, depth + 1);
            }

            Destructible destructible = prefab.GetComponent<Destructible>();
            if (destructible != null) AddSource(scan, destructible.m_spawnWhenDestroyed, depth + 1);

            CharacterDrop characterDrop = prefab.GetComponent<CharacterDrop>();
            if (characterDrop != null && characterDrop.m_drops != null)
            {
                // Creature drops are recorded but not followed any further.
                foreach (CharacterDrop.Drop drop in characterDrop.m_drops)
                {
                    AddTier(scan, drop.m_prefab);
                }
            }
        }

        /// <summary>
        /// The tier of every item: its lowest biome among vegetation, creature
        /// spawns and bosses, then the known and configured sources, and for
        /// crafted or processed items the tier of what they are made from.
        /// </summary>
        private static Dictionary<string, int> FindTiers(ObjectDB db)
        {
            // Priority runs: narrow scan results, then broad ones for gaps, then the built-in
            // untraceable list for gaps, then BiomeOverrides over everything; after that every
            // made item not overridden is cleared and derived again from its inputs.
            TierScan scan = new TierScan();

            // Vegetation needs the zone system; without it only spawns and bosses are scanned.
            if (ZoneSystem.instance != null)
            {
                foreach (ZoneSystem.ZoneVegetation vegetation in ZoneSystem.instance.m_vegetation)
                {
                    if (vegetation == null || !vegetation.m_enable || vegetation.m_prefab == null) continue;
                    Begin(scan, vegetation.m_biome, "vegetation " + vegetation.m_prefab.name);
                    AddSource(scan, vegetation.m_prefab, 0);
                }
            }
            foreach (SpawnSystem system in SpawnSystems())
            {
                foreach (SpawnSystemList list in system.m_spawnLists)
                {
                    if (list == null) continue;
                    foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                    {
                        if (spawn == null || !spawn.m_enabled || spawn.m_prefab == null) continue;
                        Begin(scan, spawn.m_biome, "creature " + spawn.m_prefab.name);
                        AddSource(scan, spawn.m_prefab, 0);
                    }
                }
            }

            // The boss that unlocks a biome lives in it, so its drops belong there.
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.BossPrefabs.Value))
            {
                Heightmap.Biome biome;
                if (!TryParseBiome(pair.Key, out biome)) continue;
                Begin(scan, biome, "boss " + pair.Value);
                AddSource(scan, ZNetScene.instance.GetPrefab(pair.Value), 0);
            }

            // Narrow results form the base; a broad result is added only for an item no narrow
            // source reached, and its origin is marked.
            Dictionary<string, int> tiers = new Dictionary<string, int>(scan.Narrow, StringComparer.Ordinal);
            Dictionary<string, string> origins = new Dictionary<string, string>(scan.NarrowFrom, StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> pair in scan.Broad)
            {
                if (tiers.ContainsKey(pair.Key)) continue;
                tiers[pair.Key] = pair.Value;
                origins[pair.Key] = scan.BroadFrom[pair.Key] + " (many biomes)";
            }
            // Fills items the scan couldn't reach, never replacing a found tier.
            foreach (KeyValuePair<string, string> pair in ParsePairs(UntraceableSources))
            {
                Heightmap.Biome biome;
                if (!tiers.ContainsKey(pair.Key) && TryParseBiome(pair.Value, out biome))
                {
                    tiers[pair.Key] = Rank(biome);
                    origins[pair.Key] = "known source";
                }
            }

            // Overrides beat everything found so far and are remembered so the recipe passes leave
            // them alone.
            HashSet<string> overridden = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.BiomeOverrides.Value))
            {
                Heightmap.Biome biome;
                if (!TryParseBiome(pair.Value, out biome)) continue;
                tiers[pair.Key] = Rank(biome);
                origins[pair.Key] = "BiomeOverrides";
                overridden.Add(pair.Key);
            }

            // Every conversion output and recipe item loses its scanned tier unless overridden, so
            // a made item takes its tier from its inputs rather than from where the scan found it.
            HashSet<string> skip = new HashSet<string>(StringComparer.Ordinal);
            foreach (Conversion conversion in Conversions())
            {
                if (conversion.To != null && !overridden.Contains(conversion.To.name)) skip.Add(conversion.To.name);
            }
            foreach (Recipe recipe in db.m_recipes)
            {
                if (Usable(recipe) && !overridden.Contains(recipe.m_item.name)) skip.Add(recipe.m_item.name);
            }
            foreach (string name in skip)
            {
                tiers.Remove(name);
                origins.Remove(name);
            }

            // Each pass carries tiers one crafting or conversion step further;
            // an item takes the lowest tier it can be made at.
            bool changed = true;
            // Each pass reads tiers as they stood before it and writes its results at the end, so
            // a chain of two making steps, such as ore to bar and bar to tool, needs two passes
            // plus one that finds no change.
            for (int pass = 0; pass < MostTierPasses && changed; pass++)
            {
                changed = false;
                Dictionary<string, int> raised = new Dictionary<string, int>(StringComparer.Ordinal);
                Dictionary<string, string> from = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (Conversion conversion in Conversions())
                {
                    if (conversion.From == null || conversion.To == null) continue;
                    // Only items cleared above are derived; everything else keeps its scanned or
                    // configured tier.
                    if (!skip.Contains(conversion.To.name)) continue;
                    int inputTier;
                    // An input still without a tier is skipped this pass and may resolve on a
                    // later one.
                    if (!tiers.TryGetValue(conversion.From.name, out inputTier)) continue;
                    int existing;
                    if (!raised.TryGetValue(conversion.To.name, out existing) || inputTier < existing)
                    {
                        raised[conversion.To.name] = inputTier;
                        from[conversion.To.name] = "made from " + conversion.From.name;
                    }
                }
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (!Usable(recipe) || !skip.Contains(recipe.m_item.name)) continue;
                    int tier = NoRank;
                    string highestIngredient = null;
                    bool known = true;
                    // A recipe's tier is its highest ingredient's tier, since every ingredient
                    // must be obtained: a tier 1 and a tier 4 ingredient give 4. Ingredients with
                    // no amount at quality 1 don't count.
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req == null || req.m_resItem == null || req.GetAmount(BaseQuality) <= 0) continue;
                        int reqTier;
                        // One ingredient without a tier defers the whole recipe to a later pass.
                        if (!tiers.TryGetValue(req.m_resItem.name, out reqTier)) { known = false; break; }
                        if (reqTier > tier) { tier = reqTier; highestIngredient = req.m_resItem.name; }
                    }
                    if (!known || tier < 0) continue;
                    int existing;
                    // Among several ways to make an item the lowest tier wins, across recipes and
                    // conversions alike.
                    if (!raised.TryGetValue(recipe.m_item.name, out existing) || tier < existing)
                    {
                        raised[recipe.m_item.name] = tier;
                        from[recipe.m_item.name] = "crafted from " + highestIngredient;
                    }
                }
                foreach (KeyValuePair<string, int> raise in raised)
                {
                    int current;
                    // A value that differs from the current one, lower or higher, is written and
                    // forces another pass.
                    if (!tiers.TryGetValue(raise.Key, out current) || current != raise.Value)
                    {
                        tiers[raise.Key] = raise.Value;
                        origins[raise.Key] = from[raise.Key];
                        changed = true;
                    }
                }
            }
            // Origins are kept for LogTable.
            tierOrigins = origins;
            return tiers;
        }

        // Every item a door opens with, plus every item whose name mentions a key.
        private static HashSet<string> FindKeys(ObjectDB db)
        {
            // Door key items come from every scene prefab's doors, inactive children included; the
            // name rule matches 'key' as a substring of the prefab name, the name token or its
            // localized text, case-insensitively, so it need not be a whole word.
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                foreach (Door door in prefab.GetComponentsInChildren<Door>(true))
                {
                    if (door.m_keyItem != null) keys.Add(door.m_keyItem.name);
                }
            }
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                string shared = drop.m_itemData.m_shared.m_name ?? "";
                if (prefab.name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                    || shared.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                    || Localize(shared).IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    keys.Add(prefab.name);
                }
            }
            return keys;
        }

        /// <summary>An enabled recipe that makes an item from at least one resource.</summary>
        private static bool Usable(Recipe recipe)
        {
            // Recipes that are disabled or have no resources are left out of tiers, values and
            // upgrades alike.
            return recipe != null && recipe.m_enabled && recipe.m_item != null
                && recipe.m_resources != null && recipe.m_resources.Length > 0;
        }

        // Spawn systems from the prefab list and the live instances, each once.
        private static IEnumerable<SpawnSystem> SpawnSystems()
        {
            // The set keeps a system found both as a prefab component and as a live instance from
            // being yielded twice.
            HashSet<SpawnSystem> seen = new HashSet<SpawnSystem>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                SpawnSystem system = prefab != null ? prefab.GetComponent<SpawnSystem>() : null;
                if (system != null && seen.Add(system)) yield return system;
            }
            // The live instances are read from a static field by reflection through AccessTools;
            // if the field is missing or holds no list, only the prefab systems are returned.
            List<SpawnSystem> instances = AccessTools.Field(typeof(SpawnSystem), "m_instances")?.GetValue(null) as List<SpawnSystem>;
            if (instances == null) yield break;
            foreach (SpawnSystem system in instances)
            {
                if (system != null && seen.Add(system)) yield return system;
            }
        }

        private static List<Conversion> Conversions()
        {
            // The list is cached until Clear or FindValues sets it to null.
            if (conversions != null) return conversions;
            // Collects smelter, cooking station and fermenter conversions from every scene prefab.
            conversions = new List<Conversion>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;

                Smelter smelter = prefab.GetComponent<Smelter>();
                if (smelter != null && smelter.m_conversion != null)
                {
                    foreach (Smelter.ItemConversion c in smelter.m_conversion) conversions.Add(new Conversion { From = c.m_from, To = c.m_to, Amount = 1, Kind = Source.Refined });
                }

                CookingStation cooking = prefab.GetComponent<CookingStation>();
                if (cooking != null && cooking.m_conversion != null)
                {
                    foreach (CookingStation.ItemConversion c in cooking.m_conversion) conversions.Add(new Conversion { From = c.m_from, To = c.m_to, Amount = 1, Kind = Source.Cooked });
                }

                Fermenter ferment = prefab.GetComponent<Fermenter>();
                if (ferment != null && ferment.m_conversion != null)
                {
                    // A fermenter yields m_producedItems per input, at least 1, so a value-10
                    // input making 6 gives each output 10 / 6 before markup.
                    foreach (Fermenter.ItemConversion c in ferment.m_conversion) conversions.Add(new Conversion { From = c.m_from, To = c.m_to, Amount = Mathf.Max(1, c.m_producedItems), Kind = Source.Cooked });
                }
            }
            return conversions;
        }

        private static Dictionary<string, float> FindValues(ObjectDB db, Trader trader, Dictionary<string, int> tiers, out Dictionary<string, Source> sources)
        {
            // Forces a fresh conversion scan for this build.
            conversions = null;
            Dictionary<string, float> values = new Dictionary<string, float>(StringComparer.Ordinal);
            Dictionary<string, Source> found = new Dictionary<string, Source>(StringComparer.Ordinal);
            sources = found;
            // ValueOverrides maps prefab names to fixed per-item values.
            Dictionary<string, string> overrides = ParsePairs(BetterTradersPlugin.ValueOverrides.Value);

            float[] tierValues = new float[BiomeOrder.Length];
            // Default tier values before TierPrices replaces some; a configured negative becomes 0
            // and an unparseable one keeps the default.
            for (int b = 0; b < tierValues.Length; b++) tierValues[b] = FallbackFirstBiomeValue + b * FallbackBiomeValueStep;
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.TierPrices.Value))
            {
                Heightmap.Biome biome;
                if (!TryParseBiome(pair.Key, out biome)) continue;
                int rank = Rank(biome);
                if (rank >= 0) tierValues[rank] = Mathf.Max(0f, ParseFloat(pair.Value, tierValues[rank]));
            }
            Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>(StringComparer.Ordinal);
            foreach (Recipe recipe in db.m_recipes)
            {
                if (!Usable(recipe)) continue;
                // The first usable recipe for an item is the one its value comes from.
                if (!recipes.ContainsKey(recipe.m_item.name)) recipes[recipe.m_item.name] = recipe;
            }
            // Kept for UpgradeValue, which runs after the build.
            recipeByItem = recipes;

            Dictionary<string, Conversion> converted = new Dictionary<string, Conversion>(StringComparer.Ordinal);
            // The first conversion found for an output is the one its value comes from.
            foreach (Conversion conversion in Conversions())
            {
                if (conversion.From == null || conversion.To == null) continue;
                if (!converted.ContainsKey(conversion.To.name)) converted[conversion.To.name] = conversion;
            }

            Dictionary<string, float> traderPrices = new Dictionary<string, float>(StringComparer.Ordinal);
            // The trader's own listing gives per-piece prices: 60 coins for a stack of 20 gives 3.
            if (trader != null && trader.m_items != null)
            {
                foreach (Trader.TradeItem item in trader.m_items)
                {
                    if (item == null || item.m_prefab == null || item.m_price <= 0) continue;
                    traderPrices[item.m_prefab.name] = (float)item.m_price / Mathf.Max(1, item.m_stack);
                }
            }

            // Names whose value is being computed right now; reaching one again means a recipe
            // cycle, and that input then counts as 0.
            HashSet<string> visiting = new HashSet<string>();
            // Memoized, so each item is computed once however many recipes use it, and recursion
            // into inputs lets any item be priced on demand.
            float ValueOf(ItemDrop drop)
            {
                if (drop == null) return 0f;
                string name = drop.name;
                if (values.TryGetValue(name, out float cached)) return cached;
                if (!visiting.Add(name)) return 0f;

                Source source;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // The source follows its own order (own value, recipe, conversion, raw), which can
                // differ from the value rule below; an override changes the value but not the
                // source.
                if (shared.m_value > 0) source = Source.Valuable;
                else if (recipes.ContainsKey(name)) source = Source.Crafted;
                else if (converted.TryGetValue(name, out Conversion con)) source = con.Kind;
                else source = Source.Raw;
                found[name] = source;

                if (overrides.TryGetValue(name, out string configured))
                {
                    // Remove succeeds since the name was added above, so the configured number is
                    // cached, floored at 0, with unparseable text giving 0.
                    values[name] = visiting.Remove(name) ? Mathf.Max(0f, ParseFloat(configured, 0f)) : 0f;
                    return values[name];
                }

                float value;
                // Value precedence: the item's own value, then the trader's per-piece price, then
                // food stats, then recipe inputs, then the conversion input, then the tier
                // fallback.
                if (shared.m_value > 0) value = shared.m_value;
                else if (traderPrices.TryGetValue(name, out float shop)) value = shop;
                else if (FoodPoints(shared) > 0)
                {
                    // Food without a set price is valued by what it restores and for how long.
                    float lasting = Mathf.Clamp(shared.m_foodBurnTime / TypicalFoodSeconds, ShortestFoodFactor, LongestFoodFactor);
                    // E.g. 50 health, 40 stamina and a 3000 second burn time give 90 points times
                    // factor 2 times FoodValue.
                    value = FoodPoints(shared) * lasting * BetterTradersPlugin.FoodValue.Value;
                }
                else if (recipes.TryGetValue(name, out Recipe recipe))
                {
                    // Sums input values at quality 1 amounts and spreads them over the recipe's
                    // output count: 3 inputs worth 2 each, making 2 items, give 3 each before
                    // CraftMarkup.
                    float invested = 0f;
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req == null || req.m_resItem == null) continue;
                        // GetAmount(BaseQuality) is the amount needed at quality 1.
                        invested += ValueOf(req.m_resItem) * req.GetAmount(BaseQuality);
                    }
                    value = invested / Mathf.Max(1, recipe.m_amount) * BetterTradersPlugin.CraftMarkup.Value;
                }
                else if (converted.TryGetValue(name, out Conversion conversion))
                {
                    // Amount is at least 1 for every conversion, so this never divides by zero.
                    value = ValueOf(conversion.From) / conversion.Amount * BetterTradersPlugin.ConversionMarkup.Value;
                }
                else
                {
                    // Raw items take their tier's value, tier 0 when unknown, scaled by rarity: a
                    // tier 2 item stacking to 10 with default tier values is worth 11 * 5 = 55.
                    int tier = tiers.TryGetValue(name, out int t) ? t : 0;
                    // Items that stack less are worth more per piece.
                    float size = Mathf.Clamp(TypicalStackSize / Mathf.Max(1, shared.m_maxStackSize), CommonestRarity, RarestRarity);
                    value = tierValues[Mathf.Clamp(tier, 0, tierValues.Length - 1)] * size;
                }

                // Leaving visiting before caching lets later lookups hit the cache instead of the
                // cycle guard.
                visiting.Remove(name);
                values[name] = value;
                return value;
            }

            // Prices every item in ObjectDB, the recursion filling in inputs along the way.
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) ValueOf(drop);
            }
            return values;
        }

        private static float FoodPoints(ItemDrop.ItemData.SharedData shared)
        {
            // Sum of health, stamina and eitr with negatives ignored: 30, 20 and -5 give 50.
            return Mathf.Max(0f, shared.m_food) + Mathf.Max(0f, shared.m_foodStamina) + Mathf.Max(0f, shared.m_foodEitr);
        }

        private static void BuildWares(ObjectDB db)
        {
            // With buying turned off no ware rows are made; meals are still built.
            if (!BetterTradersPlugin.BuyEnabled.Value) return;

            // Both lists hold prefab names without case; ExtraWares bypasses the category rules
            // but not the key, value, exclusion or icon checks.
            HashSet<string> extra = NameSet(BetterTradersPlugin.ExtraWares.Value);
            HashSet<string> excluded = NameSet(BetterTradersPlugin.ExcludedItems.Value);
            if (BetterTradersPlugin.ExcludeKeys.Value) excluded.UnionWith(FindKeys(db));

            List<Entry> earned = new List<Entry>();
            foreach (KeyValuePair<string, Entry> pair in entries)
            {
                Entry entry = pair.Value;
                ItemDrop.ItemData.SharedData shared = entry.Item.m_itemData.m_shared;
                // A ware needs a tier, a boss key for that exact tier and a positive value.
                if (!entry.HasTier || string.IsNullOrEmpty(entry.BossKey) || entry.Value <= 0f) continue;
                if (excluded.Contains(pair.Key)) continue;
                if (!extra.Contains(pair.Key) && !Sells(entry)) continue;
                // The shop needs an icon to draw the row.
                if (HasIcon(shared)) earned.Add(entry);
            }

            // Rows sort by tier, then item type in enum order, then localized name, so
            // earlier-biome goods come first.
            earned.Sort((a, b) =>
            {
                int byTier = a.Tier.CompareTo(b.Tier);
                if (byTier != 0) return byTier;
                int byType = a.Item.m_itemData.m_shared.m_itemType.CompareTo(b.Item.m_itemData.m_shared.m_itemType);
                if (byType != 0) return byType;
                return string.Compare(Localize(a.Item.m_itemData.m_shared.m_name), Localize(b.Item.m_itemData.m_shared.m_name), StringComparison.CurrentCulture);
            });

            foreach (Entry entry in earned)
            {
                // Each ware unlocks with its own tier's boss key.
                Trader.TradeItem ware = MakeWare(entry, entry.BossKey, FullPrice);
                wares.Add(ware);
                wareEntries[ware] = entry;
            }
        }

        private static bool HasIcon(ItemDrop.ItemData.SharedData shared)
        {
            // An item with no icon array, an empty one or a null first icon is left out.
            return shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null;
        }

        private static Trader.TradeItem MakeWare(Entry entry, string requiredKey, float priceFactor)
        {
            // BuyStackSize is clamped to 1 through the item's max stack: a setting of 20 for an
            // item stacking to 10 gives 10.
            int stack = Mathf.Clamp(BetterTradersPlugin.BuyStackSize.Value, 1, Mathf.Max(1, entry.Item.m_itemData.m_shared.m_maxStackSize));
            // The row price covers the whole stack, rounded and at least 1: value 2.4, stack 10
            // and BuyMultiplier 1.5 give 36.
            return new Trader.TradeItem
            {
                m_prefab = entry.Item,
                m_stack = stack,
                m_price = Mathf.Max(1, Mathf.RoundToInt(entry.Value * stack * BetterTradersPlugin.BuyMultiplier.Value * priceFactor)),
                m_requiredGlobalKey = requiredKey ?? "",
                m_buyPlayerEffects = new EffectList(),
                m_name = "",
                m_tooltip = "",
            };
        }

        // Crafted or cooked food that restores something.
        private static bool IsMeal(Entry entry)
        {
            // Needs both a consumable type and food points, so a crafted consumable that restores
            // nothing is not a meal.
            ItemDrop.ItemData.SharedData shared = entry.Item.m_itemData.m_shared;
            return (entry.Source == Source.Crafted || entry.Source == Source.Cooked) && IsFood(shared) && FoodPoints(shared) > 0f;
        }

        // The key of the boss before the one that opens this tier.
        private static string MealKey(int tier)
        {
            // With keys at tiers 0, 1 and 4, a tier 4 meal takes tier 1's key and a tier 3 meal
            // tier 0's, since the key KeyFor returns is skipped; a meal at the lowest keyed tier
            // gets null and so no requirement.
            string key = KeyFor(tier);
            for (int i = tier - 1; i >= 0; i--)
            {
                string earlier;
                if (bossKeyCache.TryGetValue(i, out earlier) && !string.IsNullOrEmpty(earlier) && earlier != key) return earlier;
            }
            return null;
        }

        private static void BuildMeals()
        {
            // Meals ignore BuyEnabled and the tier's own boss key; only exclusions, a positive
            // value, meal status and an icon decide.
            HashSet<string> excluded = NameSet(BetterTradersPlugin.ExcludedItems.Value);
            List<Entry> earned = new List<Entry>();
            foreach (KeyValuePair<string, Entry> pair in entries)
            {
                Entry entry = pair.Value;
                if (!entry.HasTier || entry.Value <= 0f || excluded.Contains(pair.Key) || !IsMeal(entry) || !HasIcon(entry.Item.m_itemData.m_shared)) continue;
                earned.Add(entry);
            }
            // Ordinal prefab-name order, not localized, keeps the list the same under any
            // language, which the seeded daily pick relies on to choose the same dishes.
            earned.Sort((a, b) =>
            {
                int byTier = a.Tier.CompareTo(b.Tier);
                return byTier == 0 ? string.CompareOrdinal(a.Item.name, b.Item.name) : byTier;
            });

            float factor = 1f - BetterTradersPlugin.MealDiscount.Value / Percent;
            foreach (Entry entry in earned)
            {
                // A null MealKey becomes an empty key in MakeWare, which AppendMeals treats as
                // always available.
                Trader.TradeItem ware = MakeWare(entry, MealKey(entry.Tier), factor);
                meals.Add(ware);
                wareEntries[ware] = entry;
            }
        }

        internal static void AppendMeals(List<Trader.TradeItem> list)
        {
            // Adds a few meal rows per tier, the same ones for a whole game day.
            if (!BetterTradersPlugin.DailyMeals.Value || ZoneSystem.instance == null || meals.Count == 0) return;
            int day = Today();
            if (day == NoDay) return;

            HashSet<string> present = new HashSet<string>(StringComparer.Ordinal);
            foreach (Trader.TradeItem item in list)
            {
                if (item != null && item.m_prefab != null) present.Add(item.m_prefab.name);
            }

            // Sorted by tier so rows are appended lowest tier first.
            SortedDictionary<int, List<Trader.TradeItem>> byTier = new SortedDictionary<int, List<Trader.TradeItem>>();
            foreach (Trader.TradeItem item in meals)
            {
                // Skips dishes the list already holds and dishes whose key isn't set yet.
                if (present.Contains(item.m_prefab.name)) continue;
                if (item.m_requiredGlobalKey.Length > 0 && !ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)) continue;
                int tier = wareEntries[item].Tier;
                List<Trader.TradeItem> row;
                if (!byTier.TryGetValue(tier, out row)) byTier[tier] = row = new List<Trader.TradeItem>();
                row.Add(item);
            }
            // The same dishes for the whole day, picked per tier.
            foreach (KeyValuePair<int, List<Trader.TradeItem>> pair in byTier)
            {
                List<Trader.TradeItem> dishes = pair.Value;
                // Seeded from day and tier, so every call on the same day with the same candidates
                // picks the same dishes.
                System.Random rng = new System.Random(day * DaySeedStride + pair.Key);
                int count = Mathf.Min(BetterTradersPlugin.MealsPerBiome.Value, dishes.Count);
                for (int i = 0; i < count; i++)
                {
                    // Partial Fisher-Yates shuffle: each step swaps a random remaining dish into
                    // place i, so the picks are distinct; a MealsPerBiome of 0 or less adds none.
                    int pick = rng.Next(i, dishes.Count);
                    Trader.TradeItem swap = dishes[pick];
                    dishes[pick] = dishes[i];
                    dishes[i] = swap;
                    list.Add(dishes[i]);
                }
            }
        }

        private static int Today()
        {
            // The day from the environment clock at the current network time, or NoDay while
            // either is missing.
            if (EnvMan.instance == null || ZNet.instance == null) return NoDay;
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        private static HashSet<string> NameSet(string raw)
        {
            // Comma-separated names, trimmed and compared without case; empty parts are dropped.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (raw ?? "").Split(','))
            {
                if (part.Trim().Length > 0) names.Add(part.Trim());
            }
            return names;
        }

        private static bool IsFood(ItemDrop.ItemData.SharedData shared)
        {
            // Any consumable counts as food here, not only dishes.
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        private static bool IsMaterial(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
        }

        private static bool Sells(Entry entry)
        {
            // Only the config toggle for the entry's source and item type decides, and meals are
            // always left to the daily rows.
            ItemDrop.ItemData.SharedData shared = entry.Item.m_itemData.m_shared;
            // Dishes are offered by the daily meal rows instead.
            if (IsMeal(entry)) return false;
            // Cooked non-meal items follow SellsMeads; crafted items split into food, materials
            // and everything else as gear.
            switch (entry.Source)
            {
                case Source.Refined:
                    return BetterTradersPlugin.SellsRefined.Value;
                case Source.Cooked:
                    return BetterTradersPlugin.SellsMeads.Value;
                case Source.Crafted:
                    if (IsFood(shared)) return BetterTradersPlugin.SellsMeads.Value;
                    if (IsMaterial(shared)) return BetterTradersPlugin.SellsCraftedMaterials.Value;
                    return BetterTradersPlugin.SellsGear.Value;
                default:
                    // Raw and valuable items are not sold unless listed as extra wares.
                    return false;
            }
        }

        private static float UpgradeValue(string prefab, int quality)
        {
            Recipe recipe;
            // Zero for base quality or an item without a usable recipe. Otherwise each quality
            // step from 2 up to the item's quality adds the recipe's amounts for that step, valued
            // from the table, and the total gets CraftMarkup as crafting does.
            if (quality <= BaseQuality || !recipeByItem.TryGetValue(prefab, out recipe)) return 0f;

            float invested = 0f;
            for (int step = 2; step <= quality; step++)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    // Resources with m_upgraderResource set are skipped; ingredients missing from
                    // the table add nothing.
                    if (req == null || req.m_resItem == null || req.m_upgraderResource) continue;
                    int amount = req.GetAmount(step);
                    Entry entry;
                    if (amount > 0 && entries.TryGetValue(req.m_resItem.name, out entry)) invested += entry.Value * amount;
                }
            }
            return invested * BetterTradersPlugin.CraftMarkup.Value;
        }

        private static bool Buys(string prefab, Entry entry)
        {
            // Parsed once on first use; Clear resets it when settings change.
            if (purchases == null) purchases = NameSet(BetterTradersPlugin.ExtraPurchases.Value);
            // An ExtraPurchases name is bought whatever its category, even ammo with BuysAmmo off.
            if (purchases.Contains(prefab)) return true;
            if (IsAmmo(entry) && !BetterTradersPlugin.BuysAmmo.Value) return false;
            switch (entry.Source)
            {
                // Items with their own value are always bought; raw items only through
                // ExtraPurchases.
                case Source.Valuable:
                    return true;
                case Source.Crafted:
                    return BetterTradersPlugin.BuysCrafted.Value;
                case Source.Refined:
                case Source.Cooked:
                    return BetterTradersPlugin.BuysProcessed.Value;
                default:
                    return false;
            }
        }

        private static bool IsAmmo(Entry entry)
        {
            // An entry without an item counts as type None, so it isn't ammo.
            ItemDrop.ItemData.ItemType type = entry.Item != null ? entry.Item.m_itemData.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None;
            return type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        private static string Localize(string token)
        {
            // Without a localization instance the raw token is returned.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// <summary>
        /// Append the derived wares the trader doesn't already carry, so a hand
        /// listing of the same item keeps its own stack and price.
        /// </summary>
        internal static void AppendWares(List<Trader.TradeItem> list)
        {
            // Without the zone system global keys can't be checked, so nothing is added.
            if (ZoneSystem.instance == null) return;
            HashSet<string> present = new HashSet<string>(StringComparer.Ordinal);
            foreach (Trader.TradeItem item in list)
            {
                if (item != null && item.m_prefab != null) present.Add(item.m_prefab.name);
            }
            foreach (Trader.TradeItem ware in wares)
            {
                // Ware keys are never empty, because BuildWares requires a boss key.
                if (!present.Contains(ware.m_prefab.name) && ZoneSystem.instance.GetGlobalKey(ware.m_requiredGlobalKey)) list.Add(ware);
            }
        }

        internal static int SellPrice(ItemDrop.ItemData item)
        {
            // The price covers the whole stack, with upgrade value added for higher quality.
            if (item == null || item.m_dropPrefab == null) return 0;
            Entry entry;
            // Unknown items and categories Buys refuses fetch 0.
            if (!entries.TryGetValue(item.m_dropPrefab.name, out entry) || !Buys(item.m_dropPrefab.name, entry)) return 0;

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // Valuables at full value pay their own value per piece with no multiplier: 3 items of
            // value 25 give 75.
            if (shared.m_value > 0 && BetterTradersPlugin.ValuablesAtFullValue.Value) return shared.m_value * item.m_stack;

            if (entry.Value <= 0f) return 0;

            float upgrades = UpgradeValue(item.m_dropPrefab.name, item.m_quality);
            int steps = item.m_quality - BaseQuality;
            // Without recipe data each step above base adds half the base value.
            if (upgrades <= 0f && steps > 0) upgrades = entry.Value * UnknownUpgradeShare * steps;

            // E.g. value 10, quality 3 without recipe data, stack 1, SellMultiplier 0.5: (10 + 10)
            // * 1 * 0.5 = 10 coins.
            float total = (entry.Value + upgrades) * item.m_stack * BetterTradersPlugin.SellMultiplier.Value;
            // Floored, but a positive total below 1 still pays 1.
            return total > 0 ? Mathf.Max(1, Mathf.FloorToInt(total)) : 0;
        }

        private static void LogTable()
        {
            // Sorted so that logs from different runs compare line by line.
            List<string> lines = new List<string>();
            // One line per entry: name, tier biome or 'unknown', the tier origin when known,
            // source, value with up to two decimals and the boss key if any.
            foreach (KeyValuePair<string, Entry> pair in entries)
            {
                Entry e = pair.Value;
                string tier = e.HasTier ? BiomeOrder[e.Tier].ToString() : "unknown";
                string origin;
                lines.Add(pair.Key + ": " + tier + (tierOrigins.TryGetValue(pair.Key, out origin) ? " (" + origin + ")" : "") + ", " + e.Source + ", value " + e.Value.ToString("0.##", CultureInfo.InvariantCulture) + (e.BossKey != null ? ", unlocked by " + e.BossKey : ""));
            }
            lines.Sort(StringComparer.Ordinal);
            BetterTradersPlugin.Log.LogInfo("Haldor's price table:\n" + string.Join("\n", lines));
        }

        /// <summary>Accumulates the tier scan results: narrow sources are the catalogue; broad sources only fill gaps afterwards.</summary>
        private sealed class TierScan
        {
            /// <summary>
            /// Rank, IsBroad and Origin describe the source currently being walked and are reset by
            /// Begin.
            /// </summary>
            internal int Rank;
            internal bool IsBroad;
            internal string Origin;
            /// <summary>
            /// Narrow and Broad hold the lowest tier per item name from each kind of source; the
            /// From maps hold the matching origin text.
            /// </summary>
            internal readonly Dictionary<string, int> Narrow = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, int> Broad = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, string> NarrowFrom = new Dictionary<string, string>(StringComparer.Ordinal);
            internal readonly Dictionary<string, string> BroadFrom = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Prefabs already walked for the current source.
            /// </summary>
            internal readonly HashSet<GameObject> Visited = new HashSet<GameObject>();
        }
    }
}
