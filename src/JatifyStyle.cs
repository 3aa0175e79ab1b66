/*
 * Restyles finished UI built by this mod (dialogs, list rows and tooltips) with the theme colours,
 * fonts and bordered boxes of the Jatify UI mod, reaching it only through reflection set up once
 * by Init. Each internal Skin entry point runs a glass pass that returns early unless Available,
 * then hands the same object to JatifyArt. The glass passes walk the hierarchy, clear the object's
 * own images and lay a card from Jatify's Box behind them, retint buttons and recolour labels. A
 * shared set of marked objects lets the passes run again on the same UI without restyling anything
 * twice. The three top-level glass passes catch their exceptions, and only the first one in a
 * session is logged.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterTraders
{
    /// <summary>
    /// Skins our dialogs, rows and tooltips with Jatify UI's "glass" look, but only when that mod
    /// is installed. Jatify is reached through reflection alone, so this mod stands on its own and
    /// this only adds the look.
    /// </summary>
    internal static class JatifyStyle
    {
        internal const bool SelfStyled = true;

        /// <summary>
        /// Plugin id looked up in BepInEx's Chainloader; Jatify's types are searched only when a
        /// plugin with this id is loaded.
        /// </summary>
        private const string Guid = "jatify.ui";
        private const string Marker = "JatifyCard"; // our borders carry this name so they are never restyled or added twice

        /// <summary>The name of a leftover border copy, which is never marked as restyled.</summary>
        private const string LegacyCopyName = "jatify-text";
        private const float DefaultRadius = 12f; // dialogs
        private const float CardRadius = 9f; // rows, buttons, inner panels
        /// <summary>
        /// Vertical gap in pixels left above and below row and selected-row cards, so stacked rows
        /// don't touch.
        /// </summary>
        private const float CardInset = 2f;
        /// <summary>
        /// Size passed to Jatify's Corners for the outer panel's knots.
        /// </summary>
        private const int CornerKnotSize = 12;

        /// <summary>
        /// Set on the first Init call, before any lookup, so a failed or absent hook is never
        /// retried during the session.
        /// </summary>
        private static bool tried;
        private static bool available;
        /// <summary>
        /// Reflection handles filled by Init: the static plugin instance, its ThemeData property,
        /// and the Box and Corners methods; any of them may stay null when Jatify's layout differs.
        /// </summary>
        private static System.Reflection.FieldInfo pluginInstance;
        private static System.Reflection.PropertyInfo themeData;
        private static System.Reflection.MethodInfo box;
        private static System.Reflection.MethodInfo corners;

        /// <summary>
        /// Static font members read when a pass starts; a null handle or a read that throws leaves
        /// the existing font in place.
        /// </summary>
        private static System.Reflection.FieldInfo fontMedium, fontBold;
        private static System.Reflection.PropertyInfo fontNorse;

        /// <summary>
        /// True only after Init found the required handles and the theme object exists; the theme
        /// is rechecked on every read because it can still be null before Jatify has built it.
        /// </summary>
        internal static bool Available
        {
            get
            {
                Init();
                return available && Theme() != null;
            }
        }

        private static void Init()
        {
            if (tried)
                return;
            tried = true;

            // Only hook in when Jatify is loaded; its ThemeData stays null until it has been built.
            if (!Chainloader.PluginInfos.ContainsKey(Guid))
                return;

            try
            {
                // Types are resolved by name string, so the mod compiles and loads without Jatify;
                // without Plugin or Kit nothing is hooked and available stays false.
                var plugin = AccessTools.TypeByName("Jatify.UI.Plugin");
                var kit = AccessTools.TypeByName("Jatify.UI.Kit");
                var knots = AccessTools.TypeByName("Jatify.UI.Knots");
                var fonts = AccessTools.TypeByName("Jatify.UI.Fonts");
                if (plugin == null || kit == null)
                    return;
                pluginInstance = AccessTools.Field(plugin, "Instance");
                themeData = AccessTools.Property(plugin, "ThemeData");
                // Jatify's bordered box: a line image with a fill image inside.
                box = AccessTools.Method(kit, "Box", new[] { typeof(Transform), typeof(string), typeof(Color), typeof(Color), typeof(float) });
                // Jatify's corner knots, put on our outer border.
                corners = knots != null ? AccessTools.Method(knots, "Corners", new[] { typeof(Image), typeof(Image), typeof(int), typeof(Color), typeof(Transform) }) : null;
                if (fonts != null)
                {
                    fontMedium = AccessTools.Field(fonts, "Medium");
                    fontBold = AccessTools.Field(fonts, "Bold");
                    fontNorse = AccessTools.Property(fonts, "Norse");
                }
                // Corners and the fonts are optional extras; only the instance, the theme property
                // and Box are required for the glass look.
                available = pluginInstance != null && themeData != null && box != null;
                if (!available)
                    BetterTradersPlugin.Log.LogWarning("Jatify UI was found but its layout has changed; keeping the normal look.");
            }
            catch (Exception e)
            {
                available = false;
                BetterTradersPlugin.Log.LogWarning("Couldn't hook into Jatify UI, keeping the normal look: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the static Instance field, then ThemeData on it; returns null until Init has found
        /// the instance field, or while the instance itself is null.
        /// </summary>
        private static object Theme()
        {
            object plugin = pluginInstance != null ? pluginInstance.GetValue(null) : null;
            if (plugin == null)
                return null;
            return themeData.GetValue(plugin, null);
        }

        /// <summary>A colour out of the active theme by its field name, or the fallback when it is missing or unreadable.</summary>
        internal static Color Colour(string name, Color fallback)
        {
            object theme = Theme();
            if (theme == null)
                return fallback;
            // Theme colours are string fields looked up by name on every call; a field of any
            // other type reads as null and gives the fallback.
            var field = AccessTools.Field(theme.GetType(), name);
            string html = field != null ? field.GetValue(theme) as string : null;
            if (string.IsNullOrEmpty(html))
                return fallback;
            // A leading '#' is added when absent, so 22d67d parses the same as #22d67d; anything
            // TryParseHtmlString rejects gives the fallback.
            if (!ColorUtility.TryParseHtmlString(html.StartsWith("#") ? html : "#" + html, out var color))
                return fallback;
            return color;
        }

        /// <summary>
        /// The theme's radius field is used only when it holds a float; a missing field, a null
        /// theme or any other type gives the 12 px dialog default.
        /// </summary>
        private static float Radius()
        {
            object theme = Theme();
            object field = theme != null ? AccessTools.Field(theme.GetType(), "radius")?.GetValue(theme) : null;
            return field is float ? (float)field : DefaultRadius;
        }

        /// <summary>
        /// Reads a static font field, treating a missing handle, a non-font value or a failing read
        /// as no font, so callers keep the label's current font.
        /// </summary>
        private static TMP_FontAsset Font(System.Reflection.FieldInfo field)
        {
            try { return field != null ? field.GetValue(null) as TMP_FontAsset : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Same as Font, but for the Norse property, which the dialog title uses.
        /// </summary>
        private static TMP_FontAsset TitleFont()
        {
            try { return fontNorse != null ? fontNorse.GetValue(null, null) as TMP_FontAsset : null; }
            catch (Exception) { return null; }
        }

        /// <summary>Puts a Jatify box behind the parent's content, stretched over it and ignored by layout and raycasts.</summary>
        private static bool Card(Transform parent, Color fill, Color line, float radius, out Image lineImage, out Image fillImage)
        {
            lineImage = null;
            fillImage = null;
            // Passes Marker as Box's name argument; IsOurs and GlassRow's Find rely on the created
            // border carrying that name.
            object pair = box.Invoke(null, new object[] { parent, Marker, fill, line, radius });
            if (pair == null)
                return false;
            // Box's result is read through its Item1 (line) and Item2 (fill) fields because the
            // tuple type is known only at run time; with no line image, no card counts as made.
            lineImage = AccessTools.Field(pair.GetType(), "Item1")?.GetValue(pair) as Image;
            fillImage = AccessTools.Field(pair.GetType(), "Item2")?.GetValue(pair) as Image;
            if (lineImage == null)
                return false;
            // ignoreLayout stops any layout group on the parent from sizing or ordering the card
            // like content.
            var layout = lineImage.GetComponent<LayoutElement>();
            if (layout == null)
                layout = lineImage.gameObject.AddComponent<LayoutElement>();
            layout.ignoreLayout = true;
            var rect = lineImage.rectTransform;
            // Anchors from 0 to 1 with zero offsets stretch the card exactly over the parent;
            // callers may then shrink it by changing the offsets.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = CentrePivot;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            // The first sibling draws first in UI order, so the card sits behind the parent's
            // other children.
            rect.SetAsFirstSibling();
            // Cards let clicks pass to the parent's own graphics; GlassRow turns this back on when
            // a row has no image of its own.
            lineImage.raycastTarget = false;
            if (fillImage != null)
                fillImage.raycastTarget = false;
            return true;
        }

        /// <summary>Vivid colours keep theirs; any other colour takes the theme colour, keeping its own alpha.</summary>
        private static Color Recolor(Color current, Color theme)
        {
            // Hue is ignored; only saturation and brightness decide. A red label (0.9, 0.2, 0.2)
            // has saturation 0.78 and value 0.9, both above the limits, so it stays red; a grey
            // (0.5, 0.5, 0.5, 0.8) has saturation 0 and becomes the theme colour with alpha 0.8.
            Color.RGBToHSV(current, out _, out float saturation, out float value);
            if (saturation > VividSaturation && value > VividBrightness)
                return current;
            theme.a = current.a;
            return theme;
        }

        /// <summary>
        /// Both limits must be exceeded for a colour to count as vivid; dark or washed-out colours
        /// are retinted.
        /// </summary>
        private const float VividSaturation = 0.35f;
        private const float VividBrightness = 0.3f;

        /// <summary>
        /// Once the set holds more than this many entries, each Mark call first removes destroyed
        /// objects before adding.
        /// </summary>
        private const int MostTrackedStyles = 4096;

        /// <summary>Marks a target as restyled and says whether it was new; a leftover border copy is never marked. Destroyed entries are dropped once the record grows large.</summary>
        private static bool Mark(UnityEngine.Object target)
        {
            var component = target as Component;
            if (component != null && component.name == LegacyCopyName)
                return false;
            // Unity's == reports destroyed objects as null, so this sweep drops entries whose UI
            // is gone; while more than 4096 live entries remain, it runs on every call.
            if (styled.Count > MostTrackedStyles)
                styled.RemoveWhere(o => o == null);
            // HashSet.Add returns false for a repeat, which is what makes every pass skip objects
            // it has already handled.
            return styled.Add(target);
        }

        private static bool IsOurs(Transform transform)
        {
            // Walks up to the scene root, so anything inside a card (its line, fill or knots) is
            // left alone, not only the card itself.
            for (var current = transform; current != null; current = current.parent)
                if (current.name == Marker)
                    return true;
            return false;
        }

        /// <summary>Whether a name looks like a panel's backdrop.</summary>
        private static bool IsBackground(string name)
        {
            // Matching is by substring on the lowercased name: ItemListBg matches through "list",
            // while "bg" counts only at the end, so BgIcon does not match.
            string lower = name.ToLowerInvariant();
            return lower.Contains("bkg") || lower.Contains("background") || lower.Contains("darken") || lower.Contains("frame")
                || lower.EndsWith("bg") || lower.Contains("panel") || lower.Contains("list");
        }

        /// <summary>Restyles a finished dialog in whichever look is active, and swallows its own failures, so the dialog keeps working because of us.</summary>
        internal static void Skin(GameObject root, RectTransform outer = null)
        {
            // The glass pass runs first, and JatifyArt.AfterSkin is called after it even when the
            // glass pass returned early.
            GlassSkin(root, outer);
            JatifyArt.AfterSkin(root);
        }

        private static void GlassSkin(GameObject root, RectTransform outer)
        {
            if (root == null || !Available)
                return;
            try
            {
                // The theme's text colour is the target for every recoloured label in the dialog.
                var theme = Colour("text", Color.white);
                foreach (var image in root.GetComponentsInChildren<Image>(true))
                {
                    if (image == null || IsOurs(image.transform))
                        continue;
                    // Every image reached here is marked even when none of the branches below
                    // applies, so a later Skin of the same root leaves it untouched.
                    if (!Mark(image))
                        continue;

                    // Branches are tried in order: a button's target graphic, then the root or the
                    // given outer rect as the glass panel, then "selected" images, then backdrops
                    // outside any button, which keeps button innards out of panel styling.
                    var button = image.GetComponent<Button>();
                    if (button != null && button.targetGraphic == image)
                        StyleButton(button, image);
                    else if (image.gameObject == root || (outer != null && image.rectTransform == outer))
                        StylePanel(image, outer: true);
                    else if (image.name.ToLowerInvariant().Contains("selected"))
                        image.color = Colour("accentSoft", image.color);
                    else if (IsBackground(image.name) && image.GetComponentInParent<Button>() == null)
                        StylePanel(image, outer: false);
                }

                var medium = Font(fontMedium);
                var bold = Font(fontBold);
                var title = TitleFont();
                TMP_Text titleLabel = null;
                foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (!Mark(text))
                        continue;
                    // Only buttons within this dialog count; a label inside one gets the bold font
                    // and near-black text to stand on the accent card.
                    var parentButton = text.GetComponentInParent<Button>();
                    if (parentButton != null && parentButton.transform.IsChildOf(root.transform))
                    {
                        if (bold != null)
                            text.font = bold;
                        text.color = DarkText;
                        continue;
                    }
                    if (medium != null)
                        text.font = medium;
                    text.color = Recolor(text.color, theme);
                    // Strict > keeps the first of equally sized labels as the title; only labels
                    // newly marked in this call compete, so a repeat call picks no new title.
                    if (titleLabel == null || text.fontSize > titleLabel.fontSize)
                        titleLabel = text;
                }

                // The largest label outside a button is the title.
                if (titleLabel != null)
                {
                    if (title != null)
                        titleLabel.font = title;
                    // The title takes the theme colour outright, even when Recolor kept a vivid
                    // colour for it.
                    titleLabel.color = theme;
                }

                // Legacy Text labels get colours only, and their fonts stay as they are; here any
                // Button ancestor counts, not only one inside the dialog.
                foreach (var text in root.GetComponentsInChildren<Text>(true))
                {
                    if (!Mark(text))
                        continue;
                    text.color = text.GetComponentInParent<Button>() != null ? DarkText : Recolor(text.color, theme);
                }
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        /// <summary>Styling failures are logged once per session.</summary>
        private static bool warned;

        /// <summary>
        /// Logs the full exception, stack trace included, for the first failure of any pass; later
        /// failures stay silent.
        /// </summary>
        private static void Warn(Exception e)
        {
            if (warned)
                return;
            warned = true;
            BetterTradersPlugin.Log.LogWarning("Jatify styling failed: " + e);
        }

        /// <summary>A list row: its own image goes clear and a Jatify card takes its place.</summary>
        internal static void SkinRow(GameObject row)
        {
            // JatifyArt.AfterRow runs after the glass pass whatever its outcome.
            GlassRow(row);
            JatifyArt.AfterRow(row);
        }

        private static void GlassRow(GameObject row)
        {
            if (row == null || !Available)
                return;
            try
            {
                // An existing child named Marker means a card was already added, so the row's own
                // image and card are not touched again.
                var ours = row.transform.Find(Marker);
                var self = row.GetComponent<Image>();
                // When there is an image, Mark both checks and records it, so the card is added
                // once per row image.
                if (ours == null && (self == null || Mark(self)))
                {
                    if (self != null)
                    {
                        self.color = Color.clear;
                        self.raycastTarget = true; // the clear image still takes the clicks
                    }
                    // Rows use the theme's raised fill and line2 border with the 9 px card radius.
                    if (Card(row.transform, Colour("raised", Color.gray), Colour("line2", Color.white), CardRadius, out var line, out var fill))
                    {
                        var rect = line.rectTransform;
                        // The offsets pull the card in by 2 px at the bottom and top, so
                        // neighbouring rows show a gap.
                        rect.offsetMin = new Vector2(0f, CardInset);
                        rect.offsetMax = new Vector2(0f, -CardInset);
                        if (self == null)
                            line.raycastTarget = true; // the card takes the clicks instead
                        var button = row.GetComponent<Button>();
                        if (button != null && fill != null)
                        {
                            // The card's fill becomes the tinted graphic; ColorTint multiplies it
                            // by these colours, so idle rows show at 85 % and hovered or selected
                            // rows at the full fill colour.
                            button.targetGraphic = fill;
                            button.transition = Selectable.Transition.ColorTint;
                            var colors = button.colors;
                            colors.normalColor = RowNormalTint;
                            colors.highlightedColor = Color.white;
                            colors.selectedColor = Color.white;
                            colors.pressedColor = RowPressedTint;
                            colors.disabledColor = RowDisabledTint;
                            button.colors = colors;
                        }
                    }
                }

                // Turns off Jatify's label recolouring inside the row before the labels are
                // recoloured below.
                QuietTextColour(row);

                // The chosen row gets an accent card of its own.
                foreach (var image in row.GetComponentsInChildren<Image>(true))
                {
                    // self is skipped because the block above has already handled it, or a card
                    // already exists for it.
                    if (image == self || IsOurs(image.transform) || !Mark(image))
                        continue;
                    // A selected marker loses its colour to an accent-soft card with an accent
                    // border, inset like the row card; other backdrops are cleared only when they
                    // are direct children of the row, so deeper images keep their colour.
                    string name = image.name.ToLowerInvariant();
                    if (name.Contains("selected"))
                    {
                        image.color = Color.clear;
                        if (Card(image.transform, Colour("accentSoft", AccentSoftFallback), Colour("accent", AccentFallback), CardRadius, out var inset, out _))
                        {
                            inset.rectTransform.offsetMin = new Vector2(0f, CardInset);
                            inset.rectTransform.offsetMax = new Vector2(0f, -CardInset);
                        }
                    }
                    else if (IsBackground(image.name) && image.transform.parent == row.transform)
                        image.color = Color.clear;
                }

                var theme = Colour("text", Color.white);
                var medium = Font(fontMedium);
                // Row labels take the medium font and a theme-based recolour; unlike in dialogs,
                // labels on a row's button are not made dark.
                foreach (var text in row.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (!Mark(text))
                        continue;
                    if (medium != null)
                        text.font = medium;
                    text.fontStyle &= ~FontStyles.Bold; // list rows read at Medium
                    text.color = Recolor(text.color, theme);
                }
                foreach (var text in row.GetComponentsInChildren<Text>(true))
                    if (Mark(text))
                        text.color = Recolor(text.color, theme);
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }


        internal static void SkinTooltip(GameObject tooltip)
        {
            // JatifyArt.AfterTooltip runs after the glass pass whatever its outcome.
            GlassTooltip(tooltip);
            JatifyArt.AfterTooltip(tooltip);
        }

        private static void GlassTooltip(GameObject tooltip)
        {
            if (tooltip == null || !Available)
                return;
            try
            {
                // The tooltip's first backdrop takes Jatify's glass look; later backdrops go clear.
                bool first = true;
                foreach (var image in tooltip.GetComponentsInChildren<Image>(true))
                {
                    // Images without a sprite and images carrying a Mask are left alone; the first
                    // remaining image, in the depth-first order of GetComponentsInChildren, counts
                    // as the backdrop.
                    if (image == null || IsOurs(image.transform) || image.sprite == null || image.GetComponent<Mask>() != null)
                        continue;
                    if (!Mark(image))
                        continue;
                    // first flips only for a newly marked image, so a repeat call with every image
                    // already marked adds no second card.
                    if (first)
                    {
                        first = false;
                        image.color = Color.clear;
                        // The tooltip card uses the theme's dialog radius, not the row radius.
                        Card(image.transform, Colour("glass", GlassFallback), Colour("glassLine", GlassLineFallback), Radius(), out _, out _);
                    }
                    else if (IsBackground(image.sprite.name) || IsBackground(image.name))
                        image.color = Color.clear;
                }

                // The topic takes the bold font and the text colour, the rest the medium font and the dim colour.
                var medium = Font(fontMedium);
                var bold = Font(fontBold);
                Color text = Colour("text", Color.white);
                Color dim = Colour("dim", DimFallback);
                foreach (var label in tooltip.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (!Mark(label))
                        continue;
                    // Only a label named exactly Topic is treated as the heading; every other
                    // label is body text.
                    bool topic = label.name == "Topic";
                    var font = topic ? bold : medium;
                    if (font != null)
                        label.font = font;
                    // Auto-sizing is turned off so the fixed sizes set next are kept: 16 for the
                    // topic and 12.5 for the rest.
                    label.enableAutoSizing = false;
                    label.fontSize = topic ? TooltipTopicSize : TooltipTextSize;
                    label.color = topic ? text : dim;
                }
            }
            catch (Exception e)
            {
                Warn(e);
            }
        }

        private const float TooltipTopicSize = 16f;
        private const float TooltipTextSize = 12.5f;

        /// <summary>Disables Jatify's ButtonTextColor components inside the target, so they do not repaint the label colours set here.</summary>
        private static void QuietTextColour(GameObject target)
        {
            // Matches by type name string, so no compile-time reference to Jatify is needed;
            // inactive children are included.
            foreach (var component in target.GetComponentsInChildren<Component>(true))
                if (component is Behaviour behaviour && component.GetType().Name == "ButtonTextColor")
                    behaviour.enabled = false;
        }

        private static void StylePanel(Image image, bool outer)
        {
            // JatifyArt.AfterPanel runs after the glass pass whatever its outcome.
            GlassPanel(image, outer);
            JatifyArt.AfterPanel(image, outer);
        }

        /// <summary>A panel's own image goes clear behind a Jatify card; the outer panel takes the glass colours and corner knots.</summary>
        private static void GlassPanel(Image image, bool outer)
        {
            image.color = Color.clear;
            // The outer panel uses the glass colours and the theme radius; inner panels use
            // raised2 and line2 with the 9 px card radius.
            var fill = outer ? Colour("glass", GlassFallback) : Colour("raised2", RaisedFallback);
            var line = outer ? Colour("glassLine", GlassLineFallback) : Colour("line2", LineFallback);
            if (!Card(image.transform, fill, line, outer ? Radius() : CardRadius, out var lineImage, out var fillImage))
                return;
            // Knots need Corners, the outer flag and a fill image; a failing Corners call leaves
            // the plain card in place.
            if (outer && corners != null && fillImage != null)
            {
                try
                {
                    // Arguments are the line, the fill, knot size 12 and the accent colour, with
                    // null for the final Transform argument.
                    corners.Invoke(null, new object[] { lineImage, fillImage, CornerKnotSize, Colour("accent", Color.green), null });
                }
                catch (Exception)
                {
                    // the corners are decoration only
                }
            }
        }

        private static void StyleButton(Button button, Image image)
        {
            // JatifyArt.AfterButton runs after the glass pass whatever its outcome.
            GlassStyleButton(button, image);
            JatifyArt.AfterButton(button, image);
        }

        /// <summary>A button becomes an accent card that tints on hover and press.</summary>
        private static void GlassStyleButton(Button button, Image image)
        {
            image.color = Color.clear;
            var accent = Colour("accent", AccentFallback);
            // Fill and border are both the accent colour, so the button reads as one solid card.
            if (!Card(image.transform, accent, accent, CardRadius, out _, out var fill) || fill == null)
                return;
            // The fill becomes the tinted graphic, and Jatify's label recolouring is disabled so
            // the dark label colour set by GlassSkin stays.
            button.targetGraphic = fill;
            button.transition = Selectable.Transition.ColorTint;
            QuietTextColour(button.gameObject);
            var colors = button.colors;
            colors.normalColor = ButtonNormalTint;
            colors.highlightedColor = Color.white;
            // Selected matches normal, so a button that keeps focus after a click looks like an
            // idle one; only hover shows the full accent.
            colors.selectedColor = ButtonNormalTint;
            colors.pressedColor = ButtonPressedTint;
            colors.disabledColor = ButtonDisabledTint;
            button.colors = colors;
        }

        // Used when a theme colour is missing.
        private static readonly Color GlassFallback = new Color(0.08f, 0.08f, 0.09f, 0.92f);
        private static readonly Color GlassLineFallback = new Color(1f, 1f, 1f, 0.15f);
        private static readonly Color RaisedFallback = new Color(0.17f, 0.17f, 0.20f, 0.9f);
        private static readonly Color LineFallback = new Color(1f, 1f, 1f, 0.16f);
        private static readonly Color AccentFallback = new Color(0.13f, 0.84f, 0.49f, 1f);
        private static readonly Color AccentSoftFallback = new Color(0.13f, 0.84f, 0.49f, 0.14f);
        private static readonly Color DimFallback = new Color(0.7f, 0.7f, 0.73f);

        /// <summary>
        /// Multipliers for ColorTint on row and button fills; values below 1 darken the fill, so
        /// 0.85 shows the raised colour at 85 % brightness.
        /// </summary>
        private static readonly Color RowNormalTint = new Color(0.85f, 0.85f, 0.85f, 1f);
        private static readonly Color RowPressedTint = new Color(0.7f, 0.7f, 0.7f, 1f);
        private static readonly Color RowDisabledTint = new Color(0.5f, 0.5f, 0.5f, 1f);
        private static readonly Color ButtonNormalTint = new Color(0.9f, 0.9f, 0.9f, 1f);
        private static readonly Color ButtonPressedTint = new Color(0.75f, 0.75f, 0.75f, 1f);
        private static readonly Color ButtonDisabledTint = new Color(0.35f, 0.35f, 0.38f, 1f);

        /// <summary>
        /// A centre pivot keeps the stretched card's scaling centred on its parent.
        /// </summary>
        private static readonly Vector2 CentrePivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Every image and label that any pass has handled, across all dialogs, rows and tooltips;
        /// Mark adds entries and drops them only after their objects are destroyed.
        /// </summary>
        private static readonly HashSet<UnityEngine.Object> styled = new HashSet<UnityEngine.Object>();

        // The near-black for labels on accent buttons.
        private static readonly Color DarkText = new Color(0.024f, 0.082f, 0.051f, 1f);

    }
}
