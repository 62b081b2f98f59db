// Stand-in for the engine (not the real engine): Component (a part of a GameObject), Behaviour (can be enabled) and
// MonoBehaviour (a script whose Awake/OnEnable/Start/Update/OnDisable/OnDestroy the frame loop calls).
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject != null ? m_gameObject.m_transform : null;

        internal override string GetName() { return m_gameObject != null ? m_gameObject.m_name : m_name; }

        internal override void SetName(string value)
        {
            if (m_gameObject != null) m_gameObject.m_name = value ?? "";
            else m_name = value ?? "";
        }

        public bool CompareTag(string tag) { return m_gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_gameObject.GetComponentInParent<T>(includeInactive); }

        // Called when the component joins a GameObject (AddComponent or Instantiate) and when it is removed; engine
        // parts such as colliders register and unregister here.
        internal virtual void Attached() { }
        internal virtual void Detached() { }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null) StandInHost.RefreshLifecycle(m_gameObject, this);
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Lifecycle state kept by StandInHost.
        internal bool m_awoken;
        internal bool m_onEnableCalled;
        internal bool m_started;
    }
}
