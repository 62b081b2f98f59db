// Stand-in for the game (not the real game): paths for each kind of walker. Every agent type has its navmesh
// settings (size, slope, step, whether it walks and swims); paths are asked of the engine's NavMesh. The
// navmesh is kept in tiles: a tile is built the frame after something asks for it (PokeTile), tiles around
// the local player are kept built, and a path is only answered once the tiles at both of its ends are built.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance
    {
        get { return s_instance; }
    }

    private static Pathfinding s_instance;

    // The value is also the index of the agent's settings in m_agentSettings.
    public enum AgentType
    {
        Small = 0,
        Humanoid = 1
    }

    private class AgentSettings
    {
        public AgentType m_agentType;
        public NavMeshBuildSettings m_build;
        public bool m_canWalk = true;
        public bool m_canSwim = true;
        public float m_swimDepth;
        public int m_areaMask = -1;
    }

    private class NavMeshTile
    {
        public int m_queuedFrame;
        public NavMeshDataInstance m_instance;
    }

    public float m_tileSize = 64f;
    public LayerMask m_layers;
    public LayerMask m_waterLayers;

    private List<AgentSettings> m_agentSettings = new List<AgentSettings>();
    private Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    private readonly List<NavMeshTile> m_queued = new List<NavMeshTile>();
    private readonly List<Vector3> m_tempPath = new List<Vector3>();
    private NavMeshPath m_path;

    // Corners closer than this merge when a path is cleaned up.
    private const float CleanupMergeDistance = 0.1f;
    // How far off the mesh a path's ends may be snapped to it.
    private const float SnapDistance = 1f;

    private void Awake()
    {
        s_instance = this;
        m_agentSettings = new List<AgentSettings>();
        m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
        m_path = new NavMeshPath();
        m_layers.value = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_waterLayers.value = LayerMask.GetMask("Water");
        AddAgent(AgentType.Small, 0.25f, 0.6f, 45f, 0.3f, true, 0.3f);
        AddAgent(AgentType.Humanoid, 0.4f, 1.8f, 45f, 0.5f, true, 1.5f);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void AddAgent(AgentType type, float radius, float height, float slope, float climb, bool canSwim, float swimDepth)
    {
        NavMeshBuildSettings build = NavMesh.CreateSettings();
        build.agentRadius = radius;
        build.agentHeight = height;
        build.agentSlope = slope;
        build.agentClimb = climb;
        NavMesh.SetSettings(build);
        AgentSettings settings = new AgentSettings
        {
            m_agentType = type,
            m_build = build,
            m_canSwim = canSwim,
            m_swimDepth = swimDepth,
        };
        while (m_agentSettings.Count <= (int)type) m_agentSettings.Add(null);
        m_agentSettings[(int)type] = settings;
    }

    private AgentSettings GetSettings(AgentType agentType)
    {
        int i = (int)agentType;
        return i >= 0 && i < m_agentSettings.Count ? m_agentSettings[i] : null;
    }

    private int GetAgentID(AgentType agentType)
    {
        AgentSettings settings = GetSettings(agentType);
        return settings != null ? settings.m_build.agentTypeID : -1;
    }

    private NavMeshQueryFilter Filter(AgentSettings settings)
    {
        return new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
    }

    private Vector3Int GetTile(Vector3 point, AgentType agentType)
    {
        return new Vector3Int(Mathf.FloorToInt((point.x + m_tileSize / 2f) / m_tileSize),
            Mathf.FloorToInt((point.z + m_tileSize / 2f) / m_tileSize), (int)agentType);
    }

    // Asks for a tile (x, z, agent type): it is built on the next frame if it is not already.
    private void PokeTile(Vector3Int tileID)
    {
        if (!m_tiles.TryGetValue(tileID, out NavMeshTile tile))
        {
            tile = new NavMeshTile { m_queuedFrame = Time.frameCount };
            m_tiles[tileID] = tile;
            m_queued.Add(tile);
        }
    }

    private void PokeArea(Vector3 point, AgentType agentType)
    {
        Vector3Int center = GetTile(point, agentType);
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
                PokeTile(new Vector3Int(center.x + x, center.y + z, center.z));
    }

    private bool IsBuilt(Vector3 point, AgentType agentType)
    {
        return m_tiles.TryGetValue(GetTile(point, agentType), out NavMeshTile tile) && tile.m_instance.valid;
    }

    private void Update()
    {
        // Walkers near the local player need their tiles.
        Player player = Player.m_localPlayer;
        if (player != null)
            foreach (AgentSettings settings in m_agentSettings)
                if (settings != null) PokeArea(player.transform.position, settings.m_agentType);
        // Build what was asked for before this frame.
        for (int i = m_queued.Count - 1; i >= 0; i--)
        {
            NavMeshTile tile = m_queued[i];
            if (tile.m_queuedFrame >= Time.frameCount) continue;
            tile.m_instance = new NavMeshDataInstance(true);
            m_queued.RemoveAt(i);
        }
    }

    // A path from one point to another for an agent type. With requireFullPath, only a path reaching the goal
    // counts; otherwise the path toward it is returned as far as it goes. cleanup merges corners that nearly
    // coincide and drops corners on a straight line. With endsOnMesh the ends are taken as they are;
    // otherwise each is first snapped to the navmesh within a metre.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false,
        bool cleanup = true, bool endsOnMesh = false)
    {
        path.Clear();
        AgentSettings settings = GetSettings(agentType);
        if (settings == null || !settings.m_canWalk) return false;
        if (!IsBuilt(from, agentType) || !IsBuilt(to, agentType))
        {
            PokeArea(from, agentType);
            PokeArea(to, agentType);
            return false;
        }
        NavMeshQueryFilter filter = Filter(settings);
        float snap = endsOnMesh ? 0.1f : SnapDistance;
        if (!NavMesh.SamplePosition(from, out NavMeshHit start, snap, filter)) return false;
        Vector3 goal = NavMesh.SamplePosition(to, out NavMeshHit end, snap, filter) ? end.position : to;
        if (!NavMesh.CalculatePath(start.position, goal, filter, m_path)) return false;
        if (m_path.status == NavMeshPathStatus.PathInvalid) return false;
        Vector3[] corners = m_path.corners;
        bool reached = m_path.status == NavMeshPathStatus.PathComplete && corners.Length > 0
            && Vector3.Distance(corners[corners.Length - 1], to) <= snap + 0.01f;
        if (requireFullPath && !reached) return false;
        path.AddRange(corners);
        if (cleanup) Cleanup(path);
        return path.Count > 0;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        return GetPath(from, to, m_tempPath, agentType, true, false, true);
    }

    // The nearest navmesh point within range of center for the agent type; also asks for the tile there.
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        AgentSettings settings = GetSettings(agentType);
        if (settings == null) return false;
        PokeTile(GetTile(center, agentType));
        if (!NavMesh.SamplePosition(center, out NavMeshHit hit, range, Filter(settings))) return false;
        point = hit.position;
        return true;
    }

    private static void Cleanup(List<Vector3> path)
    {
        for (int i = path.Count - 1; i > 0; i--)
            if (Vector3.Distance(path[i], path[i - 1]) < CleanupMergeDistance)
                path.RemoveAt(i == path.Count - 1 ? i - 1 : i);
        for (int i = path.Count - 2; i > 0; i--)
        {
            Vector3 a = path[i - 1], b = path[i], c = path[i + 1];
            Vector3 ab = b - a, bc = c - b;
            if (ab.sqrMagnitude < 1e-8f || bc.sqrMagnitude < 1e-8f) continue;
            if (Vector3.Dot(ab.normalized, bc.normalized) > 0.9999f) path.RemoveAt(i);
        }
    }

    internal static void Reset()
    {
        s_instance = null;
    }
}
