using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTraders;

// The bits that touch Jatify UI. Fully optional, so if it isn't installed every
// piece of this behaves like it was never written.
static class JatifyCompat
{
    /// <summary>
    /// Looked up as a key in BepInEx's loaded plugin list, so it has to match the GUID that plugin
    /// registers with.
    /// </summary>
    internal const string Guid = "jatify.ui";

    // How far a stretched row's top and bottom children are pushed in.
    internal const float RowPadding = 12f;

    // Extra height a stretched row gets.
    internal const float RowExtraHeight = 24f;

    internal const float SellButtonDrop = 16f;

    // Extra width a stretched row gets.
    internal const float ExtraWidth = 60f;

    // Sorting order for anything drawn on top of Jatify's canvas.
    private const int SortingOrder = 30400;

    // How much the store window shrinks by once its Sell area is hidden.
    private const float SellAreaHeight = 76f;

    // Children anchored at or past these are pushed in by the row padding.
    private const float BottomAnchor = 0.01f;

    private const float TopAnchor = 0.99f;

    // Jatify's canvas, and its store window under it.
    private const string CanvasName = "JatifyUI";
    /// <summary>
    /// A slash path, so Find walks from the canvas down two levels to the window.
    /// </summary>
    private const string StoreWindowPath = "jatify-store/Window";

    private static bool itemTipLooked;
    private static MethodInfo itemTipFor;

    // The scale of Jatify's canvas relative to vanilla's, so anything moved
    // across keeps the size it was designed at.
    private static float scale = 1f;

    // The parts of the Sell area that were hidden, and the window they were hidden from.
    private static readonly List<GameObject> hiddenSell = new List<GameObject>();
    private static RectTransform shrunkWindow;
    private static float windowHeight;

    // Jatify's item-tip panel, used for the sell rows so they show the same
    // item details as Jatify's own tooltips.
    internal static bool UseItemTip(GameObject element, UITooltip tooltip, string name, ItemDrop.ItemData item)
    {
        // A row without an item keeps the plain tooltip.
        if (!Loaded || element == null || item == null) return false;
        // The lookup runs once. If the type or method isn't there, itemTipFor stays null and every
        // later call returns false without looking again.
        if (!itemTipLooked)
        {
            itemTipLooked = true;
            var type = AccessTools.TypeByName("Jatify.UI.ItemTip");
            itemTipFor = type != null ? AccessTools.Method(type, "For") : null;
        }

        if (itemTipFor == null) return false;
        try
        {
            if (tooltip == null || tooltip.m_tooltipPrefab == null) return false;
            // The tooltip gets the same text the old tooltip used, and Jatify's
            // item tip is told which item it is about.
            tooltip.Set(name, item.GetTooltip(), null, default);
            Func<ItemDrop.ItemData> itemFor = () => item;
            // The argument list has to match the signature of "For" in count and order. A mismatch
            // throws, and the catch below handles it.
            itemTipFor.Invoke(null, new object[] { tooltip, itemFor, -1, false, false, null });
            return true;
        }
        catch (Exception e)
        {
            BetterTradersPlugin.Log.LogWarning($"Couldn't use Jatify's item tooltip for the sell list: {e.Message}");
            // After one failure the item tip is turned off for the rest of the session, so a
            // broken call isn't retried and logged on every row.
            itemTipFor = null;
            return false;
        }
    }

    // Where our UI goes when Jatify is what's on the screen, or null.
    static Transform jatifyRoot;

    /// <summary>
    /// The canvas is found once and cached. GameObject.Find only finds active objects, and a
    /// destroyed canvas compares equal to null, so the lookup runs again until one is found.
    /// </summary>
    internal static Transform Host()
    {
        if (!Loaded) return null;
        if (jatifyRoot == null)
        {
            var canvas = GameObject.Find(CanvasName);
            jatifyRoot = canvas != null ? canvas.transform : null;
        }
        return jatifyRoot;
    }

    // Hides the Sell area at the bottom of Jatify's store window and closes the
    // window up from the bottom by its height.
    internal static void HideJatifySell()
    {
        var window = StoreWindow();
        // Returning early when this window is already shrunk keeps repeated calls from taking its
        // height down again.
        if (window == null || window == shrunkWindow) return;

        // Whatever was hidden last time is shown again first, so the window
        // height isn't taken down twice.
        ShowJatifySell();
        foreach (var name in new[] { "Sell", "SellLine" })
        {
            var t = window.Find(name);
            if (t == null || !t.gameObject.activeSelf) continue;
            t.gameObject.SetActive(false);
            hiddenSell.Add(t.gameObject);
        }
        // If nothing was hidden, shrunkWindow stays null and the height is left as it was.
        if (hiddenSell.Count == 0) return;

        shrunkWindow = window;
        windowHeight = window.sizeDelta.y;
        // The height is saved before shrinking, so a 500 high window becomes 424 and
        // ShowJatifySell puts back 500.
        window.sizeDelta = new Vector2(window.sizeDelta.x, windowHeight - SellAreaHeight);
    }

