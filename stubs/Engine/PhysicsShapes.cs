// Stand-in for the engine (not the real engine): the geometry behind Physics: world-space box, sphere and capsule
// shapes with exact ray, sphere-sweep, closest-point and box-overlap tests.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Gives Physics the world-space box, sphere and capsule shapes it tests against. ClosestPoint
    /// underlies Distance, which SweepSphere uses to detect an overlap at the start. SweepSphere
    /// then grows the target by the sphere's radius and casts a ray against it, using a rounded box
    /// for boxes. For a capsule, OverlapsBox runs a golden-section search along the capsule's
    /// segment.
    /// </summary>
    internal enum ShapeKind { Box, Sphere, Capsule }

    internal struct PhysicsShape
    {
        public ShapeKind Kind;
        public Vector3 Center;          // box and sphere
        public Quaternion Rotation;     // box
        public Vector3 HalfExtents;     // box
        public Vector3 P0, P1;          // capsule segment
        public float Radius;            // sphere and capsule

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 halfExtents)
        {
            return new PhysicsShape { Kind = ShapeKind.Box, Center = center, Rotation = rotation, HalfExtents = halfExtents };
        }

        public static PhysicsShape Sphere(Vector3 center, float radius)
        {
            return new PhysicsShape { Kind = ShapeKind.Sphere, Center = center, Radius = radius, Rotation = Quaternion.identity };
        }

        public static PhysicsShape Capsule(Vector3 p0, Vector3 p1, float radius)
        {
            return new PhysicsShape { Kind = ShapeKind.Capsule, P0 = p0, P1 = p1, Radius = radius, Center = (p0 + p1) * 0.5f, Rotation = Quaternion.identity };
        }

        public Bounds Aabb
        {
            get
            {
                switch (Kind)
                {
                    case ShapeKind.Sphere:
                        return new Bounds(Center, Vector3.one * (2f * Radius));
                    case ShapeKind.Capsule:
                        Bounds b = new Bounds(P0, Vector3.one * (2f * Radius));
                        b.Encapsulate(new Bounds(P1, Vector3.one * (2f * Radius)));
                        return b;
                    default:
                        Vector3 ax = Rotation * new Vector3(HalfExtents.x, 0f, 0f);
                        Vector3 ay = Rotation * new Vector3(0f, HalfExtents.y, 0f);
                        Vector3 az = Rotation * new Vector3(0f, 0f, HalfExtents.z);
                        Vector3 e = new Vector3(
                            Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                            Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                            Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                        return new Bounds(Center, e * 2f);
                }
            }
        }

        // The nearest point of the solid shape; a point inside is returned unchanged (inside = true).
        public Vector3 ClosestPoint(Vector3 p, out bool inside)
        {
            switch (Kind)
            {
                case ShapeKind.Sphere:
                {
                    Vector3 d = p - Center;
                    float m = d.magnitude;
                    inside = m <= Radius;
                    if (inside) return p;
                    return Center + d * (Radius / m);
                }
                case ShapeKind.Capsule:
                {
                    Vector3 c = Geometry.ClosestOnSegment(P0, P1, p);
                    Vector3 d = p - c;
                    float m = d.magnitude;
                    inside = m <= Radius;
                    if (inside) return p;
                    return c + d * (Radius / m);
                }
                default:
                {
                    Quaternion inv = Quaternion.Inverse(Rotation);
                    Vector3 l = inv * (p - Center);
                    Vector3 h = HalfExtents;
                    Vector3 c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
                    inside = c.x == l.x && c.y == l.y && c.z == l.z;
                    if (inside) return p;
                    return Center + Rotation * c;
                }
            }
        }

        public float Distance(Vector3 p)
        {
            bool inside;
            Vector3 c = ClosestPoint(p, out inside);
            return inside ? 0f : Vector3.Distance(p, c);
        }

        // First entry of the ray into the shape within maxDistance; a ray starting inside does not hit.
        public bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            switch (Kind)
            {
                case ShapeKind.Sphere:
                    return Geometry.RaySphere(origin, dir, Center, Radius, maxDistance, out distance, out normal);
                case ShapeKind.Capsule:
                    return Geometry.RayCapsule(origin, dir, P0, P1, Radius, maxDistance, out distance, out normal);
                default:
                    return Geometry.RayBox(origin, dir, Center, Rotation, HalfExtents, maxDistance, out distance, out normal);
            }
        }

        // A sphere of radius r moving from origin along dir: the distance at which it first touches the shape.
        // overlap is true (and nothing is hit) when it touches at the start.
        public bool SweepSphere(Vector3 origin, float r, Vector3 dir, float maxDistance, out float distance, out Vector3 point, out Vector3 normal, out bool overlap)
        {
            distance = 0f;
            point = default;
            normal = default;
            overlap = Distance(origin) <= r;
            if (overlap) return false;
            bool hit;
            Vector3 n;
            switch (Kind)
            {
                case ShapeKind.Sphere:
                    hit = Geometry.RaySphere(origin, dir, Center, Radius + r, maxDistance, out distance, out n);
                    break;
                case ShapeKind.Capsule:
                    hit = Geometry.RayCapsule(origin, dir, P0, P1, Radius + r, maxDistance, out distance, out n);
                    break;
                default:
                    hit = Geometry.RayRoundedBox(origin, dir, Center, Rotation, HalfExtents, r, maxDistance, out distance);
                    break;
            }
            if (!hit) return false;
            Vector3 at = origin + dir * distance;
            bool inside;
            point = ClosestPoint(at, out inside);
            Vector3 away = at - point;
            normal = away.sqrMagnitude > 1E-12f ? away.normalized : -dir;
            return true;
        }

        // Does this shape touch the box (center, rotation, half extents)?
        public bool OverlapsBox(Vector3 center, Quaternion rotation, Vector3 half)
        {
            PhysicsShape box = Box(center, rotation, half);
            switch (Kind)
            {
                case ShapeKind.Sphere:
                    return box.Distance(Center) <= Radius;
                case ShapeKind.Capsule:
                    return Geometry.SegmentDistance(P0, P1, box) <= Radius;
                default:
                    return Geometry.BoxesOverlap(Center, Rotation, HalfExtents, center, rotation, half);
            }
        }
    }

    internal static class Geometry
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1E-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = default;
            Vector3 m = o - c;
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            float b = Vector3.Dot(m, d);
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) t = 0f;
            if (t > maxDistance) return false;
            distance = t;
            normal = ((o + d * t) - c).normalized;
            return true;
        }

        // Ray against the capsule around segment a-b: the infinite cylinder limited to the segment, then the end spheres.
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = default;
            if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity;
            Vector3 bestNormal = default;
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 > 1E-12f)
            {
                Vector3 axis = ab / (float)Math.Sqrt(len2);
                Vector3 ao = o - a;
                Vector3 dPerp = d - axis * Vector3.Dot(d, axis);
                Vector3 oPerp = ao - axis * Vector3.Dot(ao, axis);
                float qa = Vector3.Dot(dPerp, dPerp);
                float qb = 2f * Vector3.Dot(dPerp, oPerp);
                float qc = Vector3.Dot(oPerp, oPerp) - r * r;
                if (qa > 1E-12f)
                {
                    float disc = qb * qb - 4f * qa * qc;
                    if (disc >= 0f)
                    {
                        float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                        if (t >= 0f)
                        {
                            Vector3 p = o + d * t;
                            float s = Vector3.Dot(p - a, axis);
                            if (s >= 0f && s * s <= len2)
                            {
                                best = t;
                                bestNormal = (p - (a + axis * s)).normalized;
                            }
                        }
                    }
                }
            }
            float ts;
            Vector3 ns;
            if (RaySphere(o, d, a, r, float.PositiveInfinity, out ts, out ns) && ts < best) { best = ts; bestNormal = ns; }
            if (RaySphere(o, d, b, r, float.PositiveInfinity, out ts, out ns) && ts < best) { best = ts; bestNormal = ns; }
            if (float.IsPositiveInfinity(best) || best > maxDistance) return false;
            distance = best;
            normal = bestNormal;
            return true;
        }

        // Slab test in the box's own frame.
        public static bool RayBox(Vector3 o, Vector3 d, Vector3 center, Quaternion rotation, Vector3 half, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = default;
            Quaternion inv = Quaternion.Inverse(rotation);
            Vector3 lo = inv * (o - center);
            Vector3 ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = lo[i], di = ld[i], h = half[i];
                if (Math.Abs(di) < 1E-12f)
                {
                    if (oi < -h || oi > h) return false;
                    continue;
                }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // Starting inside (or no entry ahead) is no hit.
            if (axis < 0 || tmin < 0f || tmin > maxDistance) return false;
            distance = tmin;
            Vector3 ln = Vector3.zero;
            ln[axis] = sign;
            normal = rotation * ln;
            return true;
        }

        // Ray against the box grown by r (a sphere of radius r swept against the box): three slab boxes grown on one
        // axis each, and capsules along the twelve edges (their ends cover the corners).
        public static bool RayRoundedBox(Vector3 o, Vector3 d, Vector3 center, Quaternion rotation, Vector3 half, float r, float maxDistance, out float distance)
        {
            Quaternion inv = Quaternion.Inverse(rotation);
            Vector3 lo = inv * (o - center);
            Vector3 ld = inv * d;
            float best = float.PositiveInfinity;
            float t;
            Vector3 n;
            for (int i = 0; i < 3; i++)
            {
                Vector3 h = half;
                h[i] += r;
                if (RayBox(lo, ld, Vector3.zero, Quaternion.identity, h, maxDistance, out t, out n) && t < best) best = t;
            }
            for (int axis = 0; axis < 3; axis++)
            {
                int u = (axis + 1) % 3, v = (axis + 2) % 3;
                for (int su = -1; su <= 1; su += 2)
                    for (int sv = -1; sv <= 1; sv += 2)
                    {
                        Vector3 a = Vector3.zero, b = Vector3.zero;
                        a[axis] = -half[axis];
                        b[axis] = half[axis];
                        a[u] = b[u] = su * half[u];
                        a[v] = b[v] = sv * half[v];
                        if (RayCapsule(lo, ld, a, b, r, maxDistance, out t, out n) && t < best) best = t;
                    }
            }
            distance = best;
            return !float.IsPositiveInfinity(best) && best <= maxDistance;
        }

        // Separating-axis test of two oriented boxes.
        public static bool BoxesOverlap(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
        {
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            Vector3 t = cb - ca;
            for (int i = 0; i < 3; i++)
                if (Separated(a[i], t, a, ha, b, hb)) return false;
            for (int i = 0; i < 3; i++)
                if (Separated(b[i], t, a, ha, b, hb)) return false;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 axis = Vector3.Cross(a[i], b[j]);
                    if (axis.sqrMagnitude < 1E-10f) continue;
                    if (Separated(axis.normalized, t, a, ha, b, hb)) return false;
                }
            return true;
        }

        private static bool Separated(Vector3 axis, Vector3 t, Vector3[] a, Vector3 ha, Vector3[] b, Vector3 hb)
        {
            float ra = Math.Abs(Vector3.Dot(a[0], axis)) * ha.x + Math.Abs(Vector3.Dot(a[1], axis)) * ha.y + Math.Abs(Vector3.Dot(a[2], axis)) * ha.z;
            float rb = Math.Abs(Vector3.Dot(b[0], axis)) * hb.x + Math.Abs(Vector3.Dot(b[1], axis)) * hb.y + Math.Abs(Vector3.Dot(b[2], axis)) * hb.z;
            return Math.Abs(Vector3.Dot(t, axis)) > ra + rb;
        }

        // Smallest distance from the segment a-b to a convex shape: the distance along the segment is convex, so a
        // golden-section search finds its minimum.
        public static float SegmentDistance(Vector3 a, Vector3 b, PhysicsShape shape)
        {
            return MinAlongSegment(a, b, shape.Distance);
        }

        public static float MinAlongSegment(Vector3 a, Vector3 b, Func<Vector3, float> distance)
        {
            if ((b - a).sqrMagnitude < 1E-12f) return distance(a);
            const double g = 0.6180339887498949;
            double lo = 0.0, hi = 1.0;
            double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = distance(Vector3.Lerp(a, b, (float)x1)), f2 = distance(Vector3.Lerp(a, b, (float)x2));
            for (int i = 0; i < 48 && Math.Min(f1, f2) > 0f; i++)
            {
                if (f1 < f2)
                {
                    hi = x2; x2 = x1; f2 = f1;
                    x1 = hi - g * (hi - lo);
                    f1 = distance(Vector3.Lerp(a, b, (float)x1));
                }
                else
                {
                    lo = x1; x1 = x2; f1 = f2;
                    x2 = lo + g * (hi - lo);
                    f2 = distance(Vector3.Lerp(a, b, (float)x2));
                }
            }
            return Math.Min(Math.Min(f1, f2), Math.Min(distance(a), distance(b)));
        }
    }
}
