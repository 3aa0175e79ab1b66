using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BetterTraders
{
    internal static class PriceTable
    {
        private static readonly Heightmap.Biome[] BiomeOrder =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Ocean,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth
        };

        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private static readonly List<Trader.TradeItem> wares = new List<Trader.TradeItem>();
        private static readonly Dictionary<Trader.TradeItem, Entry> wareEntries = new Dictionary<Trader.TradeItem, Entry>();
        private static readonly List<Trader.TradeItem> idols = new List<Trader.TradeItem>();
        private static Dictionary<string, string> tierOrigins = new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, Recipe> recipeByItem = new Dictionary<string, Recipe>(StringComparer.Ordinal);

        private static ObjectDB builtFor;
        private static Trader builtTrader;
        private static ObjectDB tiersFor;
        private static Dictionary<string, int> tierCache;
        private static Dictionary<int, string> bossKeyCache;
        private static ObjectDB idolsFor;
        private static Trader prefabTrader;
        private static HashSet<string> purchases;

        internal static void Clear()
        {
            purchases = null;
            tiersFor = null;
            tierCache = null;
            bossKeyCache = null;
            idolsFor = null;
            idols.Clear();
            builtFor = null;
            builtTrader = null;
            entries.Clear();
            wares.Clear();
            wareEntries.Clear();
        }

        private static int Rank(Heightmap.Biome biome)
        {
            for (int i = 0; i < BiomeOrder.Length; i++)
            {
                // Biome is a flags value. The first match in BiomeOrder wins, so a multi-biome
                // value ranks as its earliest biome. Returns -1 if none match.
                if ((biome & BiomeOrder[i]) != 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool TryParseBiome(string text, out Heightmap.Biome biome)
        {
            // Parsing ignores case and trims spaces. None is rejected so an empty biome never
            // passes as valid.
            return Enum.TryParse(text.Trim(), true, out biome) && biome != Heightmap.Biome.None;
        }

        private static Dictionary<string, string> ParsePairs(string raw)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] parts = (raw ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                int split = parts[i].IndexOf('=');
                // A part with no '=' or with an empty key or value is skipped. On a repeated key
                // the last one wins.
                if (split > 0)
                {
                    string key = parts[i].Substring(0, split).Trim();
                    string value = parts[i].Substring(split + 1).Trim();
                    if (key.Length > 0 && value.Length > 0)
                    {
                        pairs[key] = value;
                    }
                }
            }
            return pairs;
        }

        private static float ParseFloat(string text, float fallback)
        {
            float value;
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        internal static bool WouldBuy(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return false;
            }
            // Rebuilds when the table is empty or was built for a different ObjectDB. It reuses
            // the trader from the last build, otherwise the first prefab named in TraderName that
            // has a Trader component.
            if (entries.Count == 0 || builtFor != ObjectDB.instance)
            {
                if (prefabTrader == null)
                {
                    string[] names = (BetterTradersPlugin.TraderName.Value ?? "").Split(',');
                    for (int i = 0; i < names.Length; i++)
                    {
                        GameObject prefab = names[i].Trim().Length > 0 ? ZNetScene.instance.GetPrefab(names[i].Trim()) : null;
                        prefabTrader = prefab != null ? prefab.GetComponent<Trader>() : null;
                        if (prefabTrader != null)
                        {
                            break;
                        }
                    }
                }
                EnsureBuilt(builtTrader != null ? builtTrader : prefabTrader);
            }
            return SellPrice(item) > 0;
        }

        internal static void EnsureBuilt(Trader trader)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || ZNetScene.instance == null)
            {
                return;
            }
            // Reuses the table only for the same database and trader. A change in either causes a
            // full rebuild.
            if (builtFor == db && builtTrader == trader && entries.Count > 0)
            {
                return;
            }
            // Clear also resets tiers and idols, so EnsureTiers below recomputes them.
            Clear();
            builtFor = db;
            builtTrader = trader;
            EnsureTiers(db);
            Dictionary<string, int> tiers = tierCache;
            Dictionary<string, PriceTable.Source> found;
            Dictionary<string, float> values = FindValues(db, trader, tiers, out found);
            Dictionary<int, string> bossKeys = bossKeyCache;

            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                Entry entry = new Entry
                {
                    Item = drop,
                    Value = values.TryGetValue(prefab.name, out float value) ? value : 0f,
                    Source = found.TryGetValue(prefab.name, out PriceTable.Source source) ? source : PriceTable.Source.Raw
                };
                int tier;
                if (tiers.TryGetValue(prefab.name, out tier))
                {
                    entry.HasTier = true;
                    entry.Tier = tier;
                    // A tier with no boss key leaves BossKey null, which BuildWares later skips.
                    bossKeys.TryGetValue(tier, out entry.BossKey);
                }
                entries[prefab.name] = entry;
            }

            BuildWares(db);
            if (BetterTradersPlugin.LogPrices.Value)
            {
                LogTable();
            }
            BetterTradersPlugin.Log.LogInfo("Priced " + entries.Count + " items; Haldor can sell " + wares.Count + " of them.");
        }

        private static void EnsureTiers(ObjectDB db)
        {
            if (tiersFor == db && tierCache != null)
            {
                return;
            }
            tiersFor = db;
            tierCache = FindTiers(db);
            bossKeyCache = FindBossKeys();
        }

        internal static void AppendIdols(List<Trader.TradeItem> list)
        {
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
            HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            foreach (Trader.TradeItem entry in list)
            {
                if (entry != null && entry.m_prefab != null)
                {
                    have.Add(entry.m_prefab.name);
                }
            }
            foreach (Trader.TradeItem idol in idols)
            {
                // Idols are added only after their unlock key is set, and never twice alongside an
                // existing stock item.
                if (!have.Contains(idol.m_prefab.name) && ZoneSystem.instance.GetGlobalKey(idol.m_requiredGlobalKey))
                {
                    list.Add(idol);
                }
            }
        }

        private static void BuildIdols(ObjectDB db)
        {
            EnsureTiers(db);
            Dictionary<int, int> prices = new Dictionary<int, int>();
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.IdolPrices.Value))
            {
                Heightmap.Biome biome;
                int amount;
                if (TryParseBiome(pair.Key, out biome) && int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) && amount > 0)
                {
                    // An unknown biome name returns -1 from Rank, but it is already rejected by
                    // TryParseBiome here.
                    prices[Rank(biome)] = amount;
                }
            }
            List<KeyValuePair<int, ItemDrop>> found = new List<KeyValuePair<int, ItemDrop>>();
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.Idols.Value))
            {
                Heightmap.Biome biome;
                if (!TryParseBiome(pair.Value, out biome))
                {
                    BetterTradersPlugin.Log.LogWarning("Unknown biome '" + pair.Value + "' for the idol '" + pair.Key + "'.");
                    continue;
                }
                GameObject prefab = db.GetItemPrefab(pair.Key);
                ItemDrop idol = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (idol == null)
                {
                    BetterTradersPlugin.Log.LogWarning("The idol '" + pair.Key + "' was not found and won't be sold.");
                    continue;
                }
                int rank = Rank(biome);
                // An idol is sold only if its biome has a price and a boss key at or below that
                // tier.
                if (rank < 0 || !prices.ContainsKey(rank) || KeyFor(rank) == null)
                {
                    continue;
                }
                found.Add(new KeyValuePair<int, ItemDrop>(rank, idol));
            }
            // Sorted by tier, then by localized name, so the shop order stays the same.
            found.Sort((a, b) =>
            {
                if (a.Key == b.Key)
                {
                    return string.Compare(Localize(a.Value.m_itemData.m_shared.m_name), Localize(b.Value.m_itemData.m_shared.m_name), StringComparison.CurrentCulture);
                }
                return a.Key.CompareTo(b.Key);
            });
            foreach (KeyValuePair<int, ItemDrop> entry in found)
            {
                idols.Add(new Trader.TradeItem
                {
                    m_prefab = entry.Value,
                    m_stack = 1,
                    m_price = prices[entry.Key],
                    m_requiredGlobalKey = KeyFor(entry.Key),
                    m_buyPlayerEffects = new EffectList(),
                    m_name = "",
                    m_tooltip = ""
                });
            }
            BetterTradersPlugin.Log.LogInfo("The Bog Witch can sell " + idols.Count + " idols.");
        }

        /// <summary>
        /// Walks down from the given tier to the nearest tier that has a boss key, so a biome with
        /// no configured boss falls back to an earlier boss. Returns null if no tier at or below
        /// has one.
        /// </summary>
        private static string KeyFor(int tier)
        {
            for (int i = tier; i >= 0; i--)
            {
                string key;
                if (bossKeyCache.TryGetValue(i, out key) && !string.IsNullOrEmpty(key))
                {
                    return key;
                }
            }
            return null;
        }

        private static Dictionary<int, string> FindBossKeys()
        {
            Dictionary<int, string> keys = new Dictionary<int, string>();
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.BossPrefabs.Value))
            {
                Heightmap.Biome biome;
                if (!TryParseBiome(pair.Key, out biome))
                {
                    continue;
                }
                GameObject boss = ZNetScene.instance.GetPrefab(pair.Value);
                Character character = boss != null ? boss.GetComponent<Character>() : null;
                if (character == null || string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                {
                    BetterTradersPlugin.Log.LogWarning("Boss '" + pair.Value + "' for " + biome + " wasn't found or sets no key; Haldor won't sell items from there.");
                    continue;
                }
                // Boss keys are indexed by biome rank, the same index used for tiers.
                keys[Rank(biome)] = character.m_defeatSetGlobalKey;
            }
            return keys;
        }

        // Biome counting for the scan
        private static int BiomeCount(Heightmap.Biome biome)
        {
            int count = 0;
            foreach (Heightmap.Biome flag in BiomeOrder)
            {
                if ((biome & flag) != 0)
                {
                    count++;
                }
            }
            return count;
        }

        private static int HighestRank(Heightmap.Biome biome)
        {
            for (int i = BiomeOrder.Length - 1; i >= 0; i--)
            {
                if ((biome & BiomeOrder[i]) != 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private sealed class TierScan
        {
            internal int Rank;
            internal bool IsBroad;
            internal string Origin;
            internal readonly Dictionary<string, int> Narrow = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, int> Broad = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, string> NarrowFrom = new Dictionary<string, string>(StringComparer.Ordinal);
            internal readonly Dictionary<string, string> BroadFrom = new Dictionary<string, string>(StringComparer.Ordinal);
            internal readonly HashSet<GameObject> Visited = new HashSet<GameObject>();
        }

        private static void Begin(TierScan scan, Heightmap.Biome biome, string origin)
        {
            // A spawn entry covering more than two biomes counts as broad and takes its highest
            // biome's rank. A narrow entry takes its lowest rank.
            scan.IsBroad = BiomeCount(biome) > 2;
            scan.Rank = scan.IsBroad ? HighestRank(biome) : Rank(biome);
            scan.Origin = origin;
            scan.Visited.Clear();
        }

        private static void AddTier(TierScan scan, GameObject prefab)
        {
            if (prefab == null || scan.Rank < 0 || prefab.GetComponent<ItemDrop>() == null)
            {
                return;
            }
            string name = prefab.name;
            Dictionary<string, int> target = scan.IsBroad ? scan.Broad : scan.Narrow;
            Dictionary<string, string> from = scan.IsBroad ? scan.BroadFrom : scan.NarrowFrom;
            int existing;
            // Each item keeps the lowest rank seen, separately for narrow and broad sources.
            if (target.TryGetValue(name, out existing) && scan.Rank >= existing)
            {
                return;
            }
            target[name] = scan.Rank;
            from[name] = scan.Origin;
        }

        private static void AddDropTable(TierScan scan, DropTable table, int depth)
        {
            if (table == null || table.m_drops == null)
            {
                return;
            }
            foreach (DropTable.DropData drop in table.m_drops)
            {
                AddSource(scan, drop.m_item, depth + 1);
            }
        }

        // Everything that produces an item: pickable flora, destructible
        // trees and rocks, and creature corpses.
        private static void AddSource(TierScan scan, GameObject prefab, int depth)
        {
            // Visited stops repeat walks within one source, and depth caps chains of logs,
            // sub-logs and spawned objects at 4 levels.
            if (prefab == null || scan.Rank < 0 || depth > 4 || !scan.Visited.Add(prefab))
            {
                return;
            }
            AddTier(scan, prefab);

            Pickable pickable = prefab.GetComponent<Pickable>();
            if (pickable != null)
            {
                AddTier(scan, pickable.m_itemPrefab);
                AddDropTable(scan, pickable.m_extraDrops, depth);
            }

            DropOnDestroyed dropOnDestroyed = prefab.GetComponent<DropOnDestroyed>();
            if (dropOnDestroyed != null)
            {
                AddDropTable(scan, dropOnDestroyed.m_dropWhenDestroyed, depth);
            }

            MineRock rock = prefab.GetComponent<MineRock>();
            if (rock != null)
            {
                AddDropTable(scan, rock.m_dropItems, depth);
            }
            MineRock5 rock5 = prefab.GetComponent<MineRock5>();
            if (rock5 != null)
            {
                AddDropTable(scan, rock5.m_dropItems, depth);
            }

            TreeBase tree = prefab.GetComponent<TreeBase>();
            if (tree != null)
            {
                AddDropTable(scan, tree.m_dropWhenDestroyed, depth);
                AddSource(scan, tree.m_logPrefab, depth + 1);
            }
            TreeLog log = prefab.GetComponent<TreeLog>();
            if (log != null)
            {
                AddDropTable(scan, log.m_dropWhenDestroyed, depth);
                AddSource(scan, log.m_subLogPrefab, depth + 1);
            }

            Destructible destructible = prefab.GetComponent<Destructible>();
            if (destructible != null)
            {
                AddSource(scan, destructible.m_spawnWhenDestroyed, depth + 1);
            }

            CharacterDrop characterDrop = prefab.GetComponent<CharacterDrop>();
            if (characterDrop != null && characterDrop.m_drops != null)
            {
                foreach (CharacterDrop.Drop drop in characterDrop.m_drops)
                {
                    // Creature drops are recorded directly without recursing into them.
                    AddTier(scan, drop.m_prefab);
                }
            }
        }

        private static Dictionary<string, int> FindTiers(ObjectDB db)
        {
            TierScan scan = new TierScan();

            // With no zone system loaded, vegetation adds nothing and tiers come only from
            // spawners, bosses and overrides.
            if (ZoneSystem.instance != null)
            {
                foreach (ZoneSystem.ZoneVegetation entry in ZoneSystem.instance.m_vegetation)
                {
                    if (entry != null && entry.m_enable && entry.m_prefab != null)
                    {
                        Begin(scan, entry.m_biome, "vegetation " + entry.m_prefab.name);
                        AddSource(scan, entry.m_prefab, 0);
                    }
                }
            }

            foreach (SpawnSystem system in SpawnSystems())
            {
                foreach (SpawnSystemList list in system.m_spawnLists)
                {
                    if (list == null)
                    {
                        continue;
                    }
                    foreach (SpawnSystem.SpawnData spawner in list.m_spawners)
                    {
                        if (spawner != null && spawner.m_enabled && spawner.m_prefab != null)
                        {
                            Begin(scan, spawner.m_biome, "creature " + spawner.m_prefab.name);
                            AddSource(scan, spawner.m_prefab, 0);
                        }
                    }
                }
            }

            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.BossPrefabs.Value))
            {
                Heightmap.Biome biome;
                if (TryParseBiome(pair.Key, out biome))
                {
                    Begin(scan, biome, "boss " + pair.Value);
                    AddSource(scan, ZNetScene.instance.GetPrefab(pair.Value), 0);
                }
            }

            // Precise sources count for an item; mass-produced ones only count
            // where they aren't easier to get, and never override a precise tier.
            Dictionary<string, int> tiers = new Dictionary<string, int>(scan.Narrow, StringComparer.Ordinal);
            Dictionary<string, string> from = new Dictionary<string, string>(scan.NarrowFrom, StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> pair in scan.Broad)
            {
                if (!tiers.ContainsKey(pair.Key))
                {
                    tiers[pair.Key] = pair.Value;
                    from[pair.Key] = scan.BroadFrom[pair.Key] + " (many biomes)";
                }
            }

            // Explicit overrides pin an item's tier.
            HashSet<string> pinned = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.BiomeOverrides.Value))
            {
                Heightmap.Biome biome;
                if (TryParseBiome(pair.Value, out biome))
                {
                    tiers[pair.Key] = Rank(biome);
                    from[pair.Key] = "BiomeOverrides";
                    pinned.Add(pair.Key);
                }
            }

            // Refined, cooked and crafted items take the lowest tier of what
            // they can be made from, not the tier of where they happen to drop.
            HashSet<string> inputs = new HashSet<string>(StringComparer.Ordinal);
            foreach (Conversion conversion in Conversions())
            {
                if (conversion.To != null && !pinned.Contains(conversion.To.name))
                {
                    inputs.Add(conversion.To.name);
                }
            }
            foreach (Recipe recipe in db.m_recipes)
            {
                if (Usable(recipe) && !pinned.Contains(recipe.m_item.name))
                {
                    inputs.Add(recipe.m_item.name);
                }
            }
            // Made items lose any drop-derived tier here, so only their inputs decide it. Pinned
            // items were kept out of inputs and keep their override.
            foreach (string name in inputs)
            {
                tiers.Remove(name);
                from.Remove(name);
            }

            // Crafted and converted items settle on the lowest tier among their routes, iterated
            // until nothing changes. The pass cap of 20 limits how deep chains may go and stops
            // oscillation. Each pass reads only the tiers left by the previous pass, since pending
            // is applied afterwards.
            bool changed = true;
            for (int pass = 0; pass < 20 && changed; pass++)
            {
                changed = false;
                Dictionary<string, int> pending = new Dictionary<string, int>(StringComparer.Ordinal);
                Dictionary<string, string> pendingFrom = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (Conversion conversion in Conversions())
                {
                    int fromTier;
                    if (conversion.From == null || conversion.To == null || !inputs.Contains(conversion.To.name)
                        || !tiers.TryGetValue(conversion.From.name, out fromTier))
                    {
                        continue;
                    }
                    int currentPending;
                    // Of several routes to the same item, the lowest-tier source wins.
                    if (pending.TryGetValue(conversion.To.name, out currentPending) && fromTier >= currentPending)
                    {
                        continue;
                    }
                    pending[conversion.To.name] = fromTier;
                    pendingFrom[conversion.To.name] = "made from " + conversion.From.name;
                }
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (!Usable(recipe) || !inputs.Contains(recipe.m_item.name))
                    {
                        continue;
                    }
                    // A recipe's tier is its highest-tier ingredient. If any ingredient has no
                    // tier yet, the recipe waits for a later pass rather than take a tier that is
                    // too low.
                    int max = -1;
                    string heaviest = null;
                    bool known = true;
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req == null || req.m_resItem == null || req.GetAmount(1) <= 0)
                        {
                            continue;
                        }
                        int reqTier;
                        if (!tiers.TryGetValue(req.m_resItem.name, out reqTier))
                        {
                            known = false;
                            break;
                        }
                        if (reqTier > max)
                        {
                            max = reqTier;
                            heaviest = req.m_resItem.name;
                        }
                    }
                    if (!known || max < 0)
                    {
                        continue;
                    }
                    int currentPending;
                    if (pending.TryGetValue(recipe.m_item.name, out currentPending) && max >= currentPending)
                    {
                        continue;
                    }
                    pending[recipe.m_item.name] = max;
                    pendingFrom[recipe.m_item.name] = "crafted from " + heaviest;
                }
                foreach (KeyValuePair<string, int> entry in pending)
                {
                    int current;
                    if (!tiers.TryGetValue(entry.Key, out current) || current != entry.Value)
                    {
                        tiers[entry.Key] = entry.Value;
                        from[entry.Key] = pendingFrom[entry.Key];
                        changed = true;
                    }
                }
            }

            tierOrigins = from;
            return tiers;
        }

        private static HashSet<string> FindKeys(ObjectDB db)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                foreach (Door door in prefab.GetComponentsInChildren<Door>(true))
                {
                    if (door.m_keyItem != null)
                    {
                        keys.Add(door.m_keyItem.name);
                    }
                }
            }
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                string name = drop.m_itemData.m_shared.m_name ?? "";
                // Every item whose prefab name, name token or localized name contains "key"
                // counts, along with all door key items.
                if (prefab.name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                    || Localize(name).IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    keys.Add(prefab.name);
                }
            }
            return keys;
        }

        private static bool Usable(Recipe recipe)
        {
            return recipe != null && recipe.m_enabled && recipe.m_item != null && recipe.m_resources != null && recipe.m_resources.Length > 0;
        }

        // Spawn systems from the prefab registry, plus live instances that
        // aren't in it.
        private static IEnumerable<SpawnSystem> SpawnSystems()
        {
            HashSet<SpawnSystem> seen = new HashSet<SpawnSystem>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                SpawnSystem system = prefab != null ? prefab.GetComponent<SpawnSystem>() : null;
                if (system != null && seen.Add(system))
                {
                    yield return system;
                }
            }

            // The instance list is read through reflection. If the field is missing or is not a
            // List<SpawnSystem>, only the prefab spawn systems are used.
            System.Reflection.FieldInfo instances = AccessTools.Field(typeof(SpawnSystem), "m_instances");
            List<SpawnSystem> list = instances != null ? instances.GetValue(null) as List<SpawnSystem> : null;
            if (list == null)
            {
                yield break;
            }
            foreach (SpawnSystem system in list)
            {
                if (system != null && seen.Add(system))
                {
                    yield return system;
                }
            }
        }

        private struct Conversion
        {
            internal ItemDrop From;
            internal ItemDrop To;
            internal int Amount;
            internal Source Kind;
        }

        private static List<Conversion> conversions;

        private static List<Conversion> Conversions()
        {
            if (conversions != null)
            {
                return conversions;
            }
            conversions = new List<Conversion>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                Smelter smelter = prefab.GetComponent<Smelter>();
                if (smelter != null && smelter.m_conversion != null)
                {
                    foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                    {
                        conversions.Add(new Conversion
                        {
                            From = conversion.m_from,
                            To = conversion.m_to,
                            Amount = 1,
                            Kind = PriceTable.Source.Refined
                        });
                    }
                }
                CookingStation cooking = prefab.GetComponent<CookingStation>();
                if (cooking != null && cooking.m_conversion != null)
                {
                    foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
                    {
                        conversions.Add(new Conversion
                        {
                            From = conversion.m_from,
                            To = conversion.m_to,
                            Amount = 1,
                            Kind = PriceTable.Source.Cooked
                        });
                    }
                }
                Fermenter fermenter = prefab.GetComponent<Fermenter>();
                if (fermenter != null && fermenter.m_conversion != null)
                {
                    foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                    {
                        // A fermenter yields several items per input, so the output's value gets
                        // divided by at least 1.
                        conversions.Add(new Conversion
                        {
                            From = conversion.m_from,
                            To = conversion.m_to,
                            Amount = Mathf.Max(1, conversion.m_producedItems),
                            Kind = PriceTable.Source.Cooked
                        });
                    }
                }
            }
            return conversions;
        }

        private static Dictionary<string, float> FindValues(ObjectDB db, Trader trader, Dictionary<string, int> tiers, out Dictionary<string, PriceTable.Source> sources)
        {
            // The cached conversion list is dropped so this rebuild sees the prefabs of the
            // current scene.
            conversions = null;
            Dictionary<string, float> values = new Dictionary<string, float>(StringComparer.Ordinal);
            Dictionary<string, PriceTable.Source> found = new Dictionary<string, PriceTable.Source>(StringComparer.Ordinal);
            sources = found;
            Dictionary<string, string> overrides = ParsePairs(BetterTradersPlugin.ValueOverrides.Value);

            float[] tierValues = new float[BiomeOrder.Length];
            for (int i = 0; i < tierValues.Length; i++)
            {
                // Default per-tier base prices climb in steps of 5: Meadows 1, Black Forest 6, up
                // to Deep North 41. TierPrices entries replace single tiers and are floored at 0.
                tierValues[i] = 1f + i * 5f;
            }
            foreach (KeyValuePair<string, string> pair in ParsePairs(BetterTradersPlugin.TierPrices.Value))
            {
                Heightmap.Biome biome;
                if (TryParseBiome(pair.Key, out biome))
                {
                    int rank = Rank(biome);
                    if (rank >= 0)
                    {
                        tierValues[rank] = Mathf.Max(0f, ParseFloat(pair.Value, tierValues[rank]));
                    }
                }
            }

            Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>(StringComparer.Ordinal);
            foreach (Recipe recipe in db.m_recipes)
            {
                // Only the first usable recipe per item counts, both for pricing and for later
                // upgrade costs via recipeByItem.
                if (Usable(recipe) && !recipes.ContainsKey(recipe.m_item.name))
                {
                    recipes[recipe.m_item.name] = recipe;
                }
            }
            recipeByItem = recipes;
            Dictionary<string, Conversion> converted = new Dictionary<string, Conversion>(StringComparer.Ordinal);
            foreach (Conversion conversion in Conversions())
            {
                if (conversion.From != null && conversion.To != null && !converted.ContainsKey(conversion.To.name))
                {
                    converted[conversion.To.name] = conversion;
                }
            }

            // Haldor's own stock doubles as a price reference point.
            Dictionary<string, float> traderPrices = new Dictionary<string, float>(StringComparer.Ordinal);
            if (trader != null && trader.m_items != null)
            {
                foreach (Trader.TradeItem item in trader.m_items)
                {
                    if (item != null && item.m_prefab != null && item.m_price > 0)
                    {
                        // The trader's stack price is turned into a price per single item; stack
                        // is floored at 1 so a zero stack can't divide by zero.
                        traderPrices[item.m_prefab.name] = (float)item.m_price / Mathf.Max(1, item.m_stack);
                    }
                }
            }

            HashSet<string> visiting = new HashSet<string>();

            float ValueOf(ItemDrop drop)
            {
                if (drop == null)
                {
                    return 0f;
                }
                string name = drop.name;
                float cached;
                if (values.TryGetValue(name, out cached))
                {
                    return cached;
                }
                // An item already on the current path means the recipes or conversions form a
                // cycle; it counts as 0 here, and only the item that closed the loop gets cached
                // with that partial cost.
                if (!visiting.Add(name))
                {
                    return 0f; // A loop in the crafting web.
                }
                float value;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // The Source tag is chosen separately from the value, so an overridden or
                // trader-priced item still keeps the category that Buys and Sells check.
                if (shared.m_value > 0)
                {
                    found[name] = PriceTable.Source.Valuable;
                }
                else if (recipes.ContainsKey(name))
                {
                    found[name] = PriceTable.Source.Crafted;
                }
                else
                {
                    Conversion conversion;
                    found[name] = converted.TryGetValue(name, out conversion) ? conversion.Kind : PriceTable.Source.Raw;
                }
                string overridden;
                if (overrides.TryGetValue(name, out overridden))
                {
                    value = Mathf.Max(0f, ParseFloat(overridden, 0f));
                }
                else if (shared.m_value > 0)
                {
                    value = shared.m_value; // Base value is what the game itself pays for sold items.
                }
                else
                {
                    float fromTrader;
                    if (traderPrices.TryGetValue(name, out fromTrader))
                    {
                        value = fromTrader;
                    }
                    else if (FoodPoints(shared) > 0f)
                    {
                        // Burn time is scaled against 1500 and clamped to 0.5..2, so short foods
                        // are never halved below and long ones never more than doubled. Example:
                        // 20 points, 3000 burn time, FoodValue 1 gives 20 * 2 * 1 = 40.
                        value = FoodPoints(shared) * Mathf.Clamp(shared.m_foodBurnTime / 1500f, 0.5f, 2f) * BetterTradersPlugin.FoodValue.Value;
                    }
                    else
                    {
                        Recipe recipe;
                        if (recipes.TryGetValue(name, out recipe))
                        {
                            float cost = 0f;
                            foreach (Piece.Requirement req in recipe.m_resources)
                            {
                                if (req != null && req.m_resItem != null)
                                {
                                    cost += ValueOf(req.m_resItem) * req.GetAmount(1);
                                }
                            }
                            // The cost covers one craft, so it is divided by how many items that
                            // craft yields. Example: inputs worth 12 with m_amount 4 and
                            // CraftMarkup 1.5 give 12 / 4 * 1.5 = 4.5 each.
                            value = cost / Mathf.Max(1, recipe.m_amount) * BetterTradersPlugin.CraftMarkup.Value;
                        }
                        else
                        {
                            Conversion conversion;
                            if (converted.TryGetValue(name, out conversion))
                            {
                                // Amount is at least 1 by construction in Conversions, so this
                                // division never divides by zero.
                                value = ValueOf(conversion.From) / conversion.Amount * BetterTradersPlugin.ConversionMarkup.Value;
                            }
                            else
                            {
                                // Raw materials: base on the tier of what they come from; stackable bundles
                                // a fraction of that, and bulkier ones a bit more apiece.
                                int tier;
                                // Items with no known tier are priced as Meadows, rank 0.
                                int rank = tiers.TryGetValue(name, out tier) ? tier : 0;
                                // Small max stacks raise the unit price and large ones lower it,
                                // clamped to 0.5..5. Example: max stack 10 gives 5, max stack 50
                                // gives 1, max stack 100 gives 0.5.
                                float stackFactor = Mathf.Clamp(50f / Mathf.Max(1, shared.m_maxStackSize), 0.5f, 5f);
                                value = tierValues[Mathf.Clamp(rank, 0, tierValues.Length - 1)] * stackFactor;
                            }
                        }
                    }
                }
                visiting.Remove(name);
                values[name] = value;
                return value;
            }

            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    ValueOf(drop);
                }
            }
            return values;
        }

        private static float FoodPoints(ItemDrop.ItemData.SharedData shared)
        {
            return Mathf.Max(0f, shared.m_food) + Mathf.Max(0f, shared.m_foodStamina) + Mathf.Max(0f, shared.m_foodEitr);
        }

        private static void BuildWares(ObjectDB db)
        {
            if (!BetterTradersPlugin.BuyEnabled.Value)
            {
                return;
            }

            HashSet<string> extras = NameSet(BetterTradersPlugin.ExtraWares.Value);
            HashSet<string> excluded = NameSet(BetterTradersPlugin.ExcludedItems.Value);
            if (BetterTradersPlugin.ExcludeKeys.Value)
            {
                excluded.UnionWith(FindKeys(db));
            }

            List<Entry> candidates = new List<Entry>();
            foreach (KeyValuePair<string, Entry> pair in entries)
            {
                Entry entry = pair.Value;
                ItemDrop.ItemData.SharedData shared = entry.Item.m_itemData.m_shared;
                // Stocked wares need a tier, a boss key that unlocks them, a positive value and an
                // icon for the shop. ExtraWares gets past only the category check.
                if (!entry.HasTier || string.IsNullOrEmpty(entry.BossKey) || entry.Value <= 0f || excluded.Contains(pair.Key))
                {
                    continue;
                }
                if (!extras.Contains(pair.Key) && !Sells(entry))
                {
                    continue;
                }
                if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null)
                {
                    continue;
                }
                candidates.Add(entry);
            }
            candidates.Sort((a, b) =>
            {
                int byTier = a.Tier.CompareTo(b.Tier);
                if (byTier != 0)
                {
                    return byTier;
                }
                int byType = a.Item.m_itemData.m_shared.m_itemType.CompareTo(b.Item.m_itemData.m_shared.m_itemType);
                return byType != 0 ? byType : string.Compare(Localize(a.Item.m_itemData.m_shared.m_name), Localize(b.Item.m_itemData.m_shared.m_name), StringComparison.CurrentCulture);
            });

            foreach (Entry entry in candidates)
            {
                // The stack is BuyStackSize clamped to 1..max stack. The price is at least 1.
                // Example: value 2.4, stack 10, multiplier 1.5 gives RoundToInt(36) = 36.
                int stack = Mathf.Clamp(BetterTradersPlugin.BuyStackSize.Value, 1, Mathf.Max(1, entry.Item.m_itemData.m_shared.m_maxStackSize));
                Trader.TradeItem trade = new Trader.TradeItem
                {
                    m_prefab = entry.Item,
                    m_stack = stack,
                    m_price = Mathf.Max(1, Mathf.RoundToInt(entry.Value * stack * BetterTradersPlugin.BuyMultiplier.Value)),
                    m_requiredGlobalKey = entry.BossKey,
                    m_buyPlayerEffects = new EffectList(),
                    m_name = "",
                    m_tooltip = ""
                };
                wares.Add(trade);
                wareEntries[trade] = entry;
            }
        }

        private static HashSet<string> NameSet(string raw)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (raw ?? "").Split(','))
            {
                if (part.Trim().Length > 0)
                {
                    set.Add(part.Trim());
                }
            }
            return set;
        }

        private static bool IsFood(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        private static bool IsMaterial(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
        }

        private static bool Sells(Entry entry)
        {
            ItemDrop.ItemData.SharedData shared = entry.Item.m_itemData.m_shared;
            switch (entry.Source)
            {
                case PriceTable.Source.Refined:
                    return BetterTradersPlugin.SellsRefined.Value;
                case PriceTable.Source.Cooked:
                    return BetterTradersPlugin.SellsFood.Value;
                case PriceTable.Source.Crafted:
                    if (IsFood(shared))
                    {
                        return BetterTradersPlugin.SellsFood.Value;
                    }
                    return IsMaterial(shared) ? BetterTradersPlugin.SellsCraftedMaterials.Value : BetterTradersPlugin.SellsGear.Value;
                default:
                    return false;
            }
        }

        // What the materials for levels 2..quality cost for this exact item, so
        // upgraded gear is worth the upgrades too. Upgrader resources don't count.
        private static float UpgradeValue(string prefab, int quality)
        {
            Recipe recipe;
            if (quality <= 1 || !recipeByItem.TryGetValue(prefab, out recipe))
            {
                return 0f;
            }
            float total = 0f;
            // Sums the material cost of every upgrade level from 2 to the item's quality, one
            // level at a time, since GetAmount varies by level.
            for (int level = 2; level <= quality; level++)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req == null || req.m_resItem == null || req.m_upgraderResource)
                    {
                        continue;
                    }
                    int amount = req.GetAmount(level);
                    Entry material;
                    if (amount > 0 && entries.TryGetValue(req.m_resItem.name, out material))
                    {
                        total += material.Value * amount;
                    }
                }
            }
            return total * BetterTradersPlugin.CraftMarkup.Value;
        }

        private static bool Buys(string prefab, Entry entry)
        {
            // ExtraPurchases is read once per build; Clear resets it so changed settings apply on
            // the next rebuild.
            if (purchases == null)
            {
                purchases = NameSet(BetterTradersPlugin.ExtraPurchases.Value);
            }
            if (purchases.Contains(prefab))
            {
                return true;
            }
            switch (entry.Source)
            {
                case PriceTable.Source.Valuable:
                    return true;
                case PriceTable.Source.Crafted:
                    return BetterTradersPlugin.BuysCrafted.Value;
                case PriceTable.Source.Refined:
                case PriceTable.Source.Cooked:
                    return BetterTradersPlugin.BuysProcessed.Value;
                default:
                    return false;
            }
        }

        private static string Localize(string token)
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        internal static void AppendWares(List<Trader.TradeItem> list)
        {
            if (ZoneSystem.instance == null)
            {
                return; // Too early to know the world state.
            }
            HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            foreach (Trader.TradeItem entry in list)
            {
                if (entry != null && entry.m_prefab != null)
                {
                    have.Add(entry.m_prefab.name);
                }
            }
            foreach (Trader.TradeItem ware in wares)
            {
                if (!have.Contains(ware.m_prefab.name) && ZoneSystem.instance.GetGlobalKey(ware.m_requiredGlobalKey))
                {
                    list.Add(ware);
                }
            }
        }

        internal static int SellPrice(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return 0;
            }
            Entry entry;
            if (!entries.TryGetValue(item.m_dropPrefab.name, out entry) || !Buys(item.m_dropPrefab.name, entry))
            {
                return 0;
            }
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // Valuables can bypass the per-item value and be paid their base game value times the
            // stack.
            if (shared.m_value > 0 && BetterTradersPlugin.ValuablesAtFullValue.Value)
            {
                return shared.m_value * item.m_stack;
            }
            if (entry.Value <= 0f)
            {
                return 0;
            }
            float upgrades = UpgradeValue(item.m_dropPrefab.name, item.m_quality);
            // If no upgrade cost is found, each level above 1 adds half the base value instead.
            // Example: value 10 at quality 3 adds 10.
            if (upgrades <= 0f && item.m_quality > 1)
            {
                upgrades = entry.Value * 0.5f * (item.m_quality - 1);
            }
            float total = (entry.Value + upgrades) * item.m_stack * BetterTradersPlugin.SellMultiplier.Value;
            // A positive total always pays at least 1. Zero or negative pays nothing.
            return total <= 0f ? 0 : Mathf.Max(1, Mathf.FloorToInt(total));
        }

        private static void LogTable()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, Entry> pair in entries)
            {
                Entry entry = pair.Value;
                // Tier is a rank into BiomeOrder. Overrides and spawn data only produce ranks 0..8
                // or drop the entry, so indexing here stays in range.
                string tier = entry.HasTier ? BiomeOrder[entry.Tier].ToString() : "unknown";
                string origin;
                lines.Add(pair.Key + ": " + tier + (tierOrigins.TryGetValue(pair.Key, out origin) ? " (" + origin + ")" : "")
                          + ", " + entry.Source + ", value " + entry.Value.ToString("0.##", CultureInfo.InvariantCulture)
                          + (entry.BossKey != null ? ", unlocked by " + entry.BossKey : ""));
            }
            lines.Sort(StringComparer.Ordinal);
            BetterTradersPlugin.Log.LogInfo("Haldor's price table:\n" + string.Join("\n", lines.ToArray()));
        }

        internal enum Source
        {
            Raw,
            Valuable,
            Crafted,
            Refined,
            Cooked
        }

        internal sealed class Entry
        {
            internal ItemDrop Item;
            internal Source Source;
            internal float Value;
            internal bool HasTier;
            internal int Tier;
            internal string BossKey;
        }
    }
}
