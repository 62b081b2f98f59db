// Stand-in for the engine (not the real engine): Physics queries (rays, sphere and capsule casts, overlaps) over the
// registered colliders, RaycastHit, LayerMask with a fixed layer table, and Rigidbody/Joint as plain components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray, sphere, capsule and overlap queries by scanning a flat list of registered
    /// colliders, culling each by its cached bounds and then running the collider's own test, with
    /// no simulation behind it. The trigger rule has only UseGlobal and Ignore, unlike Unity's
    /// enum, which also has Collide.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    /// <summary>
    /// Only collider, point, normal and distance, all read-only and set only through the internal
    /// constructor. Unity's RaycastHit lets point, normal and distance be set, and it also exposes
    /// transform, rigidbody and more.
    /// </summary>
    public struct RaycastHit
    {
        private Collider m_Collider;
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
    }

    /// <summary>
    /// There is no implicit conversion to or from int, unlike Unity's LayerMask, so masks go
    /// through value. Layer names come from the fixed table below rather than from the project's
    /// layer settings.
    /// </summary>
    public struct LayerMask
    {
        // The layer names in use and their numbers (0-5 are the engine's built-in layers).
        private static readonly string[] s_names = BuildNames();

        private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        private static string[] BuildNames()
        {
            string[] n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            string[] user = { "character", "piece", "terrain", "static_solid", "Default_small", "piece_nonsolid", "character_net",
                "character_ghost", "hitbox", "character_noenv", "vehicle", "viewblock", "ghost", "blocker" };
            for (int i = 0; i < user.Length; i++) n[8 + i] = user[i];
            return n;
        }

        // -1 for a name that is not a layer.
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (s_names[i] != null && s_names[i] == layerName) return i;
            return -1;
        }

        // Unknown names add nothing.
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly List<Collider> s_colliders = new List<Collider>();

        private static int s_stamp;

        // Changes whenever a transform, a collider or the set of colliders changes; cached collider bounds are kept
        // while it stays the same.
        internal static int Stamp => s_stamp;

        internal static void MarkChanged() { s_stamp++; }

        // Counts the colliders added and removed and the surfaces reshaped in place (terrain edits).
        private static int s_shapeStamp;

        // A collider's surface changed without its transform moving.
        internal static void MarkShapesChanged()
        {
            s_shapeStamp++;
            s_stamp++;
        }

        // A value that changes whenever a collider the mask sees comes, goes, moves or is reshaped: what is
        // derived from the solid world alone (a navmesh) stays valid while it holds.
        internal static long ShapeSignature(int layerMask)
        {
            long h = s_shapeStamp;
            foreach (Collider c in Visible(layerMask, QueryTriggerInteraction.Ignore))
            {
                Bounds b = c.CachedBounds;
                h = (h * 31 + b.center.GetHashCode()) * 31 + b.extents.GetHashCode();
            }
            return h;
        }

        internal static void Register(Collider c)
        {
            if (!s_colliders.Contains(c)) s_colliders.Add(c);
            MarkShapesChanged();
        }

        internal static void Unregister(Collider c)
        {
            s_colliders.Remove(c);
            MarkShapesChanged();
        }

        internal static void ResetState()
        {
            s_colliders.Clear();
            MarkShapesChanged();
        }

        // The stand-in world keeps the engine's default layer collision matrix, in which every pair collides.
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("layer numbers must be between 0 and 31");
            return false;
        }

        // The colliders a query with this mask and trigger rule can see whose bounds, grown by inflate, meet the
        // segment from origin along dir (normalised) up to maxDistance.
        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q, Vector3 origin, Vector3 dir, float maxDistance, float inflate)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Visible(layerMask, q))
                if (SegmentMeetsBox(c.CachedBounds, origin, dir, maxDistance, inflate)) list.Add(c);
            return list;
        }

        // The same for a box region.
        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q, Bounds region)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Visible(layerMask, q))
            {
                Bounds b = c.CachedBounds;
                Vector3 lo = b.min, hi = b.max, rlo = region.min, rhi = region.max;
                if (lo.x > rhi.x || hi.x < rlo.x || lo.y > rhi.y || hi.y < rlo.y || lo.z > rhi.z || hi.z < rlo.z) continue;
                list.Add(c);
            }
            return list;
        }

        private static IEnumerable<Collider> Visible(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in s_colliders.ToArray())
            {
                if (!c.InPhysics) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // UseGlobal follows the engine's default setting, under which queries hit triggers.
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        private static bool SegmentMeetsBox(Bounds b, Vector3 o, Vector3 d, float maxDistance, float inflate)
        {
            Vector3 lo = b.min, hi = b.max;
            float pad = inflate + 1E-3f;
            float t0 = 0f, t1 = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float l = lo[i] - pad, h = hi[i] + pad, oi = o[i], di = d[i];
                if (Math.Abs(di) < 1E-12f)
                {
                    if (oi < l || oi > h) return false;
                    continue;
                }
                float a = (l - oi) / di, c = (h - oi) / di;
                if (a > c) { float tmp = a; a = c; c = tmp; }
                if (a > t0) t0 = a;
                if (c < t1) t1 = c;
                if (t0 > t1) return false;
            }
            return true;
        }

        private static Bounds Around(Vector3 center, float radius)
        {
            return new Bounds(center, Vector3.one * (2f * radius));
        }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            return true;
        }

        // Every collider the ray enters (one hit each), nearest first, as many as fit in results.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        /// <summary>
        /// Hits come back nearest first, one per collider, whereas Unity's RaycastAll makes no
        /// promise about their order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            RaycastHit hit;
            return Raycast(start, d, out hit, d.magnitude, layerMask, queryTriggerInteraction);
        }

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f || maxDistance < 0f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q, origin, dir, maxDistance, 0f))
            {
                RaycastHit h;
                if (c.RayTest(origin, dir, maxDistance, out h)) hits.Add(h);
            }
            SortByDistance(hits);
            return hits;
        }

        // ---- sphere and capsule casts ----

        // Colliders the sphere already touches at the start are not reported.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            List<RaycastHit> hits = SphereHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            return true;
        }

        // Colliders touched at the start are reported with distance 0, point zero and the normal against the direction.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SphereHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereHits(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude >= 1E-12f && maxDistance >= 0f)
            {
                Vector3 dir = direction.normalized;
                // The capsule sweeps as a close chain of spheres along its segment (spacing at most a quarter radius).
                float len = Vector3.Distance(point1, point2);
                // Unity sweeps the exact capsule. Here the chain is capped at 129 spheres, so a
                // capsule longer than 32 radii gets wider spacing: length 10 and radius 0.1 give
                // 129 spheres about 0.078 apart instead of 0.025.
                int n = radius > 0f ? Mathf.Clamp(Mathf.CeilToInt(len / (radius * 0.25f)) + 1, 2, 129) : 2;
                Vector3 mid = (point1 + point2) * 0.5f;
                float reach = radius + Vector3.Distance(point1, point2) * 0.5f;
                foreach (Collider c in Candidates(layerMask, queryTriggerInteraction, mid, dir, maxDistance, reach))
                {
                    if (c.OverlapsCapsule(point1, point2, radius))
                    {
                        hits.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
                        continue;
                    }
                    bool found = false;
                    RaycastHit best = default;
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 at = Vector3.Lerp(point1, point2, n == 1 ? 0f : i / (float)(n - 1));
                        RaycastHit h;
                        bool overlap;
                        if (c.SweepSphere(at, radius, dir, maxDistance, out h, out overlap) && (!found || h.distance < best.distance))
                        {
                            best = h;
                            found = true;
                        }
                    }
                    if (found) hits.Add(best);
                }
                SortByDistance(hits);
            }
            return Fill(hits, results);
        }

        private static List<RaycastHit> SphereHits(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, bool reportOverlaps)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f || maxDistance < 0f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q, origin, dir, maxDistance, radius))
            {
                RaycastHit h;
                bool overlap;
                if (c.SweepSphere(origin, radius, dir, maxDistance, out h, out overlap)) hits.Add(h);
                else if (overlap && reportOverlaps) hits.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
            }
            SortByDistance(hits);
            return hits;
        }

        // ---- overlaps ----

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds region = Around(start, radius);
            region.Encapsulate(Around(end, radius));
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction, region))
                if (c.OverlapsCapsule(start, end, radius)) return true;
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction, Around(position, radius)))
                if (c.OverlapsSphere(position, radius)) found.Add(c);
            return found.ToArray();
        }

        /// <summary>
        /// Orientation has no default here, unlike Unity's OverlapBoxNonAlloc, where it defaults to
        /// the identity rotation.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            Bounds region = PhysicsShape.Box(center, orientation, halfExtents).Aabb;
            foreach (Collider c in Candidates(mask, queryTriggerInteraction, region))
            {
                if (n >= results.Length) break;
                if (c.OverlapsBox(center, halfExtents, orientation)) results[n++] = c;
            }
            return n;
        }

        private static void SortByDistance(List<RaycastHit> hits)
        {
            // Stable, so equal distances keep the colliders' registration order.
            RaycastHit[] arr = hits.ToArray();
            int[] order = new int[arr.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(order, delegate (int a, int b)
            {
                int c = arr[a].distance.CompareTo(arr[b].distance);
                return c != 0 ? c : a.CompareTo(b);
            });
            hits.Clear();
            foreach (int i in order) hits.Add(arr[i]);
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }

    /// <summary>
    /// Empty, with no mass, velocity, forces or simulation, whereas Unity's Rigidbody puts its
    /// object under the physics engine's control.
    /// </summary>
    public class Rigidbody : Component
    {
    }

    /// <summary>
    /// Empty as well: it links no bodies and applies no force, unlike Unity's Joint.
    /// </summary>
    public class Joint : Component
    {
    }
}
