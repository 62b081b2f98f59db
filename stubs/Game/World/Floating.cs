// Stand-in for the game (not the real game): liquid surfaces: the sea at ZoneSystem's water level, and liquid
// pools (tar or water) the world's builder adds as boxes whose top is the surface.
using System.Collections.Generic;
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar
}

public class Floating : MonoBehaviour
{
    // The level reported where there is no liquid of the kind asked for.
    internal const float NoLiquid = -10000f;

    private struct Pool
    {
        public LiquidType Type;
        public Bounds Area;
    }

    private static readonly List<Pool> s_pools = new List<Pool>();

    // The surface height of the liquid at a point's x and z (waves are not modelled, so waveFactor has no
    // effect); NoLiquid where there is none.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        float level = NoLiquid;
        if (type == LiquidType.Water && ZoneSystem.instance != null) level = ZoneSystem.instance.m_waterLevel;
        foreach (Pool pool in s_pools)
        {
            Bounds a = pool.Area;
            if (pool.Type == type && p.x >= a.min.x && p.x <= a.max.x && p.z >= a.min.z && p.z <= a.max.z
                && p.y >= a.min.y)
                level = Mathf.Max(level, a.max.y);
        }
        return level;
    }

    internal static void AddPool(LiquidType type, Bounds area)
    {
        WorldReset.Hook();
        s_pools.Add(new Pool { Type = type, Area = area });
    }

    internal static void Reset()
    {
        s_pools.Clear();
    }
}
