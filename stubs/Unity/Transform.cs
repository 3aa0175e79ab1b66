// Stand-in for Unity's Transform and RectTransform: a hierarchy with translation and scale, no rotation.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;

        internal Transform()
        {
        }

        public Vector3 localScale { get; set; } = Vector3.one;

        public virtual Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform top = this;
                while (top.parentTransform != null)
                {
                    top = top.parentTransform;
                }

                return top;
            }
        }

        public int childCount => children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException in this stub,
        /// whereas Unity throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Enumeration runs over a copy of the child list taken when it starts, so reparenting
        /// children inside a foreach does not skip any here; Unity's enumerator reads the live
        /// children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Vector3 lossyScale =>
            parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 position) => this.position + Vector3.Scale(lossyScale, position);

        public Vector3 TransformVector(Vector3 vector) => Vector3.Scale(lossyScale, vector);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 scale = lossyScale;
            Vector3 offset = position - this.position;
            return new Vector3(Divide(offset.x, scale.x), Divide(offset.y, scale.y), Divide(offset.z, scale.z));
        }

        private static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform)
            {
                return;
            }

            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Vector3 worldScale = lossyScale;
            Vector2 size = this is RectTransform rect ? rect.rect.size : Vector2.zero;
            Attach(parent);
            if (worldPositionStays)
            {
                KeepWorld(worldPosition, worldScale, size);
            }

            if (gameObject.activeInHierarchy != wasActive)
            {
                GameObject.ActiveChanged(gameObject, !wasActive);
            }
        }

        // Moves this transform to the end of the parent's children, local values unchanged.
        internal void Attach(Transform parent)
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
            }

            parentTransform = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
        }

        // Restores a world position and scale (and a RectTransform's size) under the current parent.
        internal virtual void KeepWorld(Vector3 worldPosition, Vector3 worldScale, Vector2 size)
        {
            Vector3 parentScale = parentTransform == null ? Vector3.one : parentTransform.lossyScale;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y),
                Divide(worldScale.z, parentScale.z));
            position = worldPosition;
        }

        // Copies the local layout of another transform of the same kind (for clones).
        internal virtual void CopyLayout(Transform source)
        {
            localPositionValue = source.localPositionValue;
            localScale = source.localScale;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == parent)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A transform with no parent is left as it is in this stub, while Unity also reorders root
        /// objects within the scene hierarchy.
        /// </summary>
        public void SetAsFirstSibling()
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Insert(0, this);
            }
        }

        /// <summary>
        /// As with SetAsFirstSibling, a transform without a parent is not moved in this stub,
        /// unlike Unity, which moves it to the end of the scene's root objects.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Add(this);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        private float z;

        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The parent's rect, or a zero-size rect when the parent is not a RectTransform.
        private Rect ParentRect => parentTransform is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 Stretch => anchorMax - anchorMin;

        // The point in the parent that anchoredPosition is measured from.
        private Vector2 AnchorPoint
        {
            get
            {
                Rect p = ParentRect;
                return p.min + Vector2.Scale(p.size, anchorMin + Vector2.Scale(Stretch, pivot));
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, Stretch) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 at = AnchorPoint + anchoredPosition;
                return new Vector3(at.x, at.y, z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorPoint;
                z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                // The lower-left edge moves by the change; the upper-right edge stays.
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                // The upper-right edge moves by the change; the lower-left edge stays.
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentRect.size;
            Vector2 delta = sizeDelta;
            if (axis == Axis.Horizontal)
            {
                delta.x = size - parentSize.x * Stretch.x;
            }
            else
            {
                delta.y = size - parentSize.y * Stretch.y;
            }

            sizeDelta = delta;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void KeepWorld(Vector3 worldPosition, Vector3 worldScale, Vector2 size)
        {
            sizeDelta = size - Vector2.Scale(ParentRect.size, Stretch);
            base.KeepWorld(worldPosition, worldScale, size);
        }

        internal override void CopyLayout(Transform source)
        {
            var from = (RectTransform)source;
            localScale = from.localScale;
            anchorMin = from.anchorMin;
            anchorMax = from.anchorMax;
            pivot = from.pivot;
            anchoredPosition = from.anchoredPosition;
            sizeDelta = from.sizeDelta;
            z = from.z;
        }
    }
}
