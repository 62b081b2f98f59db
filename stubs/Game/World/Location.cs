// Stand-in for the game (not the real game): a special place in the world (a dungeon entrance, a ruin); one
// marked no-build forbids building within its radius.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    internal bool m_noBuild = true;
    internal float m_noBuildRadius = 20f;

    private static readonly List<Location> s_allLocations = new List<Location>();

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    // Within the radius, in x and z, of an active no-build location.
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location loc in s_allLocations)
        {
            if (loc == null || !loc.isActiveAndEnabled || !loc.m_noBuild) continue;
            if (Utils.DistanceXZ(loc.transform.position, point) <= loc.m_noBuildRadius) return true;
        }
        return false;
    }

    internal static void Reset()
    {
        s_allLocations.Clear();
    }
}
