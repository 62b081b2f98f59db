// Stand-in for the engine (not the real engine): Collider and its box, sphere, capsule and mesh kinds, and Mesh (bounds
// only). A mesh collider collides as the box of its mesh's bounds. A collider takes part in physics while it is enabled
// and its GameObject is live (active in the scene).
//
// Hooks a collider without a primitive shape (e.g. a terrain height field) overrides; Physics calls only these, and the
// defaults of the last four work from the first three (all positions and directions in world space):
//   internal virtual Bounds WorldBounds()
//   internal virtual bool RayTest(Vector3 origin, Vector3 dir /* normalised */, float maxDistance, out RaycastHit hit)
//       (a ray starting inside a solid does not hit it; fill hit with new RaycastHit(this, point, normal, distance))
//   internal virtual Vector3 ClosestPointTo(Vector3 position, out bool inside)
//   internal virtual bool SweepSphere(Vector3 origin, float radius, Vector3 dir, float maxDistance, out RaycastHit hit, out bool overlap)
//       (overlap: the sphere touches at the start; then return false)
//   internal virtual bool OverlapsSphere(Vector3 center, float radius)
//   internal virtual bool OverlapsCapsule(Vector3 p0, Vector3 p1, float radius)
//   internal virtual bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
// Physics caches each collider's bounds until something moves or changes; a collider whose shape changes without a
// transform change (terrain edits) calls Physics.MarkChanged().
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool m_enabled = true;
        private bool m_isTrigger;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; Physics.MarkChanged(); }
        }

        public bool isTrigger
        {
            get { return m_isTrigger; }
            set { m_isTrigger = value; }
        }

        // Shape and bounds as of Physics.Stamp.
        private int m_cacheStamp = -1;
        private bool m_cacheHasShape;
        private PhysicsShape m_cacheShape;
        private Bounds m_cacheBounds;

        private void Refresh()
        {
            if (m_cacheStamp == Physics.Stamp) return;
            m_cacheHasShape = TryGetShape(out m_cacheShape);
            m_cacheBounds = WorldBounds();
            m_cacheStamp = Physics.Stamp;
        }

        internal bool Shape(out PhysicsShape shape)
        {
            Refresh();
            shape = m_cacheShape;
            return m_cacheHasShape;
        }

        internal Bounds CachedBounds
        {
            get
            {
                Refresh();
                return m_cacheBounds;
            }
        }

        // The Rigidbody on this GameObject or the nearest parent, if any.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent)
                {
                    Rigidbody rb = t.m_gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // World axis-aligned bounds; empty (all zero) while the collider is disabled or not live.
        public Bounds bounds => InPhysics ? CachedBounds : new Bounds(Vector3.zero, Vector3.zero);

        internal bool InPhysics => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.IsLive;

        // The nearest point of the collider; a point inside is returned unchanged. A non-convex mesh collider
        // cannot answer and returns the point itself, as in the engine.
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (this is MeshCollider mc && !mc.convex) return position;
            bool inside;
            return ClosestPointTo(position, out inside);
        }

        // This collider alone, regardless of its layer; a ray starting inside does not hit.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!InPhysics || ray.direction.sqrMagnitude == 0f) return false;
            return RayTest(ray.origin, ray.direction, maxDistance, out hitInfo);
        }

        internal override void Attached() { Physics.Register(this); }
        internal override void Detached() { Physics.Unregister(this); }

        // ---- the shape, for Physics; a collider without a primitive shape (such as a terrain height field) overrides
        // RayTest, ClosestPointTo and WorldBounds, and the sweeps and overlaps below then work from those. ----

        // The collider as a world-space primitive; false when it has none.
        internal virtual bool TryGetShape(out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal virtual Bounds WorldBounds()
        {
            PhysicsShape s;
            return TryGetShape(out s) ? s.Aabb : new Bounds(transform.position, Vector3.zero);
        }

        // dir is normalised; the hit's collider, point, normal and distance are filled.
        internal virtual bool RayTest(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            PhysicsShape s;
            if (!Shape(out s)) return false;
            float d;
            Vector3 n;
            if (!s.Raycast(origin, dir, maxDistance, out d, out n)) return false;
            hit = new RaycastHit(this, origin + dir * d, n, d);
            return true;
        }

        // The nearest point of the solid; inside is true (and position returned) when the point is within it.
        internal virtual Vector3 ClosestPointTo(Vector3 position, out bool inside)
        {
            PhysicsShape s;
            if (Shape(out s)) return s.ClosestPoint(position, out inside);
            inside = false;
            return position;
        }

        internal float DistanceTo(Vector3 position)
        {
            bool inside;
            Vector3 c = ClosestPointTo(position, out inside);
            return inside ? 0f : Vector3.Distance(c, position);
        }

        // A sphere moving from origin along dir (normalised). overlap reports a touch at the start (then no hit).
        internal virtual bool SweepSphere(Vector3 origin, float radius, Vector3 dir, float maxDistance, out RaycastHit hit, out bool overlap)
        {
            hit = default;
            PhysicsShape s;
            if (Shape(out s))
            {
                float d;
                Vector3 p, n;
                if (!s.SweepSphere(origin, radius, dir, maxDistance, out d, out p, out n, out overlap)) return false;
                hit = new RaycastHit(this, p, n, d);
                return true;
            }
            if (radius <= 0f)
            {
                overlap = false;
                return RayTest(origin, dir, maxDistance, out hit);
            }
            // Sphere tracing over the distance to the collider: each step moves by the free distance.
            overlap = DistanceTo(origin) <= radius;
            if (overlap) return false;
            float t = 0f;
            for (int i = 0; i < 512 && t <= maxDistance; i++)
            {
                Vector3 at = origin + dir * t;
                float free = DistanceTo(at) - radius;
                if (free <= 1E-4f)
                {
                    bool inside;
                    Vector3 p = ClosestPointTo(at, out inside);
                    Vector3 away = at - p;
                    hit = new RaycastHit(this, p, away.sqrMagnitude > 1E-12f ? away.normalized : -dir, t);
                    return true;
                }
                t += Math.Max(free, 1E-3f);
            }
            return false;
        }

        internal virtual bool OverlapsSphere(Vector3 center, float radius)
        {
            return DistanceTo(center) <= radius;
        }

        internal virtual bool OverlapsCapsule(Vector3 p0, Vector3 p1, float radius)
        {
            return Geometry.MinAlongSegment(p0, p1, DistanceTo) <= radius;
        }

        internal virtual bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            PhysicsShape s;
            if (Shape(out s)) return s.OverlapsBox(center, orientation, halfExtents);
            // Without a shape: the box's centre or a corner inside the collider, or the collider's nearest point to the
            // centre inside the box.
            PhysicsShape box = PhysicsShape.Box(center, orientation, halfExtents);
            bool inside;
            Vector3 c = ClosestPointTo(center, out inside);
            if (inside || box.Distance(c) <= 0f) return true;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                ClosestPointTo(center + orientation * corner, out inside);
                if (inside) return true;
            }
            return false;
        }

        // World-space absolute scale of the transform.
        internal Vector3 AbsScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            }
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_center;
        private Vector3 m_size = Vector3.one;

        public Vector3 center { get { return m_center; } set { m_center = value; Physics.MarkChanged(); } }
        public Vector3 size { get { return m_size; } set { m_size = value; Physics.MarkChanged(); } }

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            shape = PhysicsShape.Box(t.TransformPoint(m_center), t.rotation, Vector3.Scale(Abs(m_size) * 0.5f, AbsScale));
            return true;
        }

        internal static Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }
    }

    public class SphereCollider : Collider
    {
        private Vector3 m_center;
        private float m_radius = 0.5f;

        public Vector3 center { get { return m_center; } set { m_center = value; Physics.MarkChanged(); } }
        public float radius { get { return m_radius; } set { m_radius = value; Physics.MarkChanged(); } }

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Vector3 s = AbsScale;
            shape = PhysicsShape.Sphere(transform.TransformPoint(m_center), Math.Abs(m_radius) * Math.Max(s.x, Math.Max(s.y, s.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 m_center;
        private float m_radius = 0.5f;
        private float m_height = 2f;
        private int m_direction = 1;

        public Vector3 center { get { return m_center; } set { m_center = value; Physics.MarkChanged(); } }
        public float radius { get { return m_radius; } set { m_radius = value; Physics.MarkChanged(); } }
        public float height { get { return m_height; } set { m_height = value; Physics.MarkChanged(); } }
        // 0, 1 or 2: the capsule runs along the local x, y or z axis.
        public int direction { get { return m_direction; } set { m_direction = value; Physics.MarkChanged(); } }

        internal override bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            Vector3 s = AbsScale;
            int d = Mathf.Clamp(m_direction, 0, 2);
            float along = s[d];
            float across = d == 0 ? Math.Max(s.y, s.z) : d == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y);
            float r = Math.Abs(m_radius) * across;
            float half = Math.Max(Math.Abs(m_height) * along * 0.5f - r, 0f);
            Vector3 axis = Vector3.zero;
            axis[d] = 1f;
            Vector3 c = t.TransformPoint(m_center);
            Vector3 w = (t.rotation * axis) * half;
            shape = PhysicsShape.Capsule(c - w, c + w, r);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh m_sharedMesh;
        private bool m_convex;

        public Mesh sharedMesh { get { return m_sharedMesh; } set { m_sharedMesh = value; Physics.MarkChanged(); } }
        public bool convex { get { return m_convex; } set { m_convex = value; Physics.MarkChanged(); } }

        // The box of the mesh's local bounds; no mesh, no shape.
        internal override bool TryGetShape(out PhysicsShape shape)
        {
            shape = default;
            if (m_sharedMesh == null) return false;
            Transform t = transform;
            Bounds b = m_sharedMesh.bounds;
            shape = PhysicsShape.Box(t.TransformPoint(b.center), t.rotation, Vector3.Scale(BoxCollider.Abs(b.extents), AbsScale));
            return true;
        }
    }

    public class Mesh : Object
    {
        private Bounds m_bounds;

        public Bounds bounds { get { return m_bounds; } set { m_bounds = value; Physics.MarkChanged(); } }
    }
}
