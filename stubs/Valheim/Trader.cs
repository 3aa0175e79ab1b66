// Stand-in for Valheim's Trader: what a trader sells, the items turned in to it, and what it says.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<string> m_randomSell = new List<string>();
    public EffectList m_randomSellFX = new EffectList();

    // Every line said, localized, in order; the host reads them.
    public readonly List<string> m_said = new List<string>();

    private readonly System.Random m_random = new System.Random();

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
        public string m_requiredGlobalKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
        public string m_name = "";
        public string m_tooltip = "";
    }

    // An item the trader takes in: handing it over can take it and set a global key.
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public bool m_removesItem;
        public string m_setsGlobalKey = "";
        public string m_dialog = "";
    }

    // The game starts the trader's looks and greetings here; the stand-in has none of those.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    // The items whose required key is empty or set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) ||
                (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
            {
                available.Add(item);
            }
        }
        return available;
    }

    // The turn-in: a use item of the same name takes one piece when it removes items, sets its
    // key and says its line.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        foreach (TraderUseItem useItem in m_useItems)
        {
            if (useItem.m_prefab == null || useItem.m_prefab.m_itemData.m_shared.m_name != item.m_shared.m_name) continue;
            if (useItem.m_removesItem) user.GetInventory().RemoveItem(item, 1);
            if (!string.IsNullOrEmpty(useItem.m_setsGlobalKey) && ZoneSystem.instance != null)
            {
                ZoneSystem.instance.SetGlobalKey(useItem.m_setsGlobalKey);
            }
            if (!string.IsNullOrEmpty(useItem.m_dialog)) Say(new List<string> { useItem.m_dialog }, "Talk");
            return true;
        }
        return false;
    }

    public void OnSold()
    {
        Say(m_randomSell, "Sell");
        m_randomSellFX.Create(transform.position, Quaternion.identity);
    }

    // Says one of the lines, picked at random. The trigger names the animation the game plays with it.
    private void Say(List<string> texts, string trigger)
    {
        if (texts == null || texts.Count == 0) return;
        m_said.Add(Localization.instance.Localize(texts[m_random.Next(texts.Count)]));
    }
}
