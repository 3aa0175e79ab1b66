using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BetterTraders
{
    /// <summary>
    /// A panel shaped just like the buy panel (copied off Haldor's own rather than drawn by
    /// hand) that lists the player's items, says what silver each piece is worth, and sells it.
    /// </summary>
    internal static class SellPanel
    {
        /// <summary>
        /// m_trader is private on StoreGui, so it is read through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderRef =
            AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");

        // The height the game sized the store's scroll area to; the list never shrinks below it.
        private static readonly AccessTools.FieldRef<StoreGui, float> ItemListBaseSizeRef =
            AccessTools.FieldRefAccess<StoreGui, float>("m_itemlistBaseSize");

        /// <summary>
        /// One listed item, priced when the list was built. Element is its row, which every Refresh
        /// destroys and rebuilds.
        /// </summary>
        private sealed class Offer
        {
            public ItemDrop.ItemData Item;
            public int Price;
            public GameObject Element;
        }

        private static StoreGui owner;
        private static GameObject root;
        private static RectTransform listRoot;
        private static Button sellButton;
        private static TMP_Text coinText;
        private static readonly List<Offer> offers = new List<Offer>();
        /// <summary>
        /// Index into offers, or -1 for none. offers is rebuilt often, so every use checks it
        /// against offers.Count.
        /// </summary>
        private static int selected = -1;
        private static float listBaseSize;
        private static Inventory watched;
        /// <summary>
        /// Set by the inventory's change event and cleared by Refresh, so many changes within one
        /// frame cost a single rebuild in Tick.
        /// </summary>
        private static bool dirty;

        private static float ItemListBaseSize(StoreGui gui)
        {
            var size = 0f;
            // The read can throw if the field is missing or has another type. A failed read, or a
            // size of zero or less, falls back to the list's current rect height.
            try { size = ItemListBaseSizeRef(gui); } catch { }
            return size > 0f ? size : gui.m_listRoot.rect.height;
        }

        internal static Trader CurrentTrader(StoreGui gui) =>
            gui != null ? TraderRef(gui) : null;

        private static bool IsOpen => root != null && root.activeSelf;

        /// <summary>Haldor's register is open - show the sell panel beside it.</summary>
        internal static void Open(StoreGui gui)
        {
            if (!BetterTradersPlugin.SellEnabled.Value) return;
            try
            {
                if (!Ensure(gui)) return;
                root.SetActive(true);
                // Last sibling so it draws over the store wherever the two overlap.
                root.transform.SetAsLastSibling();
                PositionNextToStore(gui);
                // Selection always starts empty.
                selected = -1;
                // Watch first unsubscribes from the old inventory, so opening again never stacks a
                // second handler.
                Watch(Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null);
                Refresh();
            }
            catch (Exception e)
            {
                BetterTradersPlugin.Log.LogError("Opening the sell panel failed: " + e);
            }
        }

        internal static void Close()
        {
            // The closed panel keeps no handler on the inventory; Open subscribes again.
            Watch(null);
            SellTooltip.HideAll();
            if (root != null) root.SetActive(false);
        }

        /// <summary>
        /// Called every frame while the store is shown: closes the panel once the store is gone
        /// or isn't Haldor's, otherwise keeps it placed, current and its Sell button enabled
        /// only while an offer is selected.
        /// </summary>
        internal static void Tick(StoreGui gui)
        {
            if (!IsOpen) return;
            SellTooltip.Follow();
            // A different StoreGui instance than the one the panel was copied from also closes it,
            // since the copy belongs to the old one.
            if (gui == null || gui != owner || gui.m_rootPanel == null ||
                !gui.m_rootPanel.activeSelf || Player.m_localPlayer == null || !BetterTradersPlugin.IsHaldor(CurrentTrader(gui)))
            {
                Close();
                return;
            }
            // The buy panel may have moved since we last looked.
            PositionNextToStore(gui);
            if (dirty) Refresh();
            if (sellButton != null)
                sellButton.interactable = selected >= 0 && selected < offers.Count;
        }

        private static void Watch(Inventory inventory)
        {
            if (watched != null) watched.m_onChanged -= OnInventoryChanged;
            watched = inventory;
            if (watched != null) watched.m_onChanged += OnInventoryChanged;
        }

        private static void OnInventoryChanged() => dirty = true;

        // -- Building the panel by copying the store's own ------------------------------

        // Slash-separated child names leading from `from` down to `target`, or null when
        // `target` isn't under `from`. Building the twin from the original's own
        // transforms stays correct the day Valheim rearranges the store's Canvas.
        private static string PathFrom(Transform from, Transform target)
        {
            if (target == null || (target != from && !target.IsChildOf(from))) return null;
            var names = new List<string>();
            // Example: from = panel and target = panel/List/Root gives "List/Root". target == from
            // gives an empty path, which Twin maps to the copy itself.
            for (var t = target; t != from; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names.ToArray());
        }

        // The twin's Transform at the same place `target` sits within the original panel;
        // `copy` where that place is the panel itself, null when `target` isn't under it.
        private static Transform Twin(Transform copy, Transform original, Transform target)
        {
            var path = PathFrom(original, target);
            if (path == null) return null;
            return path.Length == 0 ? copy : copy.Find(path);
        }

        private static bool Ensure(StoreGui gui)
        {
            // The copy is reused only while the same StoreGui owns it. A new StoreGui gets a fresh
            // copy and the old one is destroyed.
            if (root != null && owner == gui) return true;
            if (root != null) Object.Destroy(root);
            root = null;
            if (gui == null || gui.m_rootPanel == null || gui.m_listRoot == null ||
                gui.m_buyButton == null || gui.m_listElement == null) return false;

            var panel = gui.m_rootPanel.transform;
            // worldPositionStays is false, so the copy keeps the original's local layout under the
            // same parent and canvas.
            root = Object.Instantiate(gui.m_rootPanel, panel.parent, false);
            root.name = "BetterTraders_SellPanel";
            owner = gui;

            // Map the places we borrow from across to the copy, while the copy is still whole
            // (it still carries Haldor's rows, prices and buttons to be edited away).
            var rootCopy = root.transform;
            // The cast yields null when the twin has no RectTransform, and that aborts the build
            // below.
            listRoot = Twin(rootCopy, panel, gui.m_listRoot) as RectTransform;
            var buyButton = Twin(rootCopy, panel, gui.m_buyButton.transform);
            var closeButton = gui.m_sellButton != null
                ? Twin(rootCopy, panel, gui.m_sellButton.transform) : null;
            var coin = gui.m_coinText != null ? Twin(rootCopy, panel, gui.m_coinText.transform) : null;
            if (listRoot == null || buyButton == null)
            {
                BetterTradersPlugin.Log.LogWarning(
                    "Couldn't copy the parts of Haldor's shop; the sell panel is unavailable.");
                Object.Destroy(root);
                root = null;
                return false;
            }

            // -- The list: just the inactive template row left to copy offer rows from.
            for (var i = listRoot.childCount - 1; i >= 0; i--)
            {
                var child = listRoot.GetChild(i).gameObject;
                // Only inactive children named like the store's list element survive as templates;
                // every active row is removed. They are disabled first because Destroy waits until
                // the end of the frame, and until then the row would still show.
                if (child.name != gui.m_listElement.name || child.activeSelf)
                {
                    child.SetActive(false);
                    Object.Destroy(child);
                }
            }

            // -- Strip the borrowed panel back to what ours needs.
            foreach (var other in root.GetComponentsInChildren<UIGamePad>(true))
                other.enabled = false;
            // DestroyImmediate removes them now rather than at the end of the frame, so none
            // remains when the label and title are set below.
            foreach (var localize in root.GetComponentsInChildren<Localize>(true))
                Object.DestroyImmediate(localize);

            // -- The button that sells: the copy of Haldor's Buy button, ours to wire.
            sellButton = buyButton.GetComponent<Button>();
            // RemoveAllListeners only clears listeners added from script. Listeners saved in the
            // prefab must be switched off one by one, or the copy would still run the store's own
            // click.
            for (var i = 0; i < sellButton.onClick.GetPersistentEventCount(); i++)
                sellButton.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
            sellButton.onClick.RemoveAllListeners();
            sellButton.onClick.AddListener(SellSelected);
            var tip = sellButton.GetComponent<UITooltip>();
            if (tip != null) tip.m_text = "";
            var label = sellButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = BetterTradersPlugin.SellLabel.Value;

            // -- The copy of the store's own Sell button goes, with its frame when it stands alone.
            if (closeButton != null)
            {
                // The parent frame is hidden only when it is not the panel root and this is its
                // only Button. Otherwise only the button goes, so frames shared with other
                // controls stay visible.
                var box = closeButton.parent != null && closeButton.parent != rootCopy &&
                          closeButton.parent.GetComponentsInChildren<Button>(true).Length == 1
                    ? closeButton.parent : closeButton;
                box.gameObject.SetActive(false);
            }

            // -- The copied coin counter is hidden, with its frame when it stands alone.
            coinText = coin != null ? coin.GetComponent<TMP_Text>() : null;
            if (coin != null)
            {
                var box = coin.parent;
                // The frame goes only if it is not the panel root, does not hold the list, has no
                // button and has exactly one text, the counter. Failing any of these hides just
                // the counter.
                bool stackAlone = box != null && box != rootCopy &&
                                  !listRoot.IsChildOf(box) &&
                                  box.GetComponentsInChildren<Button>(true).Length == 0 &&
                                  box.GetComponentsInChildren<TMP_Text>(true).Length == 1;
                (stackAlone ? box : coin).gameObject.SetActive(false);
            }

            // -- The title: the biggest text outside the list, the buttons and the coin counter.
            TMP_Text big = null;
            foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
            {
                // List texts, button labels and the coin text are skipped. The largest remaining
                // font size wins, and a tie keeps the first text found.
                if (t == coinText || t.transform.IsChildOf(listRoot) ||
                    t.GetComponentInParent<Button>() != null) continue;
                if (big == null || t.fontSize > big.fontSize) big = t;
            }
            if (big != null) big.text = BetterTradersPlugin.SellTitle.Value;

            // -- Room for the list: start at the store's base height; Refresh grows it to fit.
            listBaseSize = ItemListBaseSize(gui);
            listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, listBaseSize);
            // Built inactive; Open turns it on.
            root.SetActive(false);
            return true;
        }

        /// <summary>
        /// Places the sell panel to the right of the store's visible panel, one gap apart, or
        /// to its left when there is no room on screen to the right; the configured offsets
        /// are added on top.
        /// </summary>
        private static void PositionNextToStore(StoreGui store)
        {
            if (root == null || store == null || store.m_rootPanel == null) return;
            var rootRect = (RectTransform)root.transform;
            var storePanel = (RectTransform)store.m_rootPanel.transform;

            // The visible panel, not the root, gives the width to step over.
            var panel = VisiblePanel(storePanel);
            var corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so this is
            // the width in world units.
            float width = corners[2].x - corners[1].x;

            // Gap and offsets are in canvas units, scaled into world space.
            var scale = rootRect.lossyScale;
            float gap = BetterTradersPlugin.SellPanelGap.Value * scale.x;
            var free = new Vector3(
                BetterTradersPlugin.SellPanelOffsetX.Value * scale.x,
                BetterTradersPlugin.SellPanelOffsetY.Value * scale.y, 0f);

            var delta = new Vector3(width + gap, 0f, 0f);
            // The sell panel is taken to be as wide as the store's visible panel. Example: a right
            // edge at 1500, width 600 and gap 20 on a 1920-wide screen gives 2120 > 1920, so it
            // steps 620 to the left.
            if (corners[2].x + width + gap > Screen.width)
                delta = new Vector3(-width - gap, 0f, 0f);  // No room right - go to the left.
            // The copy shares the store root's pivot, so moving from the store root's position
            // shifts it by exactly one visible-panel width plus the gap.
            rootRect.position = storePanel.position + delta + free;
        }

        /// <summary>
        /// The largest child Image at least 200x200 under the store's root, or the root itself
        /// when there is none.
        /// </summary>
        private static RectTransform VisiblePanel(RectTransform rootRect)
        {
            RectTransform best = rootRect;
            float bestArea = 0f;
            foreach (var image in rootRect.GetComponentsInChildren<Image>(true))
            {
                var rt = image.rectTransform;
                float area = rt.rect.width * rt.rect.height;
                // Images under 200 on either side, such as icons and buttons, are skipped. Sizes
                // are local rect units, and an equal area keeps the earlier image.
                if (rt.rect.width < 200f || rt.rect.height < 200f || area <= bestArea) continue;
                best = rt;
                bestArea = area;
            }
            return best;
        }

        // -- The list -----------------------------------------------------------------

        private static void BuildOffers()
        {
            offers.Clear();
            var player = Player.m_localPlayer;
            if (player == null || owner == null) return;
            // Coins are recognised by the coin prefab's shared name, with "$item_coins" used when
            // the store has no coin prefab.
            string coinPrefab = owner.m_coinPrefab != null ? owner.m_coinPrefab.m_itemData.m_shared.m_name : "$item_coins";
            // Sorting a copy leaves the inventory's own item list in its order.
            var items = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
            // Row by row, left to right, as the inventory grid shows them.
            items.Sort((a, b) =>
            {
                int row = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
                return row != 0 ? row : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
            });
            foreach (var item in items)
            {
                if (item == null || item.m_equipped) continue;
                if (item.m_shared.m_name == coinPrefab) continue; // They *are* the currency.
                int price = PriceTable.SellPrice(item);
                // An item whose price is zero or less is never offered.
                if (price <= 0) continue;
                offers.Add(new Offer { Item = item, Price = price });
            }
        }

        private static void Refresh()
        {
            dirty = false;
            if (root == null || listRoot == null || owner == null) return;
            SellTooltip.HideAll();
            // The selected item is remembered by reference, so the selection follows it to its new
            // index. If it is gone, the first row is selected, or -1 when the list is empty.
            var previous = selected >= 0 && selected < offers.Count ? offers[selected].Item : null;
            foreach (var offer in offers)
                if (offer.Element != null) Object.Destroy(offer.Element);
            BuildOffers();
            // Grown to fit every offer, floored at what the game already gives.
            float spacing = owner.m_itemSpacing;
            listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(listBaseSize, offers.Count * spacing));
            selected = -1;
            for (int i = 0; i < offers.Count; i++)
            {
                if (offers[i].Item == previous) selected = i;
                BuildRow(offers[i], i, spacing);
            }
            if (selected < 0 && offers.Count > 0) selected = 0;
            Highlight();
        }

        /// <summary>One offer, copied off the store's own list element - frame and all.</summary>
        private static void BuildRow(Offer offer, int index, float spacing)
        {
            var go = Object.Instantiate(owner.m_listElement, listRoot);
            go.name = "Offer_" + index;
            go.SetActive(true);
            offer.Element = go;

            var rt = (RectTransform)go.transform;
            // The row is centred across the list, and the same inset serves as the top margin.
            // Example: list 500 wide and row 460 gives an inset of 20, so row 3 at spacing 60 sits
            // at y = -200.
            float inset = (listRoot.rect.width - rt.rect.width) / 2f;
            rt.anchoredPosition = new Vector2(inset, -index * spacing - inset);

            var data = offer.Item.m_shared;

            // Their icon, over the copied blank one.
            var iconTr = go.transform.Find("icon");
            var icon = iconTr != null ? iconTr.GetComponent<Image>() : null;
            if (icon != null)
            {
                icon.sprite = offer.Item.GetIcon();
                icon.color = Color.white;
            }

            // Their name, with quality and stack size after it.
            string row = Localization.instance.Localize(data.m_name);
            // This text is also the tooltip's topic.
            if (offer.Item.m_quality > 1) row += " \u2605" + offer.Item.m_quality;
            if (offer.Item.m_stack > 1) row += " x" + offer.Item.m_stack;
            var nameTr = go.transform.Find("name");
            var name = nameTr != null ? nameTr.GetComponent<TMP_Text>() : null;
            if (name != null)
            {
                name.text = row;
                name.color = Color.white;
            }

            // The price.
            var cost = Utils.FindChild(go.transform, "price");
            var amount = cost != null ? cost.GetComponent<TMP_Text>() : null;
            if (amount != null)
            {
                amount.text = offer.Price.ToString();
                amount.color = Color.white;
            }

            // The borrowed tooltip goes and ours shows after half a second.
            var tip = go.GetComponent<UITooltip>();
            // It is removed at once so that only SellTooltip answers the pointer on this row.
            if (tip != null) Object.DestroyImmediate(tip);
            var sellTip = go.AddComponent<SellTooltip>();
            sellTip.Topic = row;
            sellTip.Item = offer.Item;
            var canvas = root.GetComponentInParent<Canvas>();
            // Falls back to the top of the hierarchy when no Canvas is above the panel.
            sellTip.Canvas = canvas != null ? canvas.rootCanvas.transform : root.transform.root;

            var button = go.GetComponent<Button>();
            if (button != null)
            {
                // The copied row carries the store's own click wiring; ours replaces it.
                button.onClick = new Button.ButtonClickedEvent();
                // The index holds only until the next Refresh, which rebuilds every row with new
                // listeners.
                button.onClick.AddListener(() => Select(index));
            }
        }

        private static void Select(int index)
        {
            selected = index;
            Highlight();
        }

        // Every row carries its own copy of the store's "selected" plate; only the selected
        // row's is lit.
        private static void Highlight()
        {
            for (int i = 0; i < offers.Count; i++)
            {
                // Rows without a "selected" child are left alone.
                var plate = offers[i].Element != null ? offers[i].Element.transform.Find("selected") : null;
                if (plate != null)
                    plate.gameObject.SetActive(i == selected);
            }
        }

        // -- Selling --------------------------------------------------------------------

        private static void SellSelected()
        {
            var player = Player.m_localPlayer;
            if (player == null || owner == null || selected < 0 || selected >= offers.Count) return;
            var item = offers[selected].Item;
            var inventory = player.GetInventory();
            if (!inventory.ContainsItem(item)) // Gone elsewhere between the list and the click.
            {
                Refresh();
                return;
            }
            // The price is recomputed at the click. Zero or less aborts before anything is
            // removed.
            int price = PriceTable.SellPrice(item);
            if (price <= 0) return;

            // Read while the item is still in the inventory. The flag is passed on to the coins.
            bool wasTraded = inventory.ItemCheated(item.m_shared.m_name, -1, true);
            string soldName = item.m_stack > 1 ? item.m_stack + "x" + item.m_shared.m_name : item.m_shared.m_name;
            var moneyIcon = item.GetIcon();
            // The whole stack goes in one sale, which is why the message names the count.
            inventory.RemoveItem(item);
            var coin = owner.m_coinPrefab;
            // By prefab name - m_name is the display name, which AddItem won't find in ObjectDB.
            inventory.AddItem(coin.gameObject.name, price, coin.m_itemData.m_quality,
                coin.m_itemData.m_variant, 0, "", wasTraded, false);
            owner.m_sellEffects.Create(owner.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$msg_sold", soldName, price.ToString()), 0, moneyIcon, false);

            var trader = CurrentTrader(owner);
            // The trader may be gone; then the sale stands without its reaction.
            if (trader != null) trader.OnSold();
            Refresh();
        }
    }
}
