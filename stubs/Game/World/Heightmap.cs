// Stand-in for the game (not the real game): a terrain patch: a square grid of m_width x m_width cells of
// m_scale metres centred on the object, with a generated (base) height per vertex plus the edits of the
// TerrainComp on the same object. Each cell is two triangles split along its (x, z) to (x+1, z+1) diagonal;
// the HeightmapCollider on the object answers physics queries from the same surface.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    // The kind of land a heightmap is.
    public enum Biome
    {
        None = 0,
        Meadows = 1
    }

    public int m_width = 64;
    public float m_scale = 1f;
    internal Biome m_biome = Biome.Meadows;

    // Generated heights per vertex, (m_width + 1)^2, row by row along z: index z * (m_width + 1) + x.
    private float[] m_heights;
    // Generated heights plus the terrain edits.
    private float[] m_effective;
    private HeightmapCollider m_collider;
    private float m_minHeight, m_maxHeight;

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    private void Awake()
    {
        // A clone must not share its original's arrays.
        m_heights = m_heights != null && m_heights.Length == VertexCount ? (float[])m_heights.Clone() : new float[VertexCount];
        m_effective = null;
        s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        m_collider = GetComponent<HeightmapCollider>();
        if (m_collider == null) m_collider = gameObject.AddComponent<HeightmapCollider>();
        m_collider.m_heightmap = this;
        Rebuild();
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    internal int Stride
    {
        get { return m_width + 1; }
    }

    private int VertexCount
    {
        get { return (m_width + 1) * (m_width + 1); }
    }

    // World x and z of vertex (0, 0).
    internal Vector3 Origin
    {
        get
        {
            Vector3 c = transform.position;
            return new Vector3(c.x - m_width / 2 * m_scale, c.y, c.z - m_width / 2 * m_scale);
        }
    }

    internal float MinHeight
    {
        get { return m_minHeight; }
    }

    internal float MaxHeight
    {
        get { return m_maxHeight; }
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
            if (hm != null && hm.isActiveAndEnabled && hm.IsPointInside(point))
                return hm;
        return null;
    }

    // The biome of the heightmap under a point; None where there is none.
    internal static Biome FindBiome(Vector3 point)
    {
        Heightmap hm = FindHeightmap(point);
        return hm != null ? hm.m_biome : Biome.None;
    }

    // Every heightmap whose square comes within radius of the point in x and z.
    internal static void FindHeightmaps(Vector3 point, float radius, List<Heightmap> result)
    {
        foreach (Heightmap hm in s_heightmaps)
            if (hm != null && hm.isActiveAndEnabled && hm.IsPointInside(point, radius))
                result.Add(hm);
    }

    internal bool IsPointInside(Vector3 point, float radius = 0f)
    {
        Vector3 o = Origin;
        float size = m_width * m_scale;
        return point.x >= o.x - radius && point.x <= o.x + size + radius
            && point.z >= o.z - radius && point.z <= o.z + size + radius;
    }

    // The world position of a vertex, at its current height.
    internal Vector3 VertexPosition(int x, int z)
    {
        Vector3 o = Origin;
        return new Vector3(o.x + x * m_scale, o.y + VertexHeight(x, z), o.z + z * m_scale);
    }

    // Height of a vertex relative to the object, edits included.
    internal float VertexHeight(int x, int z)
    {
        EnsureGrid();
        x = Mathf.Clamp(x, 0, m_width);
        z = Mathf.Clamp(z, 0, m_width);
        return m_effective[z * Stride + x];
    }

    // Heights of the vertices relative to the object, edits included (index z * Stride + x).
    internal float[] EffectiveHeights
    {
        get
        {
            EnsureGrid();
            return m_effective;
        }
    }

    internal float BaseHeight(int x, int z)
    {
        EnsureGrid();
        return m_heights[Mathf.Clamp(z, 0, m_width) * Stride + Mathf.Clamp(x, 0, m_width)];
    }

    // Sets the generated heights from a function of world x and z giving world heights.
    internal void SetBaseHeights(Func<float, float, float> heightAt)
    {
        EnsureGrid();
        Vector3 o = Origin;
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
                m_heights[z * Stride + x] = heightAt(o.x + x * m_scale, o.z + z * m_scale) - o.y;
        Rebuild();
    }

    // The arrays follow m_width when it is changed after the component woke.
    private void EnsureGrid()
    {
        if (m_heights == null || m_heights.Length != VertexCount || m_effective == null || m_effective.Length != VertexCount)
            Rebuild();
    }

    // Makes a terrain patch centred at center: width x width cells of scale metres, the generated height of
    // each vertex given by heightAt(world x, world z).
    internal static Heightmap Create(Vector3 center, int width, float scale, Func<float, float, float> heightAt)
    {
        GameObject go = new GameObject("Heightmap");
        go.transform.position = center;
        Heightmap hm = go.AddComponent<Heightmap>();
        hm.m_width = width;
        hm.m_scale = scale;
        hm.SetBaseHeights(heightAt);
        return hm;
    }

    // Recomputes the surface from the generated heights and the edits of this object's TerrainComp.
    internal void Rebuild()
    {
        if (m_heights == null || m_heights.Length != VertexCount) m_heights = new float[VertexCount];
        if (m_effective == null || m_effective.Length != VertexCount) m_effective = new float[VertexCount];
        TerrainComp comp = GetComponent<TerrainComp>();
        if (comp != null && !comp.Covers(this)) comp = null;
        m_minHeight = float.PositiveInfinity;
        m_maxHeight = float.NegativeInfinity;
        for (int i = 0; i < m_heights.Length; i++)
        {
            float h = m_heights[i] + (comp != null ? comp.GetDelta(i) : 0f);
            m_effective[i] = h;
            if (h < m_minHeight) m_minHeight = h;
            if (h > m_maxHeight) m_maxHeight = h;
        }
        // Physics and the navmesh cache collider bounds and ground until something changes.
        Physics.MarkShapesChanged();
    }

    // The world height of the surface at a point's x and z; false outside this heightmap.
    internal bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!IsPointInside(worldPos)) return false;
        Vector3 o = Origin;
        float fx = (worldPos.x - o.x) / m_scale;
        float fz = (worldPos.z - o.z) / m_scale;
        int cx = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1);
        int cz = Mathf.Clamp(Mathf.FloorToInt(fz), 0, m_width - 1);
        height = o.y + CellHeight(cx, cz, fx - cx, fz - cz);
        return true;
    }

    // Height inside cell (cx, cz) at fractions (u, v) in [0, 1], on the cell's two triangles.
    internal float CellHeight(int cx, int cz, float u, float v)
    {
        float h00 = VertexHeight(cx, cz), h10 = VertexHeight(cx + 1, cz);
        float h01 = VertexHeight(cx, cz + 1), h11 = VertexHeight(cx + 1, cz + 1);
        if (u >= v) return h00 + (h10 - h00) * u + (h11 - h10) * v;
        return h00 + (h01 - h00) * v + (h11 - h01) * u;
    }

    // The upward surface normal at a point's x and z.
    public Vector3 GetNormal(Vector3 worldPos)
    {
        Vector3 o = Origin;
        float fx = (worldPos.x - o.x) / m_scale;
        float fz = (worldPos.z - o.z) / m_scale;
        int cx = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1);
        int cz = Mathf.Clamp(Mathf.FloorToInt(fz), 0, m_width - 1);
        float u = fx - cx, v = fz - cz;
        Vector3 a = VertexPosition(cx, cz), d = VertexPosition(cx + 1, cz + 1);
        Vector3 b = u >= v ? VertexPosition(cx + 1, cz) : VertexPosition(cx, cz + 1);
        Vector3 n = u >= v ? Vector3.Cross(d - a, b - a) : Vector3.Cross(b - a, d - a);
        return n.normalized;
    }

    // The vertex nearest a world point, clamped to the grid.
    internal void WorldToVertex(Vector3 worldPos, out int x, out int z)
    {
        Vector3 o = Origin;
        x = Mathf.Clamp(Mathf.FloorToInt((worldPos.x - o.x) / m_scale + 0.5f), 0, m_width);
        z = Mathf.Clamp(Mathf.FloorToInt((worldPos.z - o.z) / m_scale + 0.5f), 0, m_width);
    }

    // Whether the ground at a point was cultivated (judged at its nearest vertex).
    public static bool IsCultivated(Vector3 worldPos)
    {
        Heightmap hm = FindHeightmap(worldPos);
        if (hm == null) return false;
        TerrainComp comp = hm.GetComponent<TerrainComp>();
        if (comp == null || !comp.Covers(hm)) return false;
        hm.WorldToVertex(worldPos, out int x, out int z);
        return comp.IsCultivated(z * hm.Stride + x);
    }

    internal TerrainComp GetOrCreateTerrainComp()
    {
        TerrainComp comp = GetComponent<TerrainComp>();
        if (comp == null) comp = gameObject.AddComponent<TerrainComp>();
        comp.Attach(this);
        return comp;
    }

    internal static void Reset()
    {
        s_heightmaps.Clear();
    }
}
