// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour. A behaviour's Unity messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are found by name and run
// at the moments Unity runs them; EngineLoop.Step runs Start/Update/LateUpdate once a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Marks a component that needs another on its object; AddComponent adds that one first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type Type;

        public RequireComponent(Type requiredComponent) { Type = requiredComponent; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual object CloneComponent() => MemberwiseClone();

        internal override void OnDestroying()
        {
            m_destroyed = true;
            gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal static readonly List<Behaviour> Live = new List<Behaviour>();
        private bool _enabled = true;
        private bool _awoken;
        internal bool m_started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!_awoken || gameObject == null || !gameObject.activeInHierarchy) return;
                Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal void Attached()
        {
            m_started = false;
            _awoken = false;
            if (!Live.Contains(this)) Live.Add(this);
            if (gameObject.activeInHierarchy) Wake();
        }

        private void Wake()
        {
            if (_awoken) return;
            _awoken = true;
            Send("Awake");
            if (!m_destroyed && _enabled) Send("OnEnable");
        }

        internal static void HierarchyActivationChanged(GameObject root)
        {
            foreach (Behaviour b in root.GetComponentsInChildren<Behaviour>(true))
            {
                if (b.gameObject.activeInHierarchy)
                {
                    if (!b._awoken) b.Wake();
                    else if (b._enabled) b.Send("OnEnable");
                }
                else if (b._awoken && b._enabled) b.Send("OnDisable");
            }
        }

        internal override void OnDestroying()
        {
            if (m_destroyed) return;
            if (_awoken && _enabled && gameObject != null && gameObject.activeInHierarchy) Send("OnDisable");
            if (_awoken) Send("OnDestroy");
            Live.Remove(this);
            base.OnDestroying();
        }

        internal override object CloneComponent()
        {
            var copy = (Behaviour)base.CloneComponent();
            copy._awoken = false;
            copy.m_started = false;
            return copy;
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs a Unity message if the behaviour declares it; an exception is logged, as Unity does.</summary>
        internal void Send(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null) return;
            // The returned value is dropped, so a message written as an IEnumerator coroutine
            // never runs its body here, unlike Unity, which starts it as a coroutine.
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static MethodInfo Find(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                Messages[(type, message)] = found;
                return found;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
