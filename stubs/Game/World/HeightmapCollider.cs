// Stand-in for the game (not the real game): the terrain's collider: a one-sided triangle surface over its
// Heightmap's grid (hit from above, as a mesh is hit from its front), answering the engine's physics queries.
using System;
using UnityEngine;

/// <summary>
/// Answers raycasts, closest-point, overlap and sweep queries with its own arithmetic on the linked
/// Heightmap's vertex grid, which TryGrid reads into a Grid value at the start of each query. A ray
/// walks the cells along its path in order and hits a cell's two triangles only from above.
/// Closest-point and sphere queries search cells outward from the point or within the radius, and
/// skip a cell whose bounding box is already farther than the best point found. Capsule and box
/// overlaps are judged at sample points, where Unity's physics tests the shapes exactly.
/// </summary>
internal sealed class HeightmapCollider : MeshCollider
{
    internal Heightmap m_heightmap;

    private const float Eps = 1e-4f;
    // Spacing of the points a capsule's axis is tested at.
    private const float CapsuleStep = 0.1f;

    // The grid as plain numbers, read once per query.
    private struct Grid
    {
        public float Ox, Oy, Oz, S;
        public int W;
        public float[] H;

        public Vector3 V(int x, int z)
        {
            return new Vector3(Ox + x * S, Oy + H[z * (W + 1) + x], Oz + z * S);
        }
    }

    private bool TryGrid(out Grid g)
    {
        g = default;
        Heightmap hm = m_heightmap;
        if (hm == null || hm.m_width <= 0 || hm.m_scale <= 0f) return false;
        Vector3 o = hm.Origin;
        g = new Grid { Ox = o.x, Oy = o.y, Oz = o.z, S = hm.m_scale, W = hm.m_width, H = hm.EffectiveHeights };
        return true;
    }

    internal override Bounds WorldBounds()
    {
        Grid g;
        if (!TryGrid(out g)) return new Bounds(transform.position, Vector3.zero);
        Heightmap hm = m_heightmap;
        float size = g.W * g.S;
        Bounds b = new Bounds();
        b.SetMinMax(new Vector3(g.Ox, g.Oy + hm.MinHeight, g.Oz), new Vector3(g.Ox + size, g.Oy + hm.MaxHeight, g.Oz + size));
        return b;
    }

    // Walks the cells under the ray in order and tests their two triangles.
    internal override bool RayTest(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        Grid g;
        if (!TryGrid(out g)) return false;
        Heightmap hm = m_heightmap;
        float s = g.S;
        float size = g.W * s;
        float t0 = 0f, t1 = maxDistance;
        if (!Clip(origin.x, dir.x, g.Ox, g.Ox + size, ref t0, ref t1)) return false;
        if (!Clip(origin.z, dir.z, g.Oz, g.Oz + size, ref t0, ref t1)) return false;
        if (!Clip(origin.y, dir.y, g.Oy + hm.MinHeight - 0.01f, g.Oy + hm.MaxHeight + 0.01f, ref t0, ref t1)) return false;

        Vector3 start = origin + dir * t0;
        int cx = Mathf.Clamp(Mathf.FloorToInt((start.x - g.Ox) / s), 0, g.W - 1);
        int cz = Mathf.Clamp(Mathf.FloorToInt((start.z - g.Oz) / s), 0, g.W - 1);
        int stepX = dir.x > 0f ? 1 : -1, stepZ = dir.z > 0f ? 1 : -1;
        float tMaxX = Math.Abs(dir.x) < 1e-9f ? float.PositiveInfinity
            : (g.Ox + (cx + (stepX > 0 ? 1 : 0)) * s - origin.x) / dir.x;
        float tMaxZ = Math.Abs(dir.z) < 1e-9f ? float.PositiveInfinity
            : (g.Oz + (cz + (stepZ > 0 ? 1 : 0)) * s - origin.z) / dir.z;
        float tDeltaX = Math.Abs(dir.x) < 1e-9f ? float.PositiveInfinity : s / Math.Abs(dir.x);
        float tDeltaZ = Math.Abs(dir.z) < 1e-9f ? float.PositiveInfinity : s / Math.Abs(dir.z);

        while (true)
        {
            if (CellRay(ref g, cx, cz, origin, dir, t1, out float t, out Vector3 n))
            {
                hit = new RaycastHit(this, origin + dir * t, n, t);
                return true;
            }
            float next = Math.Min(tMaxX, tMaxZ);
            if (next > t1) return false;
            if (tMaxX < tMaxZ)
            {
                cx += stepX;
                tMaxX += tDeltaX;
            }
            else
            {
                cz += stepZ;
                tMaxZ += tDeltaZ;
            }
            if (cx < 0 || cz < 0 || cx >= g.W || cz >= g.W) return false;
        }
    }

