using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterTraders
{
    /// <summary>
    /// The store's item tooltip, after a *half-second* hold instead of the game's 1.5 s - and
    /// built from the game's own tooltip prefab, so it looks like every other tooltip.
    /// </summary>
    /// <remarks>
    /// One tooltip is shared by all rows. It is placed under the root canvas and never catches
    /// the pointer.
    /// </remarks>
    internal class SellTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private const float Delay = 0.5f;     // Seconds held before it shows.
        private const float Gap = 18f;        // Clear of the cursor, so rows don't catch it.

        /// <summary>
        /// The one tooltip shared by every row, the row it currently belongs to, and when it may
        /// show.
        /// </summary>
        private static GameObject tooltip;
        private static GameObject prefab;
        private static SellTooltip owner;
        private static float showAt;

        public string Topic;
        public ItemDrop.ItemData Item;
        public Transform Canvas;              // The root canvas the tooltip is placed under.

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Entering a row restarts the delay and hides the tooltip still showing for the
            // previous row.
            owner = this;
            showAt = Time.time + Delay;
            if (tooltip != null) tooltip.SetActive(false);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // The owner check keeps an exit that arrives after the next row's enter from hiding
            // that row's tooltip.
            if (owner == this) HideAll();
        }

        private void OnDisable()
        {
            // Covers a hovered row being destroyed by Refresh.
            if (owner == this) HideAll();
        }

        /// <summary>Hides the one shared tooltip and forgets the row it belonged to.</summary>
        internal static void HideAll()
        {
            owner = null;
            if (tooltip != null) tooltip.SetActive(false);
        }

        /// <summary>
        /// The game's tooltip prefab: the one on the store's list element, else the first
        /// found on any loaded UITooltip.
        /// </summary>
        private static GameObject Prefab()
        {
            // The prefab is cached once found. When none is found this returns null, and Follow
            // tries again next frame.
            if (prefab != null) return prefab;
            var store = StoreGui.instance;
            var hook = store != null && store.m_listElement != null ? store.m_listElement.GetComponent<UITooltip>() : null;
            if (hook != null && hook.m_tooltipPrefab != null) return prefab = hook.m_tooltipPrefab;
            foreach (var tip in Resources.FindObjectsOfTypeAll<UITooltip>())
                if (tip != null && tip.m_tooltipPrefab != null) return prefab = tip.m_tooltipPrefab;
            return null;
        }

        private static void SetText(string childName, string value)
        {
            var child = Utils.FindChild(tooltip.transform, childName);
            var text = child != null ? child.GetComponent<TMPro.TMP_Text>() : null;
            if (text != null) text.text = value ?? "";
        }

        /// <summary>
        /// Once a frame while the list is open: hides the tooltip when its row is gone, shows
        /// it once the pointer has been held for Delay, and keeps it beside the cursor and
        /// on screen.
        /// </summary>
        internal static void Follow()
        {
            if (owner == null) return;
            if (!owner.gameObject.activeInHierarchy) { HideAll(); return; }
            if (Time.time < showAt) return;
            var canvas = owner.Canvas != null ? owner.Canvas : owner.transform.root;
            // The tooltip is rebuilt when it is missing or sits under another canvas than its
            // row's.
            if (tooltip == null || tooltip.transform.parent != canvas)
            {
                var templ = Prefab();
                if (templ == null) return;
                if (tooltip != null) Object.Destroy(tooltip);
                tooltip = Object.Instantiate(templ, canvas);
                tooltip.name = "BetterTraders_Tooltip";
                // Never catches the pointer, so the rows beneath keep their clicks.
                var group = tooltip.GetComponent<CanvasGroup>();
                if (group == null) group = tooltip.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                group.interactable = false;
                foreach (var g in tooltip.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
                    g.raycastTarget = false;
                tooltip.SetActive(false);
            }
            // Texts are filled only when it turns visible, not every frame.
            if (!tooltip.activeSelf)
            {
                SetText("Topic", Localization.instance.Localize(owner.Topic));
                SetText("Text", owner.Item != null ? Localization.instance.Localize(owner.Item.GetTooltip()) : "");
                tooltip.SetActive(true);
                tooltip.transform.SetAsLastSibling();
            }
            // Start at the cursor, then shift by the first child's corners: up and to the left
            // of the cursor, flipped where that would leave the screen.
            var cursor = ZInput.pointerPosition;
            tooltip.transform.position = cursor;
            var mask = tooltip.transform.childCount > 0
                ? tooltip.transform.GetChild(0) as RectTransform : null;
            if (mask == null) return;
            var corners = new Vector3[4];
            mask.GetWorldCorners(corners);
            float tipWidth = corners[2].x - corners[1].x;
            float tipHeight = corners[1].y - corners[0].y;
            // corners[3] is the bottom-right, so the tip's bottom-right lands just up and left of
            // the cursor. Example: a cursor at (400, 300) with Gap 18 puts it at (382, 318).
            var delta = new Vector3(cursor.x - Gap - corners[3].x, cursor.y + Gap - corners[3].y, 0f);
            // Off the left edge, the left side moves to the cursor's right instead. Off the top,
            // the top-left moves just below the cursor.
            if (cursor.x - Gap - tipWidth < 0f) delta.x = cursor.x + Gap - corners[0].x;
            if (cursor.y + Gap + tipHeight > Screen.height) delta.y = cursor.y - Gap - corners[1].y;
            tooltip.transform.position += delta;
        }
    }
}
