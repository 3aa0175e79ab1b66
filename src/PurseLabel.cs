using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTraders;

// Shows the trader's own coin purse in the store window, as a copy of the
// store's coin widget, and keeps it updated while the window is open.
static class PurseLabel
{
    // Space between the title and the box.
    const float Gap = 14f;

    // How often it's allowed to re-read the trader's purse and move itself.
    // Cheap as that is, doing it every frame for a panel that rarely changes
    // isn't worth it.
    const float RefreshSeconds = 0.2f;

    // Space past the trader's own number, and the narrowest the whole widget
    // may get.
    const float NumberPadding = 12f;
    const float SmallestBoxWidth = 70f;

    // How much of the box's right edge the number keeps clear, and the
    // narrowest the number may get.
    const float NumberRightInset = 4f;
    const float SmallestNumberWidth = 10f;

    static RectTransform box;
    static TMP_Text number;
    static TMP_Text title;

    // The player's own coins widget in vanilla's window.
    static Transform playerCoins;

    /// <summary>
    /// Which kind of window the current box was built for. A change forces a rebuild.
    /// </summary>
    static bool jatify;
    /// <summary>
    /// Compared against unscaled time, so refreshing keeps going when the game's time scale is
    /// zero.
    /// </summary>
    static float next;

    internal static void Hide()
    {
        if (box != null) box.gameObject.SetActive(false);
    }

    internal static void Tick(StoreGui gui)
    {
        var player = Player.m_localPlayer;
        if (gui == null || player == null || !StoreGui.IsVisible() || !TraderPurse.ActiveFor(SellPanel.CurrentTrader(gui)))
        {
            Hide();
            return;
        }

        // Once it's up, there's nothing to re-read or re-position until the
        // timer says to look again.
        if (Time.unscaledTime < next && box != null && box.gameObject.activeSelf) return;
        next = Time.unscaledTime + RefreshSeconds;

        try
        {
            var jatifyNow = JatifyCompat.Loaded && JatifyCompat.StoreWindow() != null;
            if (box == null || number == null || title == null || jatify != jatifyNow)
            {
                // Rebuilt when it's missing or the window switched between
                // Jatify's and vanilla's.
                if (box != null) UnityEngine.Object.Destroy(box.gameObject);
                box = null;
                jatify = jatifyNow;
                // On a failed build, box stays null and the build is tried again after the next
                // RefreshSeconds.
                if (jatifyNow ? !BuildJatify() : !BuildVanilla(gui)) return;
            }

            box.gameObject.SetActive(true);
            // N0 adds digit grouping for the current culture, for example 12345 as "12,345".
            number.text = TraderPurse.Coins(SellPanel.CurrentTrader(gui)).ToString("N0");
            if (jatify) Fit();

            // Next to the Sell button when there is one, the way the player's
            // widget sits next to Buy.
            if (jatify || !PlaceUnderSell(gui)) PlaceAfter();
        }
        catch (Exception e)
        {
            BetterTradersPlugin.Log.LogWarning($"Showing the trader's coins failed: {e.Message}");
            Hide();
        }
    }

    // Jatify's window already has a coins widget, so the copy is made from that
    // and stays in the same window on Jatify's canvas.
    static bool BuildJatify()
    {
        var window = JatifyCompat.StoreWindow();
        var coins = window != null ? window.Find("Coins") : null;
        var title = window != null ? window.Find("Title") : null;
        if (coins == null || title == null) return false;

        var copy = UnityEngine.Object.Instantiate(coins.gameObject, window, false);
        copy.name = "bt-trader-coins";
        box = (RectTransform)copy.transform;
        var n = box.Find("N");
        number = n != null ? n.GetComponent<TMP_Text>() : null;
        PurseLabel.title = title.GetComponent<TMP_Text>();
        if (number == null || PurseLabel.title == null)
        {
            UnityEngine.Object.Destroy(copy);
            box = null;
            return false;
        }
        // Left aligned, so Fit can grow the box to the right of a fixed start.
        number.alignment = TextAlignmentOptions.MidlineLeft;

        // The copy takes no clicks or hovers away from what lies under it.
        foreach (var g in copy.GetComponentsInChildren<Graphic>(true))
            g.raycastTarget = false;
        return true;
    }

    static bool BuildVanilla(StoreGui gui)
    {
        if (gui.m_rootPanel == null || gui.m_coinText == null) return false;
        var root = gui.m_rootPanel.transform;

        // The store's header, matched by its text, or else the biggest text
        // outside the shop list and the buttons.
        var headerText = Localization.instance.Localize("$store_topic");
        TMP_Text title = null;
        foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (t == gui.m_coinText) continue;
            if (t.transform.IsChildOf(gui.m_listRoot)) continue;
            if (t.GetComponentInParent<Button>() != null) continue;
            // An exact header match wins and ends the search. Otherwise the largest font wins, and
            // on a tie the first one found is kept.
            if (string.Equals(t.text.Trim(), headerText, StringComparison.OrdinalIgnoreCase)) { title = t; break; }
            if (title == null || t.fontSize > title.fontSize) title = t;
        }
        if (title == null) return false;

