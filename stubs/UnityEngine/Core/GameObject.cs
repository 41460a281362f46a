// Stand-in for UnityEngine.GameObject: components, a transform hierarchy and the active state.
// AddComponent runs the component's Awake (and OnEnable) as Unity does for an active object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            Components.Add(t);
            All.Add(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => !m_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) Behaviour.HierarchyActivationChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (need.Type == typeof(RectTransform)) { if (!(transform is RectTransform)) transform.HandOver(new RectTransform()); }
                else if (GetComponent(need.Type) == null) AddComponent(need.Type);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // The name is copied once, so renaming the GameObject later leaves its components'
            // names behind; in Unity a component's name always reads and writes the GameObject's
            // name.
            c.name = name;
            Components.Add(c);
            if (c is Behaviour b) b.Attached();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => Components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        internal override void OnDestroying()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.OnDestroying();
            foreach (Component c in Components.Skip(1).ToList()) c.OnDestroying();
            Transform t = transform;
            t.SetParent(null, true);
            m_destroyed = true;
            All.Remove(this);
            t.m_destroyed = true;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)", transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy._activeSelf = _activeSelf;
            transform.CopyTo(copy.transform);
            var map = new Dictionary<Component, Component> { [transform] = copy.transform };
            foreach (Component c in Components.Skip(1).Where(c => !c.m_destroyed))
            {
                var cc = (Component)c.CloneComponent();
                cc.gameObject = copy;
                copy.Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.Clone(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component cc in copy.Components.Skip(1))
                if (cc is Behaviour b) b.Attached();
            return copy;
        }
    }
}
