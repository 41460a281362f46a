// Stand-in for UnityEngine.Transform and RectTransform: a parent/child hierarchy with positions.
// Positions add up along the parents; rotation and scale are kept as data only.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Transform parent => _parent;


        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // Parents' rotation and scale are ignored here, unlike Unity: the world position is
            // just the sum of the local positions.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            bool before = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
            if (before != gameObject.activeInHierarchy) Behaviour.HierarchyActivationChanged(gameObject);
        }

        /// <summary>
        /// Only direct children match, by exact name; unlike Unity, a slash-separated path is not
        /// followed down.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform child in Children)
                if (child.gameObject.name == n) return child;
            return null;
        }

        /// <summary>Puts another transform in this one's place, with its parent and children, as Unity
        /// turns a Transform into a RectTransform when a UI component is added.</summary>
        internal void HandOver(Transform to)
        {
            CopyTo(to);
            to.gameObject = gameObject;
            to.name = name;
            gameObject.Components[0] = to;
            to._parent = _parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = to;
            foreach (Transform child in Children) { child._parent = to; to.Children.Add(child); }
            Children.Clear();
            _parent = null;
            m_destroyed = true;
        }

        internal virtual void CopyTo(Transform other)
        {
            other.localPosition = localPosition;
            other.rotation = rotation;
            other.localScale = localScale;
        }
    }

    /// <summary>A UI transform: anchors, pivot and size are kept as data; rect is the size.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>
        /// Always at 0,0; Unity offsets rect by the pivot and stretches it by the anchors.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (!(other is RectTransform r)) return;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
            r.sizeDelta = sizeDelta; r.anchoredPosition = anchoredPosition;
            r.offsetMin = offsetMin; r.offsetMax = offsetMax;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
