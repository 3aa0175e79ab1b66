// Stand-in for Unity's UI components: Canvas, CanvasGroup and UnityEngine.UI's graphics, buttons and layout parts.
using UnityEngine.Events;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        private float scale = 1f;

        internal override bool NeedsRectTransform => true;

        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }

        // A root canvas covers the screen: its rect is the screen size divided by the scale factor.
        public float scaleFactor
        {
            get => scale;
            set
            {
                scale = value;
                if (isRootCanvas)
                {
                    FitScreen();
                }
            }
        }

        // The outermost canvas on this object or above it.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = t.GetComponent<Canvas>();
                    if (canvas != null)
                    {
                        root = canvas;
                    }
                }

                return root;
            }
        }

        public bool isRootCanvas => rootCanvas == this;

        internal override void Added()
        {
            if (isRootCanvas)
            {
                FitScreen();
            }
        }

        /// <summary>
        /// A root canvas is fitted to the screen only when it is added or its scale factor is set;
        /// later changes to Screen.width or Screen.height are not followed here, unlike a
        /// screen-space canvas in Unity, which resizes with the screen.
        /// </summary>
        private void FitScreen()
        {
            var rect = (RectTransform)transform;
            var centre = new Vector2(0.5f, 0.5f);
            rect.anchorMin = centre;
            rect.anchorMax = centre;
            rect.pivot = centre;
            rect.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            rect.localScale = new Vector3(scale, scale, scale);
            rect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, rect.position.z);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool blocksRaycasts { get; set; } = true;

        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        internal override bool NeedsRectTransform => true;

        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";

        public int fontSize { get; set; } = 14;
    }

    public class GraphicRaycaster : MonoBehaviour
    {
        internal override bool NeedsRectTransform => true;
    }

    public class Mask : MonoBehaviour
    {
        internal override bool NeedsRectTransform => true;
    }

    public class LayoutElement : MonoBehaviour
    {
        internal override bool NeedsRectTransform => true;

        public bool ignoreLayout { get; set; }
    }

    public class ScrollRect : MonoBehaviour
    {
        internal override bool NeedsRectTransform => true;

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        internal override bool NeedsRectTransform => true;

        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
