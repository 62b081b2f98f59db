// Stand-in for the game (not the real game): the world's zones: ground height from the heightmaps, the sea level
// (with a water surface collider on the "Water" layer), which zones are loaded, and the world's global keys.
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    NoCraftCost,
    NoSupportLoss
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance
    {
        get { return s_instance; }
    }

    private static ZoneSystem s_instance;

    // The sea level; far below any ground (no sea) until the world's builder sets it.
    public float m_waterLevel = -1000f;

    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    private GameObject m_water;
    private float m_waterBuiltAt = float.NaN;

    // Half the side of the square water surface around the origin.
    private const float WaterExtent = 10000f;

    private void Awake()
    {
        s_instance = this;
        UpdateWater();
    }

    private void Update()
    {
        UpdateWater();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // Keeps the water surface collider at the sea level.
    private void UpdateWater()
    {
        if (m_water != null && m_waterBuiltAt == m_waterLevel) return;
        if (m_water == null)
        {
            m_water = new GameObject("WaterSurface");
            m_water.layer = LayerMask.NameToLayer("Water");
            BoxCollider box = m_water.AddComponent<BoxCollider>();
            box.size = new Vector3(WaterExtent * 2f, 0.1f, WaterExtent * 2f);
        }
        m_water.transform.position = new Vector3(0f, m_waterLevel - 0.05f, 0f);
        m_waterBuiltAt = m_waterLevel;
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeys.Contains(key);
    }

    // The terrain's height under a point (its y is ignored); false where no heightmap covers it.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm != null && hm.GetHeight(p, out height)) return true;
        height = 0f;
        return false;
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        ZNet net = ZNet.instance;
        return net == null || net.InSimulatedArea(point);
    }

    internal static void Reset()
    {
        s_instance = null;
    }
}
