// Stand-in for the engine (not the real engine): GameObject, a named holder of components with a Transform,
// active flags, layer and tag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        // A prefab asset (see StandInHost.NewPrefab): it and its children are not in the scene.
        internal bool m_isAsset;
        private int m_layer;
        private string m_tag = "Untagged";

        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            StandInHost.RegisterGameObject(this);
        }

        // For Instantiate: a GameObject without the constructor's Transform.
        internal GameObject(string name, Transform transform)
        {
            m_name = name ?? "";
            m_transform = transform;
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            StandInHost.RegisterGameObject(this);
        }

        public Transform transform => m_transform;

        public int layer
        {
            get { return m_layer; }
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                m_layer = value;
                Physics.MarkChanged();
            }
        }

        public string tag
        {
            get { return m_tag; }
            // Any other string is stored as given. Unity throws a UnityException when the tag is
            // not defined in the project's tag list.
            set { m_tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag) { return m_tag == tag; }

        public bool activeSelf => m_activeSelf;

        // Active itself and every parent active.
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }

        // In the scene (its root is not a prefab asset) and active in the hierarchy: only then do its behaviours wake
        // and update, and its colliders take part in physics.
        internal bool IsLive
        {
            get
            {
                if (m_destroyed) return false;
                Transform t = m_transform;
                while (true)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                    if (t.m_parent == null) return !t.m_gameObject.m_isAsset;
                    t = t.m_parent;
                }
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Physics.MarkChanged();
            StandInHost.RefreshLifecycle(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) throw new ArgumentException("A GameObject already has a Transform");
            // UI parts need a RectTransform, as their RequireComponent says in the engine.
            if (typeof(UnityEngine.UI.Graphic).IsAssignableFrom(componentType) || typeof(Canvas).IsAssignableFrom(componentType))
                EnsureRectTransform();
            // Only the UI case above adds a required part. Unity adds every component that
            // RequireComponent names on componentType before adding the new one, while this stub
            // adds nothing else.
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            StandInHost.Attach(c);
            StandInHost.RefreshLifecycle(this, c);
            return c;
        }

        // Swaps the plain Transform for a RectTransform with the same pose, parent and children.
        internal RectTransform EnsureRectTransform()
        {
            if (m_transform is RectTransform rt) return rt;
            Transform old = m_transform;
            rt = new RectTransform();
            rt.m_gameObject = this;
            rt.m_localPosition = old.m_localPosition;
            rt.m_localRotation = old.m_localRotation;
            rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.m_children = old.m_children;
            foreach (Transform child in rt.m_children) child.m_parent = rt;
            old.m_children = new List<Transform>();
            old.m_parent = null;
            old.m_destroyed = true;
            m_transform = rt;
            m_components[m_components.IndexOf(old)] = rt;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) return t;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) found.Add(t);
            return found.ToArray();
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            StandInHost.CollectInChildren(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            StandInHost.CollectInChildren(this, includeInactive, found, false);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }
}
