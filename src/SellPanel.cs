using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace BetterTraders
{
    /// <summary>
    /// Lets the player sell items to Haldor. The panel is a copy of Haldor's own store window,
    /// placed beside it, whose list shows the items the player can sell.
    /// </summary>
    internal static class SellPanel
    {
        private static StoreGui owner;
        private static GameObject root;
        private static RectTransform listRoot;
        private static Button sellButton;
        private static TMP_Text coinText;
        private static float listBaseSize;

        /// <summary>Haldor's base list height; falls back to the shown size.</summary>
        private static float ItemListBaseSize(StoreGui gui)
        {
            float baseSize = 0f;
            // A missing field, a failed read or a non-positive value falls back to the list's
            // current height.
            try { baseSize = ItemListBaseSizeRef(gui); } catch { }
            return baseSize > 0f ? baseSize : gui.m_listRoot.rect.height;
        }
        private static Inventory watched;
        private static bool dirty;

        private static readonly AccessTools.FieldRef<StoreGui, Trader> TraderRef =
            AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
        private static readonly AccessTools.FieldRef<StoreGui, float> ItemListBaseSizeRef =
            AccessTools.FieldRefAccess<StoreGui, float>("m_itemlistBaseSize");
        /// <summary>Shared buffer for world corners.</summary>
        private static readonly Vector3[] worldCorners = new Vector3[4];
        /// <summary>Regions below the list that move with it when the height is matched.</summary>
        private static readonly List<(RectTransform rect, float top, float bottom)> below =
            new List<(RectTransform, float, float)>();

        private static readonly Color UnaffordablePrice = new Color(1f, 0.45f, 0.4f);
        private static readonly Color UnaffordableFade = new Color(1f, 1f, 1f, 0.45f);

        /// <summary>Height difference below which no adjustment is made.</summary>
        private const float SmallestHeightChange = 0.5f;
        /// <summary>Determinant below which the offsets are not solved.</summary>
        private const float SmallestDeterminant = 0.0001f;
        /// <summary>How far above the list's bottom a region's top may lie and still be moved with it, in world units.</summary>
        private const float EdgeTolerance = 1f;
        /// <summary>The smallest rectangle side that is taken to be the visible panel.</summary>
        private const float SmallestPanelSide = 200f;

        private static readonly List<Offer> offers = new List<Offer>();
        private const int NothingSelected = -1;
        private static int selected = NothingSelected;

        private sealed class Offer
        {
            internal ItemDrop.ItemData Item;
            internal int Price;
            internal GameObject Element;
        }

        // --------------------------------------------------------------------------------------

        /// <summary>The sell button that is currently shown, or null.</summary>
        internal static Transform VisibleSellButton =>
            root != null && root.activeInHierarchy && sellButton != null ? sellButton.transform : null;

        internal static Trader CurrentTrader(StoreGui gui) =>
            gui == null ? null : TraderRef(gui);

        private static bool IsOpen => root != null && root.activeSelf;

        internal static void Open(StoreGui gui)
        {
            if (!BetterTradersPlugin.SellEnabled.Value)
            {
                return;
            }

            try
            {
                if (!Ensure(gui))
                {
                    return;
                }

                root.SetActive(true);
                // Always above the store window and its other parts.
                root.transform.SetAsLastSibling();
                JatifyCompat.DrawOnTop(root);
                PositionNextToStore(gui);

                selected = NothingSelected;
                Watch(Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null);
                Refresh();
            }
            catch (System.Exception ex)
            {
                BetterTradersPlugin.Log.LogError("Opening the sell panel failed: " + ex);
            }
        }

        internal static void Close()
        {
            // Unsubscribing means a closed panel no longer reacts to inventory changes.
            Watch(null);
            SellTooltip.HideAll();
            JatifyCompat.ShowJatifySell();
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        /// <summary>Keeps the open panel in place and up to date.</summary>
        internal static void Tick(StoreGui gui)
        {
            if (!IsOpen)
            {
                return;
            }

            SellTooltip.Follow();

            // Closes when the store changed, its window is hidden, there is no local player or the
            // trader is no longer Haldor.
            if (gui == null || gui != owner || gui.m_rootPanel == null || !gui.m_rootPanel.activeSelf ||
                Player.m_localPlayer == null || !BetterTradersPlugin.IsHaldor(CurrentTrader(gui)))
            {
                Close();
                return;
            }

            JatifyCompat.HideJatifySell();

            PositionNextToStore(gui);

            // Inventory changes are only flagged by the handler; the rebuild happens here, at most
            // once per tick.
            if (dirty)
            {
                Refresh();
            }

            if (sellButton != null)
            {
                // Selling is possible only with a valid selection, so an empty list leaves the
                // button disabled.
                sellButton.interactable = selected >= 0 && selected < offers.Count;
            }
        }

        private static void Watch(Inventory inventory)
        {
            // The old handler is removed before the new one is added, so watching the same
            // inventory twice never subscribes twice. Passing null only unsubscribes.
            if (watched != null)
            {
                watched.m_onChanged -= OnInventoryChanged;
            }

            watched = inventory;

            if (watched != null)
            {
                watched.m_onChanged += OnInventoryChanged;
            }
        }

        private static void OnInventoryChanged()
        {
            // Refresh() removes and adds items itself; acting on those notifications would loop.
            dirty = true;
        }

        /// <summary>
        /// The names from <paramref name="from"/> down to <paramref name="target"/>, or <c>null</c> when
        /// <paramref name="target"/> is not a descendant of it. An empty string names the root itself.
        /// </summary>
        private static string PathFrom(Transform from, Transform target)
        {
            if (target == null || (target != from && !target.IsChildOf(from)))
            {
                return null;
            }

            var parts = new List<string>();
            // This walks upward and stops before `from`, so the root's own name is never part of
            // the path, and target == from gives an empty path.
            for (Transform t = target; t != from; t = t.parent)
            {
                parts.Insert(0, t.name);
            }

            return string.Join("/", parts.ToArray());
        }

        /// <summary>The object in <paramref name="copy"/> that corresponds to <paramref name="target"/> in <paramref name="original"/>; the two are clones and keep the same names.</summary>
        private static Transform Twin(Transform copy, Transform original, Transform target)
        {
            string path = PathFrom(original, target);
            if (path == null)
            {
                return null;
            }

            // An empty path means the root itself; Find is not called with it.
            return path.Length == 0 ? copy : copy.Find(path);
        }

        private static bool Ensure(StoreGui gui)
        {
            // The copy is reused only for the same store; a different store gets a fresh copy and
            // the old one is destroyed.
            if (root != null && owner == gui)
            {
                return true;
            }

            if (root != null)
            {
                Object.Destroy(root);
            }

            root = null;

            if (gui == null || gui.m_rootPanel == null || gui.m_listRoot == null || gui.m_buyButton == null || gui.m_listElement == null)
            {
                return false;
            }

            Transform original = gui.m_rootPanel.transform;

            // A copy of Haldor's window, beside the original, so it keeps his frame, colours and fonts.
            root = Object.Instantiate(gui.m_rootPanel, original.parent, false);
            root.name = "BetterTraders_SellPanel";
            owner = gui;

            // The copy is always fully visible and interactive.
            CanvasGroup fade = root.GetComponent<CanvasGroup>();
            // The copy's fade values are set directly, so it is shown and clickable whatever state
            // the original's group was in.
            if (fade != null)
            {
                fade.alpha = 1f;
                fade.blocksRaycasts = true;
                fade.interactable = true;
            }

            Transform copy = root.transform;
            listRoot = Twin(copy, original, gui.m_listRoot) as RectTransform;
            Transform buyButton = Twin(copy, original, gui.m_buyButton.transform);
            Transform copiedSellButton = gui.m_sellButton != null ? Twin(copy, original, gui.m_sellButton.transform) : null;
            Transform copiedCoinText = gui.m_coinText != null ? Twin(copy, original, gui.m_coinText.transform) : null;

            if (listRoot == null || buyButton == null)
            {
                BetterTradersPlugin.Log.LogWarning("Couldn't copy the parts of Haldor's shop; the sell panel is unavailable.");
                Object.Destroy(root);
                root = null;
                return false;
            }

            // The copied list still holds Haldor's rows; only the inactive row template is kept.
            for (int i = listRoot.childCount - 1; i >= 0; i--)
            {
                GameObject child = listRoot.GetChild(i).gameObject;
                if (child.name != gui.m_listElement.name || child.activeSelf)
                {
                    child.SetActive(false);
                    Object.Destroy(child);
                }
            }

            foreach (UIGamePad pad in root.GetComponentsInChildren<UIGamePad>(true))
            {
                pad.enabled = false;
            }

            foreach (Localize localize in root.GetComponentsInChildren<Localize>(true))
            {
                // Removed at once rather than at the end of the frame, so they are already gone
                // before the title and button texts are set below.
                Object.DestroyImmediate(localize);
            }

            // The copied buy button sells: every listener in the clone is removed and the panel's own is added.
            sellButton = buyButton.GetComponent<Button>();
            // RemoveAllListeners does not touch listeners saved with the object. Those are
            // switched off separately, so the copied button never buys.
            for (int i = 0; i < sellButton.onClick.GetPersistentEventCount(); i++)
            {
                sellButton.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
            }

            sellButton.onClick.RemoveAllListeners();
            sellButton.onClick.AddListener(SellSelected);

            UITooltip buyTooltip = sellButton.GetComponent<UITooltip>();
            if (buyTooltip != null)
            {
                // An empty tooltip text stops the copy from showing the buy button's hint.
                buyTooltip.m_text = "";
            }

            TMP_Text label = sellButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = BetterTradersPlugin.SellLabel.Value;
            }

            // Haldor's own sell button is hidden, with its container when it holds nothing else.
            if (copiedSellButton != null)
            {
                // The parent is hidden only when this button is the only button in it and it is
                // not the window itself; otherwise only the button is hidden.
                GameObject strip = copiedSellButton.parent != null && copiedSellButton.parent != copy &&
                                   copiedSellButton.parent.GetComponentsInChildren<Button>(true).Length == 1
                    ? copiedSellButton.parent.gameObject
                    : copiedSellButton.gameObject;
                strip.SetActive(false);
            }

            // The coin counter is hidden, with its container when it holds nothing else.
            coinText = copiedCoinText != null ? copiedCoinText.GetComponent<TMP_Text>() : null;
            if (copiedCoinText != null)
            {
                Transform counter = copiedCoinText.parent;
                // The container is hidden only when it is not the window, does not hold the list,
                // has no buttons and has this text as its only text.
                GameObject strip = counter != null && counter != copy && !listRoot.IsChildOf(counter)
                    && counter.GetComponentsInChildren<Button>(true).Length == 0
                    && counter.GetComponentsInChildren<TMP_Text>(true).Length == 1
                    ? counter.gameObject
                    : copiedCoinText.gameObject;
                strip.SetActive(false);
            }

            TMP_Text title = null;
            // The title is taken to be the largest font outside the list, the buttons and the coin
            // text. On equal sizes the first one found is kept.
            foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == coinText || text.transform.IsChildOf(listRoot) || text.GetComponentInParent<Button>() != null)
                {
                    continue;
                }

                // Strictly larger only, so the first of several texts of the same size wins.
                if (title == null || text.fontSize > title.fontSize)
                {
                    title = text;
                }
            }

            if (title != null)
            {
                title.text = BetterTradersPlugin.SellTitle.Value;
            }

            listBaseSize = ItemListBaseSize(gui);
            listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, listBaseSize);

            if (JatifyCompat.Loaded)
            {
                if (sellButton.transform is RectTransform buttonRect)
                {
                    // With Jatify, the button is lowered by 16 units and the window is made 60
                    // units wider, 30 on each side.
                    buttonRect.anchoredPosition -= new Vector2(0f, JatifyCompat.SellButtonDrop);
                }

                JatifyCompat.MoveToJatify(root.transform, original);

                Widen((RectTransform)root.transform, JatifyCompat.ExtraWidth);
            }

            JatifyStyle.Skin(root, VisiblePanel((RectTransform)root.transform));
            // The copy is built hidden; Open activates it.
            root.SetActive(false);
            return true;
        }

        /// <summary>
        /// Places this window beside the store window: against Jatify's store window when there is one,
        /// otherwise to the right of Haldor's window, or to its left when there is no room on the right.
        /// </summary>
        private static void PositionNextToStore(StoreGui store)
        {
            if (root == null || store == null || store.m_rootPanel == null)
            {
                return;
            }

            var rect = (RectTransform)root.transform;

            RectTransform window = JatifyCompat.StoreWindow();
            if (window != null)
            {
                // The height first, so the placement uses the final size.
                MatchHeight(rect, window);

                PositionNextTo(rect, window);
                return;
            }

            var sourceRect = (RectTransform)store.m_rootPanel.transform;
            RectTransform visible = VisiblePanel(sourceRect);

            Vector3[] corners = new Vector3[4];
            visible.GetWorldCorners(corners);
            Vector3 scale = root.transform.lossyScale;
            float width = corners[2].x - corners[1].x;

            float gap = BetterTradersPlugin.SellPanelGap.Value * scale.x;
            Vector3 shift = new Vector3(
                BetterTradersPlugin.SellPanelOffsetX.Value * scale.x,
                BetterTradersPlugin.SellPanelOffsetY.Value * scale.y, 0f);
            // The copy is a clone of Haldor's window under the same parent, so it starts in the
            // same place. Moving it one visible width plus the gap puts it beside the original.
            Vector3 place = new Vector3(width + gap, 0f, 0f);
            // When there is no room on the right, the panel goes to the left instead.
            if (corners[2].x + width + gap > Screen.width)
            {
                place = new Vector3(-width - gap, 0f, 0f);
            }

            root.transform.position = sourceRect.position + place + shift;
        }

        /// <summary>
        /// Places this window's visible panel to the right of the given window, top edges level, or to its
        /// left when it would run off the screen. Works in world positions.
        /// </summary>
        private static void PositionNextTo(RectTransform panel, RectTransform window)
        {
            Vector3[] store = new Vector3[4];
            window.GetWorldCorners(store);

            Vector3[] mine = new Vector3[4];
            VisiblePanel(panel).GetWorldCorners(mine);

            float panelWidth = mine[2].x - mine[1].x;
            Vector3 scale = panel.transform.lossyScale;
            float gap = (BetterTradersPlugin.SellPanelGap.Value + JatifyArt.FrameSpread) * scale.x;
            Vector3 shift = new Vector3(
                BetterTradersPlugin.SellPanelOffsetX.Value * scale.x,
                BetterTradersPlugin.SellPanelOffsetY.Value * scale.y, 0f);

            // The panel's top-left corner goes to the window's top-right corner plus the gap.
            // FrameSpread is added so the two frames don't overlap.
            Vector3 target = new Vector3(store[2].x + gap, store[2].y, 0f);
            if (target.x + panelWidth > Screen.width)
            {
                target.x = store[1].x - gap - panelWidth;
            }

            // When the panel is flipped to the left, it is still kept from passing the screen's
            // left edge.
            target.x = Mathf.Max(0f, target.x);
            panel.position += (target - mine[1]) + shift;
        }

        /// <summary>
        /// Makes this window's visible panel as tall as the given window by moving its bottom edge, with the
        /// scroll area and the regions below the list following; the top edges stay where they are.
        /// </summary>
        private static void MatchHeight(RectTransform panel, RectTransform window)
        {
            if (listRoot == null)
            {
                return;
            }

            RectTransform frame = VisiblePanel(panel);

            ScrollRect scroll = listRoot.GetComponentInParent<ScrollRect>();
            RectTransform scrolled = scroll != null ? (RectTransform)scroll.transform
                : listRoot.parent as RectTransform;
            if (scrolled == null || !scrolled.IsChildOf(panel))
            {
                return;
            }

            window.GetWorldCorners(worldCorners);
            float windowHeight = worldCorners[1].y - worldCorners[0].y;

            Edges(frame, out float frameTop, out float frameBottom);
            // Positive when the window is taller than the frame; the bottom edge then moves down
            // by that much.
            float change = windowHeight - (frameTop - frameBottom);
            if (Mathf.Abs(change) < SmallestHeightChange)
            {
                return;
            }

            // All edges are read before anything moves. Each region then ends up exactly `change`
            // lower than it began, even when its parent is resized first.
            Edges(scrolled, out float scrollTop, out float scrollBottom);

            // The list is rebuilt on every call, so regions from an earlier call are never moved
            // twice.
            below.Clear();
            Collect(panel, frame, scrolled, scrollBottom);
            if (frame != panel)
            {
                // Regions can sit directly under the root or inside the visible frame, so both
                // levels are searched.
                Collect(frame, frame, scrolled, scrollBottom);
            }

            SetVertical(frame, frameTop, frameBottom - change);
            SetVertical(scrolled, scrollTop, scrollBottom - change);

            foreach ((RectTransform rect, float top, float bottom) in below)
            {
                SetVertical(rect, top - change, bottom - change);
            }

            // The list is sized in its own units; the change above is in world units.
            float scale = listRoot.lossyScale.y;
            if (scale > 0f)
            {
                // The world change is converted to list units; for example, 30 world units at a
                // scale of 0.5 add 60. The size never drops below zero, and it stays tall enough
                // for every row.
                listBaseSize = Mathf.Max(0f, listBaseSize + change / scale);
                listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    Mathf.Max(listBaseSize, offers.Count * RowSpacing()));
            }
        }

        /// <summary>
        /// Makes the visible panel and the scroll area the given amount wider, half on each side.
        /// </summary>
        private static void Widen(RectTransform panel, float extra)
        {
            if (listRoot == null || extra <= 0f)
            {
                return;
            }

            RectTransform frame = VisiblePanel(panel);

            ScrollRect scroll = listRoot.GetComponentInParent<ScrollRect>();
            RectTransform scrolled = scroll != null ? (RectTransform)scroll.transform
                : listRoot.parent as RectTransform;

            // Half the extra width goes on each side, in world units. For example, 60 at a scale
            // of 0.8 gives 24 on each side.
            float half = extra * frame.lossyScale.x / 2f;

            frame.GetWorldCorners(worldCorners);
            float frameLeft = worldCorners[0].x, frameRight = worldCorners[2].x;

            float scrollLeft = 0f, scrollRight = 0f;
            if (scrolled != null)
            {
                scrolled.GetWorldCorners(worldCorners);
                scrollLeft = worldCorners[0].x; scrollRight = worldCorners[2].x;
            }

            SetHorizontal(frame, frameLeft - half, frameRight + half);
            // When the scroll area is the frame itself, it is widened only once.
            if (scrolled != null && scrolled != frame)
            {
                SetHorizontal(scrolled, scrollLeft - half, scrollRight + half);
            }
        }

        /// <summary>
        /// Moves the given edges to the given world positions through the rect's own pivot and scale, so the
        /// rect lands exactly where the calculation put it rather than where an edge happens to equal it.
        /// </summary>
        private static void SetHorizontal(RectTransform rect, float worldLeft, float worldRight)
        {
            Transform container = rect.parent;
            if (container == null)
            {
                return;
            }

            // Both the current and the wanted edges are converted into the parent's space, so the
            // difference is in the units the offsets use, whatever the parent's scale.
            rect.GetWorldCorners(worldCorners);
            float left = container.InverseTransformPoint(worldCorners[0]).x;
            float right = container.InverseTransformPoint(worldCorners[2]).x;
            float newLeft = container.InverseTransformPoint(new Vector3(worldLeft, worldCorners[0].y, worldCorners[0].z)).x;
            float newRight = container.InverseTransformPoint(new Vector3(worldRight, worldCorners[2].y, worldCorners[2].z)).x;

            float highEdgeChange = newRight - right;
            float lowEdgeChange = newLeft - left;

            if (!SolveOffsets(rect.pivot.x, rect.localScale.x, highEdgeChange, lowEdgeChange, out float offMax, out float offMin))
            {
                return;
            }

            rect.offsetMax += new Vector2(offMax, 0f);
            rect.offsetMin += new Vector2(offMin, 0f);
        }

        /// <summary>
        /// The two offsets that change the high edge by <paramref name="highEdgeChange"/> and the low edge by
        /// <paramref name="lowEdgeChange"/>, both measured in the rect's parent's own units, when the rect is
        /// scaled. False when the equations cannot distinguish the two offsets.
        /// </summary>
        private static bool SolveOffsets(float pivot, float scale, float highEdgeChange, float lowEdgeChange,
            out float highOffset, out float lowOffset)
        {
            highOffset = 0f;
            lowOffset = 0f;

            // Each edge moves by a mix of both offsets, because moving an offset also moves the
            // pivot, and the scale stretches the part on either side of it. High edge change =
            // highFromHigh*high + highFromLow*low; low edge change = lowFromHigh*high +
            // lowFromLow*low. The lines below solve these two equations by Cramer's rule.
            float highFromHigh = pivot + (1f - pivot) * scale;
            float highFromLow = (1f - pivot) * (1f - scale);
            float lowFromHigh = pivot * (1f - scale);
            float lowFromLow = 1f - pivot + pivot * scale;

            // This works out to the scale itself. At scale 1 the offsets equal the edge changes.
            // At pivot 0.5 and scale 0.5, raising only the high edge by 1 gives high 1.5 and low
            // -0.5. A scale near zero cannot be solved and is refused.
            float det = highFromHigh * lowFromLow - highFromLow * lowFromHigh;
            if (Mathf.Abs(det) < SmallestDeterminant)
            {
                return false;
            }

            highOffset = (highEdgeChange * lowFromLow - highFromLow * lowEdgeChange) / det;
            lowOffset = (highFromHigh * lowEdgeChange - lowFromHigh * highEdgeChange) / det;
            return true;
        }

        /// <summary>Every region beneath the parent that lies below the list, with its edges, ready for the resize.</summary>
        private static void Collect(Transform parent, RectTransform shape, RectTransform scroll, float scrollBottom)
        {
            foreach (Transform child in parent)
            {
                // The frame, the scroll area and any ancestor of the scroll area are skipped,
                // because moving one of them would carry the list along.
                if (!(child is RectTransform rect) || rect == shape || rect == scroll || scroll.IsChildOf(rect))
                {
                    continue;
                }

                Edges(rect, out float top, out float bottom);
                // A region counts as below the list when its top is no more than EdgeTolerance
                // above the scroll area's bottom.
                if (top <= scrollBottom + EdgeTolerance)
                {
                    below.Add((rect, top, bottom));
                }
            }
        }

        /// <summary>The rect's top and bottom edges in world units.</summary>
        private static void Edges(RectTransform rect, out float top, out float bottom)
        {
            rect.GetWorldCorners(worldCorners);
            top = worldCorners[1].y;
            bottom = worldCorners[0].y;
        }

        /// <summary>
        /// Moves the rect's top and bottom edges to the given world positions, translated into its parent's
        /// units, whether or not it is drawn at a scale of one.
        /// </summary>
        private static void SetVertical(RectTransform rect, float worldTop, float worldBottom)
        {
            Transform container = rect.parent;
            if (container == null)
            {
                return;
            }

            // The targets are absolute world positions read against the current corners, so the
            // rect lands in the right place even if a parent has already moved.
            rect.GetWorldCorners(worldCorners);
            float bottom = container.InverseTransformPoint(worldCorners[0]).y;
            float top = container.InverseTransformPoint(worldCorners[1]).y;
            float newTop = container.InverseTransformPoint(new Vector3(worldCorners[1].x, worldTop, worldCorners[1].z)).y;
            float newBottom = container.InverseTransformPoint(new Vector3(worldCorners[0].x, worldBottom, worldCorners[0].z)).y;

            float highEdgeChange = newTop - top;
            float lowEdgeChange = newBottom - bottom;

            if (!SolveOffsets(rect.pivot.y, rect.localScale.y, highEdgeChange, lowEdgeChange, out float offMax, out float offMin))
            {
                return;
            }

            rect.offsetMax += new Vector2(0f, offMax);
            rect.offsetMin += new Vector2(0f, offMin);
        }

        /// <summary>
        /// The rectangle the panel art occupies: the largest image of at least the smallest panel side,
        /// or the root itself.
        /// </summary>
        private static RectTransform VisiblePanel(RectTransform rootRect)
        {
            RectTransform chosen = rootRect;
            float chosenArea = 0f;
            foreach (Image image in rootRect.GetComponentsInChildren<Image>(true))
            {
                RectTransform rect = image.rectTransform;
                float area = rect.rect.width * rect.rect.height;
                // Only images at least SmallestPanelSide on both sides are considered, and the
                // largest area wins; on a tie the first found stays. With no such image, the root
                // is used.
                if (rect.rect.width < SmallestPanelSide || rect.rect.height < SmallestPanelSide ||
                    area <= chosenArea)
                {
                    continue;
                }

                chosen = rect;
                chosenArea = area;
            }

            return chosen;
        }

        // --------------------------------------------------------------------------------------

        private static void BuildOffers()
        {
            offers.Clear();

            Player player = Player.m_localPlayer;
            if (player == null || owner == null)
            {
                return;
            }

            // Without a coin prefab, coins are recognised by the name "$item_coins".
            string coinName = owner.m_coinPrefab != null ? owner.m_coinPrefab.m_itemData.m_shared.m_name : "$item_coins";

            var items = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
            // Sorted by row, then by column, so the list follows the inventory's reading order.
            items.Sort((a, b) =>
            {
                int row = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
                return row != 0 ? row : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
            });

            // With bar items hidden, the hotbar row and the rows from the first bar row on are not offered.
            bool barProtected = BetterTradersPlugin.HideBarItems.Value;
            int barRow = barProtected ? InventoryBars.FirstBarRow(player.GetInventory()) : int.MaxValue;

            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_equipped || item.m_shared.m_name == coinName)
                {
                    continue;
                }

                // Row 0 and every row from barRow on are excluded. barRow is int.MaxValue when
                // protection is off, so no later row is excluded then.
                if (barProtected && (item.m_gridPos.y == 0 || item.m_gridPos.y >= barRow))
                {
                    continue;
                }

                int price = PriceTable.SellPrice(item);
                // Items with a price of zero or less are never offered.
                if (price > 0)
                {
                    offers.Add(new Offer { Item = item, Price = price });
                }
            }
        }

        private static void Refresh()
        {
            // Cleared before the rebuild, so a change that arrives afterwards marks the list again
            // for the next tick.
            dirty = false;

            if (root == null || listRoot == null || owner == null)
            {
                return;
            }

            SellTooltip.HideAll();

            // Keep the same item selected when the inventory changes but it is still offered.
            ItemDrop.ItemData previous = selected >= 0 && selected < offers.Count ? offers[selected].Item : null;

            foreach (Offer each in offers)
            {
                if (each.Element != null)
                {
                    Object.Destroy(each.Element);
                }
            }

            BuildOffers();

            float spacing = RowSpacing();
            listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(listBaseSize, offers.Count * spacing));

            selected = NothingSelected;
            for (int i = 0; i < offers.Count; i++)
            {
                if (ReferenceEquals(offers[i].Item, previous))
                {
                    selected = i;
                }

                BuildRow(offers[i], i, spacing);
            }

            // When the previous item is gone, the first row is selected; with no offers the
            // selection stays NothingSelected.
            if (selected < 0 && offers.Count > 0)
            {
                selected = 0;
            }

            Highlight();
        }

        /// <summary>Haldor's row spacing, with extra room when Jatify is loaded; zero without a store.</summary>
        private static float RowSpacing()
        {
            if (owner == null)
            {
                return 0f;
            }

            return owner.m_itemSpacing + (JatifyCompat.Loaded ? JatifyCompat.RowExtraHeight : 0f);
        }

        private static void BuildRow(Offer offer, int index, float spacing)
        {
            GameObject element = Object.Instantiate(owner.m_listElement, listRoot);
            element.name = "Offer_" + index.ToString();
            element.SetActive(true);
            offer.Element = element;

            RectTransform rowRect = (RectTransform)element.transform;

            if (JatifyCompat.Loaded)
            {
                JatifyCompat.PadRow(rowRect);
            }

            // Rows are centred horizontally and stacked downward. For example, with a spacing of
            // 60 and a margin of 4, row 2 sits at y -124.
            float margin = (listRoot.rect.width - rowRect.rect.width) / 2f;
            rowRect.anchoredPosition = new Vector2(margin, index * -spacing - margin);

            ItemDrop.ItemData.SharedData shared = offer.Item.m_shared;

            Transform iconPart = element.transform.Find("icon");
            Image icon = iconPart != null ? iconPart.GetComponent<Image>() : null;
            if (icon != null)
            {
                icon.sprite = offer.Item.GetIcon();
                icon.color = Color.white;
            }

            string itemName = Localization.instance.Localize(shared.m_name);
            // For example, quality 3 with a stack of 5 reads as "name ★3 x5".
            if (offer.Item.m_quality > 1)
            {
                itemName += " ★" + offer.Item.m_quality.ToString();
            }

            if (offer.Item.m_stack > 1)
            {
                itemName += " x" + offer.Item.m_stack.ToString();
            }

            Transform namePart = element.transform.Find("name");
            TMP_Text nameText = namePart != null ? namePart.GetComponent<TMP_Text>() : null;
            if (nameText != null)
            {
                nameText.text = itemName;
                nameText.color = Color.white;
            }

            Transform pricePart = Utils.FindChild(element.transform, "price");
            TMP_Text priceText = pricePart != null ? pricePart.GetComponent<TMP_Text>() : null;
            if (priceText != null)
            {
                priceText.text = offer.Price.ToString();
                priceText.color = Color.white;
            }

            // Without an active purse, every row counts as affordable.
            bool affordable = !TraderPurse.Active
                              || offer.Price <= TraderPurse.Coins(CurrentTrader(owner));

            JatifyStyle.SkinRow(element);

            if (!affordable)
            {
                // A price the trader cannot pay is tinted, and the name and icon are faded.
                if (priceText != null)
                {
                    priceText.color = UnaffordablePrice;
                }

                if (nameText != null)
                {
                    nameText.color = UnaffordableFade;
                }

                if (icon != null)
                {
                    icon.color = UnaffordableFade;
                }
            }

            UITooltip hover = element.GetComponent<UITooltip>();
            // Jatify's item tooltip is used when it accepts the row. Otherwise the copied tooltip
            // is removed at once and the panel's own tooltip is added.
            if (!JatifyCompat.UseItemTip(element, hover, itemName, offer.Item))
            {
                if (hover != null)
                {
                    Object.DestroyImmediate(hover);
                }

                AddSellTooltip(element, itemName, offer.Item);
            }

            Button button = element.GetComponent<Button>();
            if (button != null)
            {
                // A new event replaces the template's, so no copied listener fires alongside
                // Select.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => Select(index));
            }
        }

        /// <summary>
        /// Adds the panel's own tooltip to a row, showing the item under its name.
        /// </summary>
        private static void AddSellTooltip(GameObject element, string name, ItemDrop.ItemData item)
        {
            SellTooltip tip = element.AddComponent<SellTooltip>();
            tip.Topic = name;
            tip.Item = item;

            Canvas canvas = root.GetComponentInParent<Canvas>();
            // The tooltip is parented to the top canvas, or to the scene root when there is no
            // canvas.
            tip.Canvas = canvas != null ? canvas.rootCanvas.transform : root.transform.root;
        }

        private static void Select(int index)
        {
            selected = index;
            Highlight();
        }

        private static void Highlight()
        {
            for (int i = 0; i < offers.Count; i++)
            {
                Transform highlight = offers[i].Element != null ? offers[i].Element.transform.Find("selected") : null;
                if (highlight != null)
                {
                    highlight.gameObject.SetActive(i == selected);
                }
            }
        }

        private static void SellSelected()
        {
            Player player = Player.m_localPlayer;
            if (player == null || owner == null || selected < 0 || selected >= offers.Count)
            {
                return;
            }

            ItemDrop.ItemData item = offers[selected].Item;
            Inventory inventory = player.GetInventory();
            // The item may have left the inventory since the list was built; then the list is
            // rebuilt and nothing is sold.
            if (!inventory.ContainsItem(item))
            {
                Refresh();
                return;
            }

            // The price is read again at the moment of sale rather than taken from the row.
            int price = PriceTable.SellPrice(item);
            if (price <= 0)
            {
                return;
            }

            Trader trader = CurrentTrader(owner);
            // The purse is checked before anything changes, so a refused sale leaves coins and
            // items untouched.
            if (!TraderPurse.CanPay(trader, price, player))
            {
                return;
            }

            if (TraderPurse.ActiveFor(trader))
            {
                TraderPurse.Spend(trader, price);
            }

            // Read before the item is removed; the coins are added with the same cheated flag.
            bool cheated = inventory.ItemCheated(item.m_shared.m_name, -1, true);
            // For example, a stack of 5 reads as "5x" followed by the item's name.
            string soldName = item.m_stack > 1 ? item.m_stack.ToString() + "x" + item.m_shared.m_name : item.m_shared.m_name;

            // The icon is taken before removal, for the message.
            Sprite feedbackIcon = item.GetIcon();

            inventory.RemoveItem(item);

            ItemDrop coinDrop = owner.m_coinPrefab;
            // The whole stack is sold for one price, paid as a stack of `price` coins.
            inventory.AddItem(coinDrop.gameObject.name, price, coinDrop.m_itemData.m_quality, coinDrop.m_itemData.m_variant, 0L, "", cheated, false);

            owner.m_sellEffects.Create(owner.transform.position, Quaternion.identity, null, 1f);
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$msg_sold", soldName, price.ToString()),
                0, feedbackIcon);

            if (trader != null)
            {
                trader.OnSold();
            }

            // The list is rebuilt at once rather than on the next tick.
            Refresh();
        }
    }
}