    // Narrows [t0, t1] to where origin + dir * t lies in [lo, hi] along one axis.
    private static bool Clip(float origin, float dir, float lo, float hi, ref float t0, ref float t1)
    {
        if (Math.Abs(dir) < 1e-9f) return origin >= lo && origin <= hi;
        float a = (lo - origin) / dir, b = (hi - origin) / dir;
        if (a > b)
        {
            float tmp = a;
            a = b;
            b = tmp;
        }
        t0 = Math.Max(t0, a);
        t1 = Math.Min(t1, b);
        return t0 <= t1;
    }

    // The nearer front-face hit on the two triangles of a cell, within maxDistance.
    private static bool CellRay(ref Grid g, int cx, int cz, Vector3 origin, Vector3 dir, float maxDistance, out float best, out Vector3 bestNormal)
    {
        best = float.PositiveInfinity;
        bestNormal = Vector3.up;
        Vector3 a = g.V(cx, cz), b = g.V(cx + 1, cz), c = g.V(cx + 1, cz + 1), d = g.V(cx, cz + 1);
        for (int tri = 0; tri < 2; tri++)
        {
            Vector3 n = tri == 0 ? Vector3.Cross(c - a, b - a) : Vector3.Cross(d - a, c - a);
            float dn = Vector3.Dot(n, dir);
            if (dn >= -1e-9f) continue;
            float t = Vector3.Dot(n, a - origin) / dn;
            if (t < -Eps || t > maxDistance + Eps || t >= best) continue;
            Vector3 p = origin + dir * t;
            float u = (p.x - a.x) / g.S, v = (p.z - a.z) / g.S;
            if (u < -Eps || v < -Eps || u > 1f + Eps || v > 1f + Eps) continue;
            if (tri == 0 ? u < v - Eps : u > v + Eps) continue;
            best = Math.Max(t, 0f);
            bestNormal = n.normalized;
        }
        return best <= maxDistance + Eps;
    }

    // The nearest point of the surface; the surface has no inside.
    internal override Vector3 ClosestPointTo(Vector3 position, out bool inside)
    {
        inside = false;
        Grid g;
        if (!TryGrid(out g)) return position;
        int sx = Mathf.Clamp(Mathf.FloorToInt((position.x - g.Ox) / g.S), 0, g.W - 1);
        int sz = Mathf.Clamp(Mathf.FloorToInt((position.z - g.Oz) / g.S), 0, g.W - 1);
        float best = float.PositiveInfinity;
        Vector3 bestPoint = position;
        for (int r = 0; r <= g.W; r++)
        {
            // Cells of ring r are at least (r - 1) cells away from the point in x or z.
            if ((r - 1) * g.S > best) break;
            for (int cx = sx - r; cx <= sx + r; cx++)
            {
                if (cx < 0 || cx >= g.W) continue;
                bool edge = cx == sx - r || cx == sx + r;
                for (int cz = sz - r; cz <= sz + r; cz += edge || r == 0 ? 1 : 2 * r)
                {
                    if (cz < 0 || cz >= g.W) continue;
                    CellClosest(ref g, cx, cz, position, ref best, ref bestPoint);
                }
            }
        }
        return bestPoint;
    }

    // Whether the surface comes within radius of the point: only the cells that can.
    private bool WithinDistance(ref Grid g, Vector3 p, float radius)
    {
        int x0 = Math.Max(0, Mathf.FloorToInt((p.x - radius - g.Ox) / g.S));
        int x1 = Math.Min(g.W - 1, Mathf.FloorToInt((p.x + radius - g.Ox) / g.S));
        int z0 = Math.Max(0, Mathf.FloorToInt((p.z - radius - g.Oz) / g.S));
        int z1 = Math.Min(g.W - 1, Mathf.FloorToInt((p.z + radius - g.Oz) / g.S));
        float best = radius + Eps;
        Vector3 point = p;
        for (int cx = x0; cx <= x1; cx++)
            for (int cz = z0; cz <= z1; cz++)
            {
                CellClosest(ref g, cx, cz, p, ref best, ref point);
                if (best <= radius) return true;
            }
        return false;
    }

