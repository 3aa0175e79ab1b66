// Stand-in for Jatify UI's drawing kit: bordered boxes, corner knots and its fonts.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jatify.UI
{
    public static class Kit
    {
        // A bordered card under the parent: a line image named `name` filling the parent, holding a
        // fill image inset by 1 unit. The stand-in draws no rounded corners, so the radius shapes nothing.
        public static (Image, Image) Box(Transform parent, string name, Color fill, Color line, float radius)
        {
            var lineImage = new GameObject(name).AddComponent<Image>();
            lineImage.color = line;
            lineImage.rectTransform.SetParent(parent, false);
            Stretch(lineImage.rectTransform, 0f);

            var fillImage = new GameObject("Fill").AddComponent<Image>();
            fillImage.color = fill;
            fillImage.rectTransform.SetParent(lineImage.rectTransform, false);
            Stretch(fillImage.rectTransform, 1f);
            return (lineImage, fillImage);
        }

        private static void Stretch(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }
    }

    public static class Knots
    {
        private static readonly Vector2[] CornerAnchors =
        {
            new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f)
        };

        // Four size×size squares centred on the line image's corners, drawn over its fill; under
        // `parent` when one is given, else under the line image.
        public static void Corners(Image line, Image fill, int size, Color color, Transform parent)
        {
            foreach (var corner in CornerAnchors)
            {
                var knot = new GameObject("Knot").AddComponent<Image>();
                knot.color = color;
                var rect = knot.rectTransform;
                rect.SetParent(line.rectTransform, false);
                rect.anchorMin = corner;
                rect.anchorMax = corner;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(size, size);
                rect.anchoredPosition = Vector2.zero;
                if (parent != null)
                {
                    rect.SetParent(parent, true);
                }
            }
        }
    }

    public static class Fonts
    {
        public static TMP_FontAsset Medium = new TMP_FontAsset { name = "Medium" };

        public static TMP_FontAsset Bold = new TMP_FontAsset { name = "Bold" };

        public static TMP_FontAsset Norse { get; } = new TMP_FontAsset { name = "Norse" };
    }
}
