// Stand-in for UnityEngine.Object (the Unity engine is not to be had here): names, Unity's
// "destroyed equals null" rule, Destroy (runs OnDestroy) and Instantiate (clones).
using System;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool m_destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        /// <summary>
        /// Uses the short type name; Unity prints the full one, such as "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Destroys at once, while Unity's Destroy waits until after the current Update loop, so
        /// there the object stays alive for the rest of the frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null)) return;
            if (t <= 0f) { DestroyImmediate(obj); return; }
            EngineLoop.DestroyLater(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            obj.OnDestroying();
        }

        /// <summary>What destroying does for each kind of object: plain assets are only marked.</summary>
        internal virtual void OnDestroying() { m_destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)CloneObject(original, null);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, position, rotation);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            t?.SetParent(parent, true);
            return copy;
        }

        private static Object CloneObject(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return go.Clone(parent);
            if (original is Component c)
            {
                GameObject copy = c.gameObject.Clone(parent);
                return copy.GetComponent(c.GetType());
            }
            Object plain = (Object)original.MemberwiseClone();
            plain.name = original.name + "(Clone)";
            return plain;
        }
    }
}
