using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterTraders
{
    // The full item tooltip for the sell list: hover over an entry and, after a
    // short delay, its stats appear in the game's own tooltip prefab, with the
    // flavor line SellableTooltipPatch adds.
    internal class SellTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Seconds the pointer must rest on a row before the tooltip shows.
        /// </summary>
        private const float Delay = 0.5f;
        /// <summary>
        /// Gap in screen units between the cursor and the tooltip's nearest corner.
        /// </summary>
        private const float Gap = 18f;

        /// <summary>
        /// One tooltip is shared by every row; owner is the row it currently belongs to.
        /// </summary>
        private static GameObject tooltip;
        private static GameObject prefab;
        private static SellTooltip owner;
        private static float showAt;

        public string Topic;
        public ItemDrop.ItemData Item;
        public Transform Canvas; // where the tooltip is placed; the row's root when unset

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Moving onto another row restarts the delay and hides the tooltip, so its text is
            // refilled for the new row when it shows again.
            owner = this;
            showAt = Time.time + Delay;
            if (tooltip != null) tooltip.SetActive(false);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // A late exit from the previous row can't hide the tooltip the new owner is waiting
            // for.
            if (owner == this) HideAll();
        }

        private void OnDisable()
        {
            if (owner == this) HideAll();
        }

        internal static void HideAll()
        {
            owner = null;
            if (tooltip != null) tooltip.SetActive(false);
        }

        // The prefab the game's tooltips are made from, borrowed off the store's
        // list element, else off any UITooltip loaded.
        private static GameObject Prefab()
        {
            // Cached after the first successful lookup; a failed lookup is retried on the next
            // call.
            if (prefab != null) return prefab;

            var store = StoreGui.instance;
            var source = store != null && store.m_listElement != null
                ? store.m_listElement.GetComponent<UITooltip>()
                : null;
            if (source != null && source.m_tooltipPrefab != null) return prefab = source.m_tooltipPrefab;

            foreach (var candidate in Resources.FindObjectsOfTypeAll<UITooltip>())
                if (candidate != null && candidate.m_tooltipPrefab != null) return prefab = candidate.m_tooltipPrefab;
            return null;
        }

        private static void SetText(string childName, string value)
        {
            var child = Utils.FindChild(tooltip.transform, childName, Utils.IterativeSearchType.DepthFirst);
            var text = child != null ? child.GetComponent<TMP_Text>() : null;
            if (text != null) text.text = value ?? "";
        }

        /// <summary>
        /// Does nothing until the owner's delay has passed. After that it fills the tooltip once
        /// and re-anchors it on every call.
        /// </summary>
        internal static void Follow()
        {
            if (owner == null) return;
            if (!owner.gameObject.activeInHierarchy)
            {
                HideAll();
                return;
            }

            if (Time.time < showAt) return;

            // Under the owner's canvas, or the row's root canvas.
            Transform parent = owner.Canvas != null ? owner.Canvas : owner.transform.root;
            // Rebuilt when the target parent changes, so the tooltip always lives under the
            // hovered row's canvas.
            if (tooltip == null || tooltip.transform.parent != parent)
            {
                GameObject tooltipPrefab = Prefab();
                if (tooltipPrefab == null) return;
                if (tooltip != null) Object.Destroy(tooltip);
                tooltip = Object.Instantiate(tooltipPrefab, parent);
                tooltip.name = "BetterTraders_Tooltip";
                JatifyStyle.SkinTooltip(tooltip);
                // The tooltip must never catch the pointer.
                var group = tooltip.GetComponent<CanvasGroup>();
                if (group == null) group = tooltip.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                group.interactable = false;
                // Nor any graphic inside it.
                foreach (var graphic in tooltip.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
                    graphic.raycastTarget = false;

                // Left inactive so the block below fills its text before first showing it.
                tooltip.SetActive(false);
            }

            // Text is written only when showing, not on every call.
            if (!tooltip.activeSelf)
            {
                SetText("Topic", Localization.instance.Localize(owner.Topic));
                SetText("Text", owner.Item != null ? Localization.instance.Localize(owner.Item.GetTooltip()) : "");
                tooltip.SetActive(true);
                tooltip.transform.SetAsLastSibling(); // over the row under the cursor
                JatifyCompat.DrawOnTop(tooltip, 1);
                JatifyCompat.MatchScale(tooltip.transform);
            }

            Vector3 mouseAt = ZInput.pointerPosition;
            tooltip.transform.position = mouseAt; // anchors at the cursor, as the game's do
            var rect = tooltip.transform.childCount > 0
                ? tooltip.transform.GetChild(0) as RectTransform
                : null;
            if (rect == null) return;

            // Unity orders corners bottom-left, top-left, top-right, bottom-right.
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            float width = corners[2].x - corners[1].x;
            float height = corners[1].y - corners[0].y;
            // By default the bottom-right corner sits Gap left of and Gap above the cursor. With
            // the cursor at (100, 500) and width 300, 100 - 18 - 300 < 0, so the tooltip flips to
            // start at x = 118 on the right. If its top would pass the screen height, it drops
            // below the cursor instead.
            var shift = new Vector3(mouseAt.x - Gap - corners[3].x, mouseAt.y + Gap - corners[3].y, 0f);
            if (mouseAt.x - Gap - width < 0f) shift.x = mouseAt.x + Gap - corners[0].x;
            if (mouseAt.y + Gap + height > Screen.height) shift.y = mouseAt.y - Gap - corners[1].y;
            tooltip.transform.position += shift;
        }
    }
}
