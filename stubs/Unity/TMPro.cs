// Stand-in for TextMeshPro's text components (TMPro), with text measured plainly from its length and font size.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikethrough = 64
    }

    // The low byte is the horizontal part: 1 left, 2 centre, 4 right.
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516,
        MidlineLeft = 4097
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        private Bounds bounds;

        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public bool enableAutoSizing { get; set; }

        // The text's extent in its local space, as of the last ForceMeshUpdate.
        public Bounds textBounds => bounds;

        // Each visible character is half the font size wide; a line is the font size high.
        public Vector2 GetPreferredValues(string text)
        {
            int characters = Tags.Replace(text ?? "", "").Length;
            return characters == 0 ? Vector2.zero : new Vector2(characters * fontSize * 0.5f, fontSize);
        }

        public void ForceMeshUpdate()
        {
            Vector2 size = GetPreferredValues(text);
            if (size.x == 0f)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }

            Rect area = rectTransform.rect;
            int horizontal = (int)alignment & 0xFF;
            float x = horizontal == 1 ? area.xMin + size.x / 2f
                : horizontal == 4 ? area.xMax - size.x / 2f
                : area.center.x;
            bounds = new Bounds(new Vector3(x, area.center.y, 0f), new Vector3(size.x, size.y, 0f));
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
