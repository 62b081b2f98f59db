// Stand-in for the game (not the real game): small helpers (prefab names, flat distances) and the integer 2D
// vector used for inventory slots and zone ids.
using UnityEngine;

public static class Utils
{
    // An object's prefab name: its name without the "(Clone)" (or any other bracketed) suffix.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        if (name == null) return "";
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).TrimEnd();
    }

    // Distance in the horizontal plane.
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public struct Vector2i : System.IEquatable<Vector2i>
{
    internal int x;
    internal int y;

    internal Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public static bool operator ==(Vector2i a, Vector2i b)
    {
        return a.Equals(b);
    }

    // The language asks for it beside ==.
    public static bool operator !=(Vector2i a, Vector2i b)
    {
        return !a.Equals(b);
    }
}
