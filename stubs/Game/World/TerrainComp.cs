// Stand-in for the game (not the real game): the terrain edits of one Heightmap (on the same object): per vertex a
// level delta (levelling, raising, digging) and a smooth delta (within 1 m) added to the generated height, their
// sum kept within 8 m of it; and which vertices are cultivated.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
    // Largest change, up or down, edits may make to a vertex's generated height.
    internal const float MaxDelta = 8f;
    // Smoothing moves a vertex at most this far from its levelled height.
    internal const float MaxSmooth = 1f;

    private int m_width;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_cultivated;
    private Heightmap m_hmap;

    internal void Attach(Heightmap hmap)
    {
        int count = (hmap.m_width + 1) * (hmap.m_width + 1);
        if (m_hmap == hmap && m_levelDelta != null && m_levelDelta.Length == count) return;
        m_hmap = hmap;
        m_width = hmap.m_width;
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_cultivated = new bool[count];
    }

    internal bool Covers(Heightmap hmap)
    {
        return m_hmap == hmap && m_width == hmap.m_width && m_levelDelta != null;
    }

    // The clamped total edit of a vertex by its index.
    internal float GetDelta(int index)
    {
        if (m_levelDelta == null || index < 0 || index >= m_levelDelta.Length) return 0f;
        return Mathf.Clamp(m_levelDelta[index] + m_smoothDelta[index], -MaxDelta, MaxDelta);
    }

    internal bool IsCultivated(int index)
    {
        return m_cultivated != null && index >= 0 && index < m_cultivated.Length && m_cultivated[index];
    }

    // The edits of the heightmap that covers the point, or null.
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Heightmap hm = Heightmap.FindHeightmap(pos);
        if (hm == null) return null;
        TerrainComp comp = hm.GetComponent<TerrainComp>();
        return comp != null && comp.Covers(hm) ? comp : null;
    }

    // Applies an operation centred at pos to every heightmap it reaches.
    internal static void ApplyToAll(Vector3 pos, TerrainOp.Settings settings)
    {
        List<Heightmap> maps = new List<Heightmap>();
        Heightmap.FindHeightmaps(pos, settings.GetRadius(), maps);
        foreach (Heightmap hm in maps)
            hm.GetOrCreateTerrainComp().DoOperation(pos, settings);
    }

    // Level, then raise (or lower, with a negative delta), then smooth, each within its own radius.
    internal void DoOperation(Vector3 pos, TerrainOp.Settings settings)
    {
        if (m_hmap == null) return;
        Heightmap hm = m_hmap;
        // The operation is centred on the vertex nearest its position, as the level planner reads a strike.
        hm.WorldToVertex(pos, out int vx, out int vz);
        Vector3 vertex = hm.VertexPosition(vx, vz);
        pos = new Vector3(vertex.x, pos.y, vertex.z);
        // Each step reads the surface the previous one left.
        if (settings.m_level)
        {
            ForVertices(pos, settings.m_levelRadius, (i, x, z, d) => SetHeight(i, x, z, pos.y));
            hm.Rebuild();
        }
        if (settings.m_raise && settings.m_raiseRadius > 0f)
        {
            float r = settings.m_raiseRadius;
            float delta = settings.m_raiseDelta;
            ForVertices(pos, r, (i, x, z, d) =>
            {
                float w = (float)Math.Pow(1f - d / r, settings.m_raisePower);
                float cur = Height(x, z);
                float target = pos.y + delta * w;
                float step = delta * w;
                // A raise goes towards the bump's height by at most the bump's weight; a dig (a negative delta) cuts
                // down to its height whatever lies above it.
                float next = delta >= 0f ? Math.Max(cur, Math.Min(target, cur + step)) : Math.Min(cur, target);
                if (next != cur) SetHeight(i, x, z, next);
            });
            hm.Rebuild();
        }
        if (settings.m_cultivate && settings.m_paintRadius > 0f)
            ForVertices(pos, settings.m_paintRadius, (i, x, z, d) => m_cultivated[i] = true);
        if (settings.m_smooth && settings.m_smoothRadius > 0f)
        {
            float r = settings.m_smoothRadius;
            float sum = 0f;
            int count = 0;
            ForVertices(pos, r, (i, x, z, d) =>
            {
                sum += Height(x, z);
                count++;
            });
            if (count > 0)
            {
                float mean = sum / count;
                ForVertices(pos, r, (i, x, z, d) =>
                {
                    float w = (float)Math.Pow(1f - d / r, settings.m_smoothPower);
                    float cur = Height(x, z);
                    float next = cur + (mean - cur) * w;
                    float total = Mathf.Clamp(next - BaseWorld(x, z), -MaxDelta, MaxDelta);
                    m_smoothDelta[i] = Mathf.Clamp(total - m_levelDelta[i], -MaxSmooth, MaxSmooth);
                });
                hm.Rebuild();
            }
        }
    }

    private float Height(int x, int z)
    {
        return m_hmap.transform.position.y + m_hmap.VertexHeight(x, z);
    }

    private float BaseWorld(int x, int z)
    {
        return m_hmap.transform.position.y + m_hmap.BaseHeight(x, z);
    }

    // Sets a vertex's world height through its level delta, within the allowed change.
    private void SetHeight(int index, int x, int z, float worldHeight)
    {
        float total = Mathf.Clamp(worldHeight - BaseWorld(x, z), -MaxDelta, MaxDelta);
        m_levelDelta[index] = total - m_smoothDelta[index];
    }

    // Every vertex within radius of pos in x and z, with its index, grid position and distance.
    private void ForVertices(Vector3 pos, float radius, Action<int, int, int, float> f)
    {
        Heightmap hm = m_hmap;
        Vector3 o = hm.Origin;
        float s = hm.m_scale;
        int x0 = Math.Max(0, Mathf.FloorToInt((pos.x - radius - o.x) / s));
        int x1 = Math.Min(m_width, Mathf.CeilToInt((pos.x + radius - o.x) / s));
        int z0 = Math.Max(0, Mathf.FloorToInt((pos.z - radius - o.z) / s));
        int z1 = Math.Min(m_width, Mathf.CeilToInt((pos.z + radius - o.z) / s));
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                float dx = o.x + x * s - pos.x, dz = o.z + z * s - pos.z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                if (d > radius) continue;
                f(z * (m_width + 1) + x, x, z, d);
            }
    }
}
