// Stand-in for the game (not the real game): liquid surfaces: the sea at ZoneSystem's water level (the stand-in
// world has no other liquid).
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar
}

public class Floating : MonoBehaviour
{
    // The level reported where there is no liquid of the kind asked for.
    private const float NoLiquid = -10000f;

    // The surface height of the liquid at a point's x and z (waves are not modelled, so waveFactor has no
    // effect); NoLiquid where there is none.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        return type == LiquidType.Water && ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : NoLiquid;
    }
}