    internal static void ShowJatifySell()
    {
        foreach (var t in hiddenSell) if (t != null) t.SetActive(true);
        hiddenSell.Clear();
        if (shrunkWindow != null) shrunkWindow.sizeDelta = new Vector2(shrunkWindow.sizeDelta.x, windowHeight);
        shrunkWindow = null;
    }

    internal static void MoveToJatify(Transform panel, Transform original)
    {
        var host = Host();
        if (host == null || panel == null) return;

        var from = original != null ? original.GetComponentInParent<Canvas>() : null;
        var root = host.GetComponent<Canvas>();
        if (from != null) from = from.rootCanvas;
        // The ratio of the two root canvases' scale factors. For example, 2 over 1.6 gives 1.25. A
        // zero factor on Jatify's side falls back to 1 instead of dividing by it.
        scale = from != null && root != null && root.scaleFactor > 0f ? from.scaleFactor / root.scaleFactor : 1f;

        // The local layout is kept rather than the world position, and the scale is then set for
        // the new canvas.
        panel.SetParent(host, false);
        panel.localScale = Vector3.one * scale;
    }

    // For elements under the panel that also have a scale (the sell marks).
    internal static void MatchScale(Transform target)
    {
        // Only direct children of Jatify's canvas are rescaled, using the scale from the last
        // MoveToJatify.
        if (target != null && Host() != null && target.parent == jatifyRoot)
            target.localScale = Vector3.one * scale;
    }

    // Adds Jatify's row padding to a stretched row (see the constants above).
    internal static void PadRow(RectTransform row)
    {
        // For example, a 300 by 40 row becomes 360 by 64.
        row.sizeDelta = new Vector2(row.sizeDelta.x + ExtraWidth, row.sizeDelta.y + RowExtraHeight);

        foreach (Transform t in row)
        {
            // Children stretched vertically (different min and max) are skipped, and so are those
            // anchored between the two limits.
            if (!(t is RectTransform child) || child.anchorMin.y != child.anchorMax.y) continue;
            // Children anchored at the top move down, those at the bottom move up.
            if (child.anchorMin.y >= TopAnchor) child.anchoredPosition -= new Vector2(0f, RowPadding);
            else if (child.anchorMin.y <= BottomAnchor) child.anchoredPosition += new Vector2(0f, RowPadding);
        }
    }

    /// <summary>
    /// The answer is fixed on the first read. A check made before Jatify is in the plugin list
    /// stays false.
    /// </summary>
    internal static bool Loaded => loaded ??= Chainloader.PluginInfos.ContainsKey(Guid);
    static bool? loaded;

    internal static Type JatifyType(string name)
    {
        if (!Loaded || !Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return null;
        // Returns null rather than throwing when the type isn't in Jatify's assembly.
        return info.Instance.GetType().Assembly.GetType(name, throwOnError: false);
    }

    // Jatify's store window while it's open, or null.
    internal static RectTransform StoreWindow()
    {
        var host = Host();
        var window = host != null ? host.Find(StoreWindowPath) : null;
        if (window == null || !window.gameObject.activeInHierarchy) return null;
        return window as RectTransform;
    }

    // Puts this element above Jatify's canvas, so it shows on top of Jatify's
    // store window instead of hidden behind it. "Above" is how far to go past
    // the base layer, for things that have to go deeper on top.
    internal static void DrawOnTop(GameObject target, int above = 0)
    {
        // Inactive targets are left alone, so this has to be called after the element is shown.
        if (!Loaded || target == null || !target.activeInHierarchy) return;
        var canvas = target.GetComponent<Canvas>();
        if (canvas == null) canvas = target.AddComponent<Canvas>();
        // Without overrideSorting, a nested canvas draws in its parent's order and sortingOrder
        // has no effect.
        canvas.overrideSorting = true;
        canvas.sortingOrder = SortingOrder + above;

        // A Canvas alone only draws; without a raycaster, anything on top would
        // show up and then do nothing when clicked.
        if (target.GetComponent<GraphicRaycaster>() == null)
            target.AddComponent<GraphicRaycaster>();
    }
}
