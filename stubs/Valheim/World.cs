// Stand-in for Valheim's world singletons and helpers: ObjectDB, ZNetScene, ZoneSystem, EnvMan, ZNet, Localization, Heightmap, Utils, ZInput.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// Every item prefab and recipe.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    // Takes the other database's items and recipes in place of its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name) return item;
        }
        return null;
    }
}

// Every networked prefab.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null && prefab.name == name) return prefab;
        }
        return null;
    }
}

// The world's global keys and what grows where.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public class ZoneVegetation
    {
        public bool m_enable = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name) => !string.IsNullOrEmpty(name) && m_globalKeys.Contains(name);

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name);
    }
}

// The day cycle.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200;

    private void Awake()
    {
        instance = this;
    }

    public int GetDay(double time) => (int)Math.Floor(time / m_dayLengthSec);
}

// The network; here it keeps the world time, which the host sets in m_netTime.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public double m_netTime;

    private void Awake()
    {
        instance = this;
    }

    public double GetTimeSeconds() => m_netTime;
}

// Turns $tokens into words from its table; an unknown token stays as it is.
public class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    // The key may be given with or without its leading $.
    public void AddWord(string key, string value)
    {
        m_words[key.TrimStart('$')] = value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        StringBuilder result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                if (end > i + 1 && m_words.TryGetValue(text.Substring(i + 1, end - i - 1), out string word))
                {
                    result.Append(word);
                    i = end;
                    continue;
                }
            }
            result.Append(text[i]);
            i++;
        }
        return result.ToString();
    }

    // Also fills $1, $2... with the localized words.
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        // From the last, so $1 doesn't eat the start of $10.
        for (int i = words.Length - 1; i >= 0; i--)
        {
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        }
        return result;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

public static class Utils
{
    public enum IterativeSearchType
    {
        BreadthFirst,
        DepthFirst,
    }

    // The prefab's name: the object's name without the "(Clone)" an instance gets.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    // The first descendant of parent with that name, or null.
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name) return child;
                Transform found = FindChild(child, name, searchType);
                if (found != null) return found;
            }
            return null;
        }

        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(parent);
        while (queue.Count > 0)
        {
            Transform next = queue.Dequeue();
            for (int i = 0; i < next.childCount; i++)
            {
                Transform child = next.GetChild(i);
                if (child.name == name) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }
}

public static class ZInput
{
    // Where the pointer is on the screen; the host moves it.
    public static Vector3 pointerPosition;
}