    private static void CellClosest(ref Grid g, int cx, int cz, Vector3 p, ref float best, ref Vector3 bestPoint)
    {
        Vector3 a = g.V(cx, cz), b = g.V(cx + 1, cz), c = g.V(cx + 1, cz + 1), d = g.V(cx, cz + 1);
        // A lower bound from the cell's box first.
        float minY = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y));
        float maxY = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
        float dx = Math.Max(Math.Max(a.x - p.x, 0f), p.x - c.x);
        float dz = Math.Max(Math.Max(a.z - p.z, 0f), p.z - c.z);
        float dy = Math.Max(Math.Max(minY - p.y, 0f), p.y - maxY);
        if (dx * dx + dy * dy + dz * dz >= best * best) return;
        Consider(ClosestOnTriangle(p, a, b, c), p, ref best, ref bestPoint);
        Consider(ClosestOnTriangle(p, a, c, d), p, ref best, ref bestPoint);
    }

    private static void Consider(Vector3 q, Vector3 p, ref float best, ref Vector3 bestPoint)
    {
        float dist = Vector3.Distance(p, q);
        if (dist < best)
        {
            best = dist;
            bestPoint = q;
        }
    }

    // The point of triangle abc nearest p (by Voronoi regions of the vertices, edges and face).
    private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return a;
        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    internal override bool OverlapsSphere(Vector3 center, float radius)
    {
        Grid g;
        return TryGrid(out g) && WithinDistance(ref g, center, radius);
    }

    // The capsule's axis, tested point by point (10 cm apart) against the surface.
    internal override bool OverlapsCapsule(Vector3 p0, Vector3 p1, float radius)
    {
        Grid g;
        if (!TryGrid(out g)) return false;
        Bounds world = WorldBounds();
        Vector3 lo = Vector3.Min(p0, p1) - Vector3.one * radius, hi = Vector3.Max(p0, p1) + Vector3.one * radius;
        if (hi.x < world.min.x || lo.x > world.max.x || hi.y < world.min.y || lo.y > world.max.y
            || hi.z < world.min.z || lo.z > world.max.z) return false;
        float length = Vector3.Distance(p0, p1);
        int steps = Math.Max(1, Mathf.CeilToInt(length / CapsuleStep));
        for (int i = 0; i <= steps; i++)
            if (WithinDistance(ref g, Vector3.Lerp(p0, p1, (float)i / steps), radius)) return true;
        return false;
    }

    // A sphere whose centre is under the surface meets only its back: no hit, as with a mesh.
    internal override bool SweepSphere(Vector3 origin, float radius, Vector3 dir, float maxDistance, out RaycastHit hit, out bool overlap)
    {
        if (m_heightmap != null && m_heightmap.GetHeight(origin, out float ground) && origin.y < ground)
        {
            hit = default;
            overlap = OverlapsSphere(origin, radius);
            return false;
        }
        return base.SweepSphere(origin, radius, dir, maxDistance, out hit, out overlap);
    }

    // The box meets the surface when the height above ground takes both signs over the box.
    internal override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
    {
        if (m_heightmap == null) return false;
        Heightmap hm = m_heightmap;
        Vector3 ax = orientation * new Vector3(halfExtents.x, 0f, 0f);
        Vector3 ay = orientation * new Vector3(0f, halfExtents.y, 0f);
        Vector3 az = orientation * new Vector3(0f, 0f, halfExtents.z);
        Vector3 ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
            Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
        Bounds world = WorldBounds();
        Vector3 lo = world.min, hi = world.max;
        if (center.x + ext.x < lo.x || center.x - ext.x > hi.x || center.y + ext.y < lo.y || center.y - ext.y > hi.y
            || center.z + ext.z < lo.z || center.z - ext.z > hi.z) return false;
        float step = hm.m_scale * 0.5f;
        // The sample count per axis is capped at 16, so a large box is sampled coarsely. For
        // example, a box 20 m wide over 1 m cells gets 16 points about 1.33 m apart, and a bump
        // between samples can be missed, whereas Unity's box overlap tests the shape exactly.
        int nx = Mathf.Clamp(Mathf.CeilToInt(2f * halfExtents.x / step) + 1, 2, 16);
        int ny = Mathf.Clamp(Mathf.CeilToInt(2f * halfExtents.y / step) + 1, 2, 16);
        int nz = Mathf.Clamp(Mathf.CeilToInt(2f * halfExtents.z / step) + 1, 2, 16);
        bool above = false, below = false;
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < ny; j++)
                for (int k = 0; k < nz; k++)
                {
                    Vector3 p = center + ax * (2f * i / (nx - 1) - 1f) + ay * (2f * j / (ny - 1) - 1f) + az * (2f * k / (nz - 1) - 1f);
                    if (!hm.GetHeight(p, out float h)) continue;
                    if (p.y >= h) above = true;
                    if (p.y <= h) below = true;
                    if (above && below) return true;
                }
        return false;
    }
}
