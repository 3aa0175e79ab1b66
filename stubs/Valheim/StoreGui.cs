// Stand-in for Valheim's StoreGui: the trader's store window, its list of wares, buying, and the sell button for valuables.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public TMP_Text m_coinText;
    public ItemDrop m_coinPrefab;
    public float m_itemSpacing = 60f;
    public EffectList m_sellEffects = new EffectList();

    // The window's sizes, as its saved layout has them.
    private const float ListWidth = 360f;
    private const float ListHeight = 420f;
    private const float ElementWidth = 340f;
    private const float ElementHeight = 56f;

    private float m_itemlistBaseSize;
    private Trader m_trader;
    private List<Trader.TradeItem> m_shownItems = new List<Trader.TradeItem>();
    private readonly List<GameObject> m_itemList = new List<GameObject>();
    private int m_selectedItem = -1;

    private void Awake()
    {
        instance = this;
        // The window is built in code here, on this object made a canvas. The game's StoreGui
        // takes its window from its UI prefab and builds nothing in Awake.
        BuildWindow();
        m_itemlistBaseSize = m_listRoot.sizeDelta.y;
        m_rootPanel.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_rootPanel.SetActive(false);
    }

    // Run each frame: keeps the coin count and the buttons up to date while the window is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Unlike the game's StoreGui, this Update never closes the window. It checks no distance
        // to the trader, no death of the player and no close input, so the window stays open until
        // Hide is called.
        if (!m_rootPanel.activeSelf || Player.m_localPlayer == null) return;
        int coins = GetPlayerCoins();
        m_coinText.text = coins.ToString();
        Trader.TradeItem selected = SelectedItem();
        m_buyButton.interactable = selected != null && coins >= selected.m_price;
        m_sellButton.interactable = GetSellableItem() != null;
    }

    // Marks a row of the list as the one Buy buys.
    public void SelectItem(int index)
    {
        m_selectedItem = index;
        for (int i = 0; i < m_itemList.Count; i++)
        {
            m_itemList[i].transform.Find("selected").gameObject.SetActive(i == m_selectedItem);
        }
    }

    // Takes the price in coins and gives the stack, when the player has the coins and the room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        Trader.TradeItem item = SelectedItem();
        Player player = Player.m_localPlayer;
        if (item == null || player == null) return;

        Inventory inventory = player.GetInventory();
        string coinName = m_coinPrefab.m_itemData.m_shared.m_name;
        if (inventory.CountItems(coinName) < item.m_price) return;
        ItemDrop.ItemData data = item.m_prefab.m_itemData;
        if (inventory.AddItem(item.m_prefab.gameObject.name, item.m_stack, data.m_quality, data.m_variant, 0L, "") == null) return;
        inventory.RemoveItem(coinName, item.m_price);
        item.m_buyPlayerEffects.Create(player.transform.position, Quaternion.identity);
    }

    // Sells the valuable the sell button picks for its value in coins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SellItem()
    {
        ItemDrop.ItemData item = GetSellableItem();
        if (item == null) return;

        Player player = Player.m_localPlayer;
        Inventory inventory = player.GetInventory();
        int price = item.m_shared.m_value * item.m_stack;
        bool cheated = inventory.ItemCheated(item.m_shared.m_name);
        inventory.RemoveItem(item);
        inventory.AddItem(m_coinPrefab.gameObject.name, price, 1, 0, 0L, "", cheated);
        m_sellEffects.Create(transform.position, Quaternion.identity);
        string sold = item.m_stack > 1 ? item.m_stack + "x" + item.m_shared.m_name : item.m_shared.m_name;
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", sold, price.ToString()), 0, item.GetIcon());
        if (m_trader != null) m_trader.OnSold();
    }

    // The first valuable in the player's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData GetSellableItem()
    {
        if (Player.m_localPlayer == null) return null;
        foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
        {
            if (item.m_shared.m_value > 0) return item;
        }
        return null;
    }

    private int GetPlayerCoins() => Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);

    private Trader.TradeItem SelectedItem() =>
        m_selectedItem >= 0 && m_selectedItem < m_shownItems.Count ? m_shownItems[m_selectedItem] : null;

    // One row per available item, the selected one kept when it's still there, else the first.
    private void FillList()
    {
        Trader.TradeItem previous = SelectedItem();
        foreach (GameObject element in m_itemList) Destroy(element);
        m_itemList.Clear();

        m_shownItems = m_trader.GetAvailableItems();
        m_listRoot.sizeDelta = new Vector2(m_listRoot.sizeDelta.x, Mathf.Max(m_itemlistBaseSize, m_shownItems.Count * m_itemSpacing));
        for (int i = 0; i < m_shownItems.Count; i++)
        {
            Trader.TradeItem item = m_shownItems[i];
            ItemDrop.ItemData data = item.m_prefab.m_itemData;
            GameObject element = Instantiate(m_listElement, m_listRoot);
            element.SetActive(true);
            ((RectTransform)element.transform).anchoredPosition = new Vector2((ListWidth - ElementWidth) / 2f, i * -m_itemSpacing);

            string name = Localization.instance.Localize(data.m_shared.m_name);
            if (item.m_stack > 1) name += " x" + item.m_stack;
            element.transform.Find("icon").GetComponent<Image>().sprite = data.GetIcon();
            element.transform.Find("name").GetComponent<TMP_Text>().text = name;
            Utils.FindChild(element.transform, "price").GetComponent<TMP_Text>().text = item.m_price.ToString();
            element.GetComponent<UITooltip>().Set(name, data.GetTooltip());
            int index = i;
            element.GetComponent<Button>().onClick.AddListener(() => SelectItem(index));
            m_itemList.Add(element);
        }

        int kept = previous != null ? m_shownItems.IndexOf(previous) : -1;
        SelectItem(kept >= 0 ? kept : m_shownItems.Count > 0 ? 0 : -1);
    }

    // The window as the game's saved UI has it, on this object made a root canvas.
    private void BuildWindow()
    {
        gameObject.AddComponent<Canvas>();
        Vector2 centre = new Vector2(0.5f, 0.5f);
        Vector2 top = new Vector2(0.5f, 1f);
        Vector2 topLeft = new Vector2(0f, 1f);
        Vector2 bottomLeft = Vector2.zero;
        Vector2 bottomRight = new Vector2(1f, 0f);

        RectTransform panel = Rect("Store", transform, centre, centre, centre, Vector2.zero, new Vector2(400f, 600f));
        m_rootPanel = panel.gameObject;
        m_rootPanel.AddComponent<Image>().color = new Color(0.24f, 0.18f, 0.12f, 0.95f);
        m_rootPanel.AddComponent<CanvasGroup>();
        Label(Rect("topic", panel, top, top, top, new Vector2(0f, -15f), new Vector2(360f, 40f)), "$store_topic", 32f)
            .gameObject.AddComponent<Localize>();

        RectTransform items = Rect("ItemList", panel, top, top, top, new Vector2(0f, -65f), new Vector2(ListWidth, ListHeight));
        ScrollRect scroll = items.gameObject.AddComponent<ScrollRect>();
        RectTransform viewport = Rect("Viewport", items, Vector2.zero, Vector2.one, centre, Vector2.zero, Vector2.zero);
        viewport.gameObject.AddComponent<Image>();
        viewport.gameObject.AddComponent<Mask>();
        m_listRoot = Rect("ListRoot", viewport, topLeft, Vector2.one, top, Vector2.zero, new Vector2(0f, ListHeight));
        scroll.viewport = viewport;
        scroll.content = m_listRoot;
        m_listElement = BuildListElement(m_listRoot, BuildTooltipPrefab());

        m_buyButton = BuildButton(Rect("Buy", panel, bottomLeft, bottomLeft, bottomLeft, new Vector2(20f, 20f), new Vector2(170f, 50f)), "$store_buy");
        m_buyButton.onClick.AddPersistentListener(BuySelectedItem);
        m_sellButton = BuildButton(Rect("Sell", panel, bottomRight, bottomRight, bottomRight, new Vector2(-20f, 20f), new Vector2(170f, 50f)), "$store_sell");
        m_sellButton.onClick.AddPersistentListener(SellItem);

        RectTransform coins = Rect("Coins", panel, bottomLeft, bottomLeft, bottomLeft, new Vector2(20f, 80f), new Vector2(170f, 30f));
        Rect("icon", coins, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(24f, 24f))
            .gameObject.AddComponent<Image>();
        m_coinText = Label(Rect("coins", coins, Vector2.zero, Vector2.one, centre, new Vector2(16f, 0f), new Vector2(-32f, 0f)), "0", 20f);
    }

    // The inactive row: background, button and tooltip, with its icon, name, price and selection mark.
    private static GameObject BuildListElement(RectTransform list, GameObject tooltipPrefab)
    {
        RectTransform row = Rect("ItemElement", list, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(ElementWidth, ElementHeight));
        GameObject element = row.gameObject;
        element.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        element.AddComponent<Button>();
        element.AddComponent<UITooltip>().m_tooltipPrefab = tooltipPrefab;

        Vector2 left = new Vector2(0f, 0.5f);
        Vector2 right = new Vector2(1f, 0.5f);
        Rect("icon", row, left, left, left, new Vector2(8f, 0f), new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
        Label(Rect("name", row, left, left, left, new Vector2(56f, 0f), new Vector2(190f, 40f)), "", 18f);
        RectTransform coin = Rect("coin_bkg", row, right, right, right, new Vector2(-8f, 0f), new Vector2(80f, 36f));
        coin.gameObject.AddComponent<Image>();
        Label(Rect("price", coin, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero), "", 18f);
        RectTransform selected = Rect("selected", row, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        selected.gameObject.AddComponent<Image>().color = new Color(1f, 0.8f, 0.3f, 0.3f);
        selected.gameObject.SetActive(false);

        element.SetActive(false);
        return element;
    }

    // The game's tooltip window, a prefab outside the scene: Topic and Text in a sized background.
    private static GameObject BuildTooltipPrefab()
    {
        GameObject prefab = new GameObject("ItemTooltip");
        prefab.SetActive(false);
        RectTransform root = prefab.AddComponent<RectTransform>();
        Vector2 topLeft = new Vector2(0f, 1f);
        RectTransform bkg = Rect("Bkg", root, topLeft, topLeft, topLeft, Vector2.zero, new Vector2(300f, 200f));
        bkg.gameObject.AddComponent<Image>();
        Label(Rect("Topic", bkg, topLeft, Vector2.one, new Vector2(0.5f, 1f), new Vector2(0f, -8f), new Vector2(-16f, 30f)), "", 20f);
        RectTransform text = Rect("Text", bkg, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        text.offsetMin = new Vector2(8f, 8f);
        text.offsetMax = new Vector2(-8f, -44f);
        Label(text, "", 16f);
        return prefab;
    }

    // A button with its label, filling its holder.
    private static Button BuildButton(RectTransform holder, string text)
    {
        RectTransform rect = Rect("Button", holder, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        rect.gameObject.AddComponent<Image>();
        Button button = rect.gameObject.AddComponent<Button>();
        Label(Rect("Text", rect, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero), text, 20f)
            .gameObject.AddComponent<Localize>();
        return button;
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
    {
        RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    private static TextMeshProUGUI Label(RectTransform rect, string text, float fontSize)
    {
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = fontSize;
        return label;
    }
}