        // The player's coin text together with its holder when that holder is
        // a widget of its own (no buttons, no other text, not the shop list),
        // else the text alone. The copy goes under the title's parent.
        var coinTransform = gui.m_coinText.transform;
        var home = coinTransform.parent;
        var row = home != null && home != root && !gui.m_listRoot.IsChildOf(home) &&
                  home.GetComponentsInChildren<Button>(true).Length == 0 &&
                  home.GetComponentsInChildren<TMP_Text>(true).Length == 1
            ? home
            : coinTransform;
        playerCoins = row;

        // World position is kept, so the copy starts where the original was until it is placed.
        var copy = UnityEngine.Object.Instantiate(row.gameObject, title.transform.parent, true);
        copy.name = "bt-trader-coins";
        // The copy doesn't localise itself or take gamepad hints.
        foreach (var loc in copy.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.DestroyImmediate(loc);
        foreach (var gp in copy.GetComponentsInChildren<UIGamePad>(true)) gp.enabled = false;
        box = (RectTransform)copy.transform;
        // When the holder was copied, the check above leaves exactly one text in it.
        number = copy.GetComponentInChildren<TMP_Text>(true);
        PurseLabel.title = title;
        if (number == null)
        {
            UnityEngine.Object.Destroy(copy);
            box = null;
            return false;
        }

        foreach (var g in copy.GetComponentsInChildren<Graphic>(true))
            g.raycastTarget = false;
        return true;
    }

    // The number at its natural width, so size it (and the box around it) to
    // that rather than the fixed width the copy came with.
    static void Fit()
    {
        var numberRect = number.rectTransform;
        var from = numberRect.anchorMin.x * box.rect.width + numberRect.offsetMin.x;
        var wanted = number.GetPreferredValues(number.text).x;
        // For example, the number starting 30 in with a preferred width of 50 gives 30 + 50 + 12 =
        // 92. Anything under 70 becomes 70.
        var width = Mathf.Max(from + wanted + NumberPadding, SmallestBoxWidth);

        box.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        numberRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(width - from - NumberRightInset, SmallestNumberWidth));
    }

    // Places the box at the same offset from the Sell button as the player's
    // coins have from the Buy button.
    static bool PlaceUnderSell(StoreGui gui)
    {
        if (playerCoins == null || gui.m_buyButton == null) return false;

        var sellButton = SellPanel.VisibleSellButton;
        // Falls back to the vanilla Sell button, but only while it's actually on screen.
        if (sellButton == null && gui.m_sellButton != null && gui.m_sellButton.gameObject.activeInHierarchy)
            sellButton = gui.m_sellButton.transform;
        if (sellButton == null) return false;

        // Kept with the button it's placed against.
        if (box.parent != sellButton.parent) box.SetParent(sellButton.parent, true);
        // Last sibling, so it draws over the other children under the same parent.
        box.SetAsLastSibling();

        // A world-space offset. Coins at (100, 50) and Buy at (80, 50) put the box 20 to the right
        // of Sell.
        var offset = playerCoins.position - gui.m_buyButton.transform.position;
        box.position = sellButton.position + offset;
        return true;
    }

    // The fallback when there's no Sell button to place against: just after
    // the title's last rendered character, at the title's own height.
    static void PlaceAfter()
    {
        if (!jatify && box.parent != title.transform.parent) box.SetParent(title.transform.parent, true);

        // Rebuilds the mesh so textBounds matches the current text in this frame.
        title.ForceMeshUpdate();
        var bounds = title.textBounds;
        // Empty text has zero-size bounds, so the title rect's left edge and centre are used
        // instead.
        var rightEdge = bounds.size.x > 0f ? bounds.max.x : title.rectTransform.rect.xMin;
        var localY = bounds.size.y > 0f ? bounds.center.y : title.rectTransform.rect.center.y;
        var anchor = title.rectTransform.TransformPoint(new Vector3(rightEdge, localY, 0f));

        // The box's left edge a gap past the title, centred on the title's text.
        var scale = box.lossyScale;
        var own = box.rect;
        // Gap is given in the title's local units and converted to world space through its
        // transform.
        var gap = title.rectTransform.TransformVector(new Vector3(Gap, 0f, 0f));
        box.position = new Vector3(
            anchor.x + gap.x - own.xMin * scale.x,
            anchor.y - own.center.y * scale.y,
            box.position.z);
    }
}
