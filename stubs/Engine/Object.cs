// Stand-in for the engine (not the real engine): UnityEngine.Object, the base of every engine object: name, instance id,
// "a destroyed object equals null", Instantiate, Destroy/DestroyImmediate and FindObjectsByType.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextInstanceId;

        internal int m_instanceId;
        internal string m_name = "";
        // Set once the object is really gone; from then on it compares equal to null.
        internal bool m_destroyed;
        // Set by Destroy; the object is removed at the end of the frame.
        internal bool m_destroyPending;

        public Object()
        {
            m_instanceId = NewInstanceId();
        }

        internal static int NewInstanceId() { return Interlocked.Increment(ref s_nextInstanceId); }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return m_name; }
        internal virtual void SetName(string value) { m_name = value ?? ""; }

        public int GetInstanceID() { return m_instanceId; }

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null;
            bool rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return lhs.m_destroyed;
            if (lhsNull) return rhs.m_destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }
        public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }
        public static implicit operator bool(Object exists) { return !CompareBaseObjects(exists, null); }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        public override int GetHashCode() { return m_instanceId; }

        // A new object from this one: a GameObject with its children and components, a component with its whole
        // GameObject, anything else a shallow copy.
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)StandInHost.CloneObject(original, null, false, false, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)StandInHost.CloneObject(original, parent, false, false, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)StandInHost.CloneObject(original, null, true, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)StandInHost.CloneObject(original, parent, true, true, position, rotation);
        }

        // Removed at the end of the current frame; until then it still compares unequal to null.
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed || obj.m_destroyPending) return;
            obj.m_destroyPending = true;
            StandInHost.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            StandInHost.DestroyNow(obj);
        }

        // Components of type T on GameObjects that are active in the scene (prefab assets are not in the scene).
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = StandInHost.FindAll<T>();
            if (sortMode == FindObjectsSortMode.InstanceID)
                found.Sort(delegate (T a, T b) { return a.m_instanceId.CompareTo(b.m_instanceId); });
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }
}
