/*
 * Builds a small game world in memory for the example and the tests. Build puts the manager
 * components on one GameObject, fixes the screen size and both clocks, and then calls Populate.
 * Populate registers the items, where the raw materials come from, what is made from them, the
 * three traders, the store window and the local player. Item and Prefab add objects to Db and
 * Scene, and ItemOf and Prefab(string) look items up through Db by name, so Populate makes each
 * item before any line that names it. DefeatBosses and Give change the world after it is built.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterTraders.Example
{
    /// <summary>
    /// A small world on the Valheim stand-in, set up as the game's scene would be: items from the
    /// Meadows and the Black Forest with where they come from, the bosses, Haldor, Hildir and the
    /// Bog Witch, the store window and a player. The example plays a visit in it; the tests start
    /// from it too.
    /// </summary>
    public class World
    {
        /// <summary>
        /// Bosses and BossKeys are read in parallel: the same index pairs a boss prefab with the
        /// global key its defeat sets. Both loops in Populate count up to Bosses.Length, which is
        /// 8.
        /// </summary>
        private static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader", "FrozenKing" };
        /// <summary>
        /// DefeatBosses indexes this array by tier, so index 1, "defeated_gdking", is set once
        /// count is 2 or more.
        /// </summary>
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking" };

        /// <summary>
        /// These fields are set only by Build and Populate; a World made with new and not built
        /// leaves them null.
        /// </summary>
        public ObjectDB Db;
        public ZNetScene Scene;
        public ZoneSystem Zone;
        public ZNet Net;
        public StoreGui Store;
        public MessageHud Hud;
        public Trader Haldor;
        public Trader Hildir;
        public Trader Witch;
        public Player Player;
        /// <summary>
        /// Bag is read from the player each time it is used, so it is null until Populate has made
        /// the player.
        /// </summary>
        public Inventory Bag => Player.GetInventory();

        public static World Build()
        {
            var world = new World();
            var managers = new GameObject("_GameMain");
            world.Db = managers.AddComponent<ObjectDB>();
            world.Scene = managers.AddComponent<ZNetScene>();
            world.Zone = managers.AddComponent<ZoneSystem>();
            world.Net = managers.AddComponent<ZNet>();
            managers.AddComponent<EnvMan>();
            world.Hud = managers.AddComponent<MessageHud>();
            // Fixed screen size and clocks at zero give every built world the same starting state.
            Screen.width = 1920;
            Screen.height = 1080;
            Time.time = Time.unscaledTime = 0f;
            world.Net.m_netTime = 0;
            // Populate runs only after the managers exist, because Item, Prefab and Source write
            // into Db, Scene and Zone.
            world.Populate();
            return world;
        }

        private void Populate()
        {
            // In msg_sold, $1 and $2 are the places the sold item and the coin amount fill.
            var words = new Dictionary<string, string>
            {
                { "store_topic", "Store" }, { "msg_sold", "Sold $1 for $2 coins" }, { "npc_haldor", "Haldor" },
                { "npc_hildir", "Hildir" }, { "npc_bogwitch", "Bog Witch" },
            };
            foreach (var word in words) Localization.instance.AddWord(word.Key, word.Value);

            var material = ItemDrop.ItemData.ItemType.Material;
            var food = ItemDrop.ItemData.ItemType.Consumable;
            var misc = ItemDrop.ItemData.ItemType.Misc;
            // Coins stack to 999, while most materials stack to 50.
            Item("Coins", misc, 999);
            Item("Wood", material, 50);
            Item("RawMeat", material, 50);
            Item("CopperOre", material, 50);
            Item("TinOre", material, 50);
            Item("Copper", material, 50);
            Item("Tin", material, 50);
            Item("Bronze", material, 50);
            Item("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            // Item returns the shared data, so the value 20 is set on every Ruby.
            Item("Ruby", misc, 50).m_value = 20;
            Item("MeadBaseHealthMinor", material, 10);
            Item("MeadHealthMinor", food, 10);
            // Food takes health, stamina and seconds in that order: a raspberry gives 7 health and
            // 20 stamina for 600 seconds.
            Food(Item("Raspberry", food, 50), 7, 20, 600);
            Food(Item("Blueberries", food, 50), 8, 25, 600);
            Food(Item("CookedMeat", food, 20), 30, 10, 1200);
            Food(Item("QueensJam", food, 10), 14, 40, 1200);
            Item("BeltStrength", ItemDrop.ItemData.ItemType.Utility, 1);
            Item("YmirRemains", material, 50);
            Item("ArmorDress1", ItemDrop.ItemData.ItemType.Chest, 1);
            Item("chest_hildir1", misc, 1);
            Item("Feathers", material, 50);
            // With 8 bosses this makes 16 items, from Upgrader0Armor and Upgrader0Weapon up to
            // Upgrader7Armor and Upgrader7Weapon.
            for (int tier = 0; tier < Bosses.Length; tier++)
            {
                Item("Upgrader" + tier + "Armor", misc, 1);
                Item("Upgrader" + tier + "Weapon", misc, 1);
            }

            // Where the raw materials come from.
            Source("Beech", Heightmap.Biome.Meadows).AddComponent<TreeBase>().m_dropWhenDestroyed.m_drops.Add(Drop("Wood"));
            // Prefab("Raspberry") is the private overload, which returns the item's prefab from
            // Db.
            Source("Pickable_Raspberry", Heightmap.Biome.Meadows).AddComponent<Pickable>().m_itemPrefab = Prefab("Raspberry");
            Source("Pickable_Blueberry", Heightmap.Biome.BlackForest).AddComponent<Pickable>().m_itemPrefab = Prefab("Blueberries");
            Source("MineRock_Copper", Heightmap.Biome.BlackForest).AddComponent<MineRock5>().m_dropItems.m_drops.Add(Drop("CopperOre"));
            Source("MineRock_Tin", Heightmap.Biome.BlackForest).AddComponent<MineRock>().m_dropItems.m_drops.Add(Drop("TinOre"));
            // The boar is not vegetation. It is registered only as a scene prefab and reaches the
            // Meadows through the spawn list below.
            var boar = Prefab(new GameObject("Boar"));
            boar.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab("RawMeat") });
            // The spawn list sits on its own _ZoneCtrl prefab, with one SpawnSystemList that holds
            // the boar.
            var spawns = Prefab(new GameObject("_ZoneCtrl")).AddComponent<SpawnSystem>();
            spawns.m_spawnLists.Add(new SpawnSystemList());
            spawns.m_spawnLists[0].m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = boar, m_biome = Heightmap.Biome.Meadows });
            for (int tier = 0; tier < Bosses.Length; tier++)
            {
                // Each boss prefab gets a Character whose defeat key is the BossKeys entry with
                // the same index.
                Prefab(new GameObject(Bosses[tier])).AddComponent<Character>().m_defeatSetGlobalKey = BossKeys[tier];
            }

            // What is made from them.
            var smelter = Prefab(new GameObject("smelter")).AddComponent<Smelter>();
            // ItemOf gives the ItemDrop component rather than the GameObject, and that is what the
            // conversions and requirements hold.
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ItemOf("CopperOre"), m_to = ItemOf("Copper") });
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ItemOf("TinOre"), m_to = ItemOf("Tin") });
            Prefab(new GameObject("piece_cookingstation")).AddComponent<CookingStation>().m_conversion.Add(
                new CookingStation.ItemConversion { m_from = ItemOf("RawMeat"), m_to = ItemOf("CookedMeat") });
            Prefab(new GameObject("fermenter")).AddComponent<Fermenter>().m_conversion.Add(
                new Fermenter.ItemConversion { m_from = ItemOf("MeadBaseHealthMinor"), m_to = ItemOf("MeadHealthMinor"), m_producedItems = 6 });
            // Each tuple is (item, amount, amount per level). Bronze takes 2 Copper and 1 Tin for
            // 1 bar.
            Recipe("Bronze", 1, ("Copper", 2, 0), ("Tin", 1, 0));
            // The axe needs 8 Bronze, plus 4 more per level above the first, and 4 Wood.
            Recipe("AxeBronze", 1, ("Bronze", 8, 4), ("Wood", 4, 0));
            Recipe("MeadBaseHealthMinor", 1, ("Raspberry", 10, 0));
            // One batch of 8 Raspberries and 6 Blueberries makes 4 jars of jam.
            Recipe("QueensJam", 4, ("Raspberry", 8, 0), ("Blueberries", 6, 0));

            // Each ware is (item, stack, price, required global key). YmirRemains needs
            // "defeated_gdking", which DefeatBosses(2) sets. BeltStrength's key is empty.
            Haldor = MakeTrader("Haldor", "$npc_haldor", ("BeltStrength", 1, 950, ""), ("YmirRemains", 1, 120, "defeated_gdking"));
            Hildir = MakeTrader("Hildir", "$npc_hildir", ("ArmorDress1", 1, 250, ""));
            // Handing Hildir chest_hildir1 removes the item and sets the global key "hildir1".
            Hildir.m_useItems.Add(new Trader.TraderUseItem { m_prefab = ItemOf("chest_hildir1"), m_removesItem = true, m_setsGlobalKey = "hildir1" });
            Hildir.m_randomSell.Add("Pleasure doing business!");
            Witch = MakeTrader("BogWitch", "$npc_bogwitch", ("Feathers", 10, 50, ""));

            Store = new GameObject("Store").AddComponent<StoreGui>();
            // The store's coin prefab is the same Coins item that the inventory holds.
            Store.m_coinPrefab = ItemOf("Coins");

            Player = new GameObject("Player").AddComponent<Player>();
            // Registers this player as the local player, the one the rest of the scene refers to
            // as the player.
            Player.m_localPlayer = Player;
        }

        /// <summary>Defeats the bosses of the first so many biomes.</summary>
        public void DefeatBosses(int count)
        {
            // A count of 0 or less sets no key, and a count above 8 runs past BossKeys and throws.
            for (int tier = 0; tier < count; tier++) Zone.SetGlobalKey(BossKeys[tier]);
        }

        /// <summary>Puts a stack in the player's inventory at the given cell.</summary>
        public ItemDrop.ItemData Give(string name, int stack, int x, int y, int quality = 1)
        {
            // The quality comes from the caller, 1 by default, and the other AddItem arguments are
            // fixed at 0, 0 and an empty string.
            var item = Bag.AddItem(name, stack, quality, 0, 0L, "");
            // The grid position is set after AddItem, so the stack ends at (x, y) whatever cell
            // AddItem picked.
            item.m_gridPos = new Vector2i(x, y);
            return item;
        }

        public ItemDrop ItemOf(string name) => Db.GetItemPrefab(name).GetComponent<ItemDrop>();

        public ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
        {
            var prefab = new GameObject(name);
            var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            // Names are lowercased for the token: "Ruby" gets the name "$item_ruby", and
            // "item_ruby" maps to "Ruby" in Localization.
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_description = shared.m_name + "_description";
            Localization.instance.AddWord("item_" + name.ToLowerInvariant() + "_description", "A " + name + " from the example world.");
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            // Each item gets one icon, a Sprite named after the item.
            shared.m_icons = new[] { new Sprite { name = name } };
            Localization.instance.AddWord("item_" + name.ToLowerInvariant(), name);
            // Items go into both Db and Scene, while Prefab(GameObject) adds only to Scene.
            Db.m_items.Add(prefab);
            Scene.m_prefabs.Add(prefab);
            return shared;
        }

        public static void Food(ItemDrop.ItemData.SharedData shared, float health, float stamina, float seconds)
        {
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodBurnTime = seconds;
        }

        private GameObject Prefab(string name) => Db.GetItemPrefab(name);

        public GameObject Prefab(GameObject prefab)
        {
            Scene.m_prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>
        /// A drop entry names only the item prefab. Every other field of DropData keeps its
        /// default.
        /// </summary>
        private DropTable.DropData Drop(string name) => new DropTable.DropData { m_item = Prefab(name) };

        public GameObject Source(string name, Heightmap.Biome biome)
        {
            var prefab = Prefab(new GameObject(name));
            // The vegetation entry ties the prefab to its biome. Each caller then adds the
            // component that says what it drops.
            Zone.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = prefab, m_biome = biome });
            return prefab;
        }

        public void Recipe(string item, int amount, params (string name, int amount, int perLevel)[] resources)
        {
            // The requirement array has one slot for each resource tuple, filled in the same
            // order.
            var recipe = new Recipe { m_item = ItemOf(item), m_amount = amount, m_resources = new Piece.Requirement[resources.Length] };
            for (int i = 0; i < resources.Length; i++)
            {
                recipe.m_resources[i] = new Piece.Requirement { m_resItem = ItemOf(resources[i].name), m_amount = resources[i].amount, m_amountPerLevel = resources[i].perLevel };
            }
            Db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// prefab names the GameObject, and name is the localization token, such as "$npc_haldor",
        /// shown for the trader.
        /// </summary>
        public Trader MakeTrader(string prefab, string name, params (string item, int stack, int price, string key)[] wares)
        {
            var body = new GameObject(prefab);
            // ZNetView is added before Trader, so it is on the body when Trader.Start runs.
            body.AddComponent<ZNetView>();
            var trader = body.AddComponent<Trader>();
            trader.m_name = name;
            foreach (var ware in wares)
            {
                trader.m_items.Add(new Trader.TradeItem { m_prefab = ItemOf(ware.item), m_stack = ware.stack, m_price = ware.price, m_requiredGlobalKey = ware.key });
            }
            Scene.m_prefabs.Add(body);
            // Start is called directly, after m_items is filled, so it sees every ware. The caller
            // adds Hildir's use items and sell lines after Start.
            trader.Start();
            return trader;
        }
    }
}
