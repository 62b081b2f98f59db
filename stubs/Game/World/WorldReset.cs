// Stand-in for the game (not the real game): clears the world's static registries when the stand-in host resets.
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class WorldReset
{
    [ModuleInitializer]
    internal static void Hook()
    {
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
