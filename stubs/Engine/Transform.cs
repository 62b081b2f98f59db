// Stand-in for the engine (not the real engine): Transform, a node of the object hierarchy holding the local pose
// (position, rotation, scale relative to the parent); world values are derived through the parents.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; Physics.MarkChanged(); }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; Physics.MarkChanged(); }
        }

        public Vector3 position
        {
            get { return m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition; }
            set
            {
                m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
                Physics.MarkChanged();
            }
        }

        public Quaternion rotation
        {
            get { return m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation; }
            set
            {
                Quaternion q = Quaternion.Normalize(value);
                m_localRotation = m_parent != null ? Quaternion.Normalize(Quaternion.Inverse(m_parent.rotation) * q) : q;
                Physics.MarkChanged();
            }
        }

        /// <summary>
        /// Read-only here, while Unity's eulerAngles can also be set to rotate the transform.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>
        /// Read-only here, while setting forward in Unity turns the transform to face that
        /// direction.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;

        // The world scale, read as the diagonal of the world matrix with the world rotation taken out (exact
        // unless a parent is both rotated and scaled unevenly).
        public Vector3 lossyScale
        {
            get
            {
                Matrix4x4 m = localToWorldMatrix;
                Quaternion inv = Quaternion.Inverse(rotation);
                Vector3 cx = inv * new Vector3(m.m00, m.m10, m.m20);
                Vector3 cy = inv * new Vector3(m.m01, m.m11, m.m21);
                Vector3 cz = inv * new Vector3(m.m02, m.m12, m.m22);
                return new Vector3(cx.x, cy.y, cz.z);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.Inverted();

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent != null ? m_parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
            return DivideScale(Quaternion.Inverse(m_localRotation) * (p - m_localPosition), m_localScale);
        }

        // Rotation and scale, no position.
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_localRotation * Vector3.Scale(m_localScale, vector);
            return m_parent != null ? m_parent.TransformVector(v) : v;
        }

        private static Vector3 DivideScale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public Transform parent => m_parent;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count) throw new UnityException("Transform child out of bounds");
            return m_children[index];
        }

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            if (n == null) throw new ArgumentNullException(nameof(n));
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_children)
                    if (c.m_gameObject.m_name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null) return false;
            for (Transform t = this; t != null; t = t.m_parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // worldPositionStays keeps the world pose; otherwise the local pose is kept under the new parent.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.m_destroyed) parent = null;
            if (ReferenceEquals(parent, m_parent)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform a child of itself or of its own children");
                return;
            }
            Vector3 worldPos = default, worldScale = default;
            Quaternion worldRot = default;
            if (worldPositionStays)
            {
                worldPos = position;
                worldRot = rotation;
                worldScale = lossyScale;
            }
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                m_localScale = parent != null ? DivideScale(worldScale, parent.lossyScale) : worldScale;
            }
            Physics.MarkChanged();
            StandInHost.RefreshLifecycle(m_gameObject);
        }

        // Hierarchy link only: no pose change and no lifecycle calls (for Instantiate).
        internal void SetParentRaw(Transform parent)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            Physics.MarkChanged();
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
