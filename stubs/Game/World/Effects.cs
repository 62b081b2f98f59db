// Stand-in for the game (not the real game): visual parts of objects: the material property overrides kept per
// object (MaterialMan), the shader property ids, and lights, mist clearing, wisps and effect areas, declared
// as plain components.
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan
{
    public static MaterialMan instance
    {
        get
        {
            if (s_instance == null) s_instance = new MaterialMan();
            return s_instance;
        }
    }

    private static MaterialMan s_instance;

    private readonly Dictionary<GameObject, Dictionary<int, Color>> m_colors = new Dictionary<GameObject, Dictionary<int, Color>>();

    // Overrides a colour property on every renderer of the object.
    public void SetValue(GameObject go, int nameID, Color value)
    {
        if (go == null) return;
        if (!m_colors.TryGetValue(go, out var props)) props = m_colors[go] = new Dictionary<int, Color>();
        props[nameID] = value;
    }

    internal static void Reset()
    {
        s_instance = null;
    }
}

public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetStableHashCode();
    public static readonly int _EmissionColor = "_EmissionColor".GetStableHashCode();
}

public class LightLod : MonoBehaviour
{
}

public class LightFlicker : MonoBehaviour
{
}

public class Demister : MonoBehaviour
{
}

public class WispSpawner : MonoBehaviour
{
}

public class EffectArea : MonoBehaviour
{
}
