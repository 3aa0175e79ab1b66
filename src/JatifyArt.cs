using UnityEngine;
using UnityEngine.UI;

namespace BetterTraders
{
    /// <summary>
    /// The passes that follow each glass pass in JatifyStyle on the same element. Nothing gives
    /// them any work yet, so each is empty and safe to call whether Jatify is there or not.
    /// </summary>
    internal static class JatifyArt
    {
        // The outer panel's frame reaches half a 12-unit corner knot past the panel's edge.
        internal const float FrameSpread = 6f;

        internal static void AfterSkin(GameObject root)
        {
        }

        internal static void AfterRow(GameObject row)
        {
        }

        internal static void AfterTooltip(GameObject tooltip)
        {
        }

        internal static void AfterPanel(Image image, bool outer)
        {
        }

        internal static void AfterButton(Button button, Image image)
        {
        }
    }
}
