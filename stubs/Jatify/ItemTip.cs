// Stand-in for Jatify UI's item tip: put on a tooltip, it fills the tooltip's text from the item when shown.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Jatify.UI
{
    public class ItemTip : MonoBehaviour, IPointerEnterHandler
    {
        private UITooltip tooltip;
        private Func<ItemDrop.ItemData> item;

        public static ItemTip For(UITooltip tooltip, Func<ItemDrop.ItemData> item, int quality, bool crafting, bool appending, object extra)
        {
            var tip = tooltip.GetComponent<ItemTip>();
            if (tip == null)
            {
                tip = tooltip.gameObject.AddComponent<ItemTip>();
            }
            tip.tooltip = tooltip;
            tip.item = item;
            return tip;
        }

        // The tooltip shows when the pointer enters its object.
        public void OnPointerEnter(PointerEventData eventData)
        {
            var shown = item();
            if (shown != null)
            {
                tooltip.m_text = shown.GetTooltip();
            }
        }
    }
}
