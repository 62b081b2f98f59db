// Stand-in for the game (not the real game): clears the world's static registries when the stand-in host resets.
using UnityEngine;

internal static class WorldReset
{
    private static bool s_hooked;

    // Called by every registry when it first holds something; subscribes once.
    internal static void Hook()
    {
        if (s_hooked) return;
        s_hooked = true;
        StandInHost.Resetting += Clear;
    }

    private static void Clear()
    {
        ZNet.Reset();
        ZDOMan.Reset();
        ZDOExtraData.Reset();
        ZNetScene.Reset();
        ZoneSystem.Reset();
        Heightmap.Reset();
        Pathfinding.Reset();
        EnvMan.Reset();
        Location.Reset();
        MaterialMan.Reset();
    }
}
