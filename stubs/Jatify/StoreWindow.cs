// Stand-in for Jatify UI's store window: its sell button's sale, and the window on its canvas.
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jatify.UI
{
    public static class StoreWindow
    {
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderRef =
            AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");

        private static GameObject window;

        // Sells a valuable as the game's sell button does: the item goes, its value times its
        // stack comes back in the store's coins, and the trader reacts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Sell(StoreGui store, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared.m_value <= 0)
            {
                return false;
            }

            var inventory = Player.m_localPlayer.GetInventory();
            int price = item.m_shared.m_value * item.m_stack;
            bool cheated = inventory.ItemCheated(item.m_shared.m_name);
            if (!inventory.RemoveItem(item))
            {
                return false;
            }
            var coins = store.m_coinPrefab;
            inventory.AddItem(coins.gameObject.name, price, coins.m_itemData.m_quality, coins.m_itemData.m_variant, 0L, "", cheated);
            var trader = TraderRef(store);
            if (trader != null)
            {
                trader.OnSold();
            }
            return true;
        }

        // The window, hidden until the store shows: a title, the coins, and the sell area at the bottom.
        internal static void Build(Transform canvas)
        {
            var centre = new Vector2(0.5f, 0.5f);
            var store = Rect("jatify-store", canvas, Vector2.zero, Vector2.one, centre, Vector2.zero, Vector2.zero);
            var rect = Rect("Window", store, centre, centre, centre, Vector2.zero, new Vector2(520f, 640f));
            window = rect.gameObject;
            window.SetActive(false);
            window.AddComponent<Image>();

            var topLeft = new Vector2(0f, 1f);
            var title = Rect("Title", rect, topLeft, topLeft, topLeft, new Vector2(20f, -16f), new Vector2(300f, 40f));
            title.gameObject.AddComponent<TextMeshProUGUI>().text = "$store_topic";
            title.gameObject.AddComponent<Localize>();

            var topRight = Vector2.one;
            var coins = Rect("Coins", rect, topRight, topRight, topRight, new Vector2(-20f, -16f), new Vector2(120f, 40f));
            Rect("N", coins, Vector2.zero, Vector2.one, centre, Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();

            // The sell area: the button, with a line across the window 76 units up.
            var bottom = new Vector2(0.5f, 0f);
            var sell = Rect("Sell", rect, bottom, bottom, bottom, new Vector2(0f, 16f), new Vector2(200f, 44f));
            var button = sell.gameObject.AddComponent<Button>();
            button.targetGraphic = sell.gameObject.AddComponent<Image>();

            var line = Rect("SellLine", rect, Vector2.zero, new Vector2(1f, 0f), bottom, new Vector2(0f, 76f), new Vector2(-40f, 1f));
            line.gameObject.AddComponent<Image>();
        }

        // Postfix on StoreGui.Show and StoreGui.Hide: the window is shown while the store is.
        internal static void Follow()
        {
            if (window != null)
            {
                window.SetActive(StoreGui.IsVisible());
            }
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
        {
            var rect = new GameObject(name).AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }
    }
}
