// Stand-in for the Valheim data the price table reads: recipes, drop tables, what drops or grows or spawns what, the processing stations, doors and effects.
using System.Collections.Generic;
using UnityEngine;

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    // One resource of a recipe.
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        // Taken by the station's upgrade rather than the item's.
        public bool m_upgraderResource;

        // The amount at quality 1; each quality above takes m_amountPerLevel for every level past the first.
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    public class DropData
    {
        public GameObject m_item;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
    }
}

// Spawns creatures by biome; every awake one is listed in m_instances.
public class SpawnSystem : MonoBehaviour
{
    private static List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    private void Awake()
    {
        m_instances.Add(this);
    }
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 1;
    }
}

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
}

// Effect prefabs played together, e.g. on a sale.
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        // Played only for this variant; -1 for every one.
        public int m_variant = -1;
    }

    // Makes an instance of each enabled effect at basePos, scaled, under baseParent when attach
    // is set; returns them. Transforms here have no rotation, so baseRot has nothing to turn.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, bool attach = true)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_prefab == null || !effect.m_enabled) continue;
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            GameObject instance = Object.Instantiate(effect.m_prefab);
            if (attach && baseParent != null) instance.transform.SetParent(baseParent, true);
            instance.transform.position = basePos;
            instance.transform.localScale = instance.transform.localScale * scale;
            created.Add(instance);
        }
        return created.ToArray();
    }
}
