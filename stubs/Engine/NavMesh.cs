// Stand-in for the engine (not the real engine): the navigation mesh, answered from the ground Physics sees: a grid of
// 0.5 m columns whose walkable surfaces are found by downward rays (upward faces no steeper than the agent's slope, with
// room for the agent's radius and height), linked to the neighbouring column's surface when the rise is within a step
// (or within the slope on sloped ground); paths are A* over that grid, pulled straight where the grid allows. The grid
// is kept until the solid world changes, with the connected parts of each agent's grid, so a goal out of reach is
// known as such without searching the whole grid.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        // Degrees.
        public float agentSlope { get; set; }
        // The highest step the agent walks up.
        public float agentClimb { get; set; }
    }

    public struct NavMeshDataInstance
    {
        private bool m_valid;

        internal NavMeshDataInstance(bool valid) { m_valid = valid; }

        public bool valid => m_valid;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        // Bit 0 is the walkable area; a mask without it finds nothing.
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath
    {
        internal readonly List<Vector3> m_corners = new List<Vector3>();
        internal NavMeshPathStatus m_status = NavMeshPathStatus.PathInvalid;

        public NavMeshPath()
        {
        }

        public Vector3[] corners => m_corners.ToArray();
        public NavMeshPathStatus status => m_status;

        // Copies as many corners as fit and returns how many were copied.
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, m_corners.Count);
            for (int i = 0; i < n; i++) results[i] = m_corners[i];
            return n;
        }

        internal void Clear(NavMeshPathStatus status)
        {
            m_corners.Clear();
            m_status = status;
        }
    }

    public static class NavMesh
    {
        internal const float CellSize = 0.5f;
        private const float ScanTop = 10000f;
        // The search gives up after this many cells and answers the partial path toward the target, so an
        // unreachable target costs a bounded time on the main thread.
        private const int MaxExpanded = 16384;
        // A failed query numbers at most this many nodes of a part, so a large grid is numbered over several queries
        // rather than on one frame.
        private const int FloodStep = 4096;

        private static readonly Dictionary<int, NavMeshBuildSettings> s_settings = new Dictionary<int, NavMeshBuildSettings>();
        // Raw surfaces per column, walkable surfaces per agent and column, and the part of its grid each node of an agent
        // belongs to; valid while the solid colliders stay as they are.
        private static readonly Dictionary<long, Surface[]> s_surfaces = new Dictionary<long, Surface[]>();
        private static readonly Dictionary<int, Dictionary<long, Surface[]>> s_walkable = new Dictionary<int, Dictionary<long, Surface[]>>();
        private static readonly Dictionary<int, Dictionary<Node, int>> s_parts = new Dictionary<int, Dictionary<Node, int>>();
        // Each agent's flood under way: the nodes it has still to visit.
        private static readonly Dictionary<int, Queue<Node>> s_floods = new Dictionary<int, Queue<Node>>();
        private static int s_cacheStamp = -1, s_nextPart;
        private static long s_cacheShape;
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];

        private struct Surface
        {
            public float Y;
            public Vector3 Normal;
        }

        static NavMesh()
        {
            StandInHost.Resetting += Reset;
            Reset();
        }

        private static void Reset()
        {
            s_settings.Clear();
            s_nextAgentTypeId = 1;
            // The engine's built-in agent type 0.
            SetSettings(new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f });
            s_surfaces.Clear();
            s_walkable.Clear();
            s_parts.Clear();
            s_floods.Clear();
            s_cacheStamp = -1;
        }

        private static int s_nextAgentTypeId = 1;

        // A new agent type with its own id (and the built-in agent's values), already registered.
        public static NavMeshBuildSettings CreateSettings()
        {
            NavMeshBuildSettings s = s_settings[0];
            s.agentTypeID = s_nextAgentTypeId++;
            SetSettings(s);
            return s;
        }

        // Registers (or replaces) the agent type settings under their agentTypeID.
        internal static void SetSettings(NavMeshBuildSettings settings)
        {
            s_settings[settings.agentTypeID] = settings;
            s_walkable.Remove(settings.agentTypeID);
            s_parts.Remove(settings.agentTypeID);
            s_floods.Remove(settings.agentTypeID);
        }

        // The layers that carry and block walking.
        private static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        // ---- public queries ----

        // The nearest navmesh point within maxDistance of sourcePosition.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            NavMeshBuildSettings agent;
            if (!Agent(filter, out agent)) return false;
            Vector3 p;
            if (!Nearest(agent, sourcePosition, maxDistance, out p)) return false;
            hit = new NavMeshHit { position = p };
            return true;
        }

        // Walks the mesh surface in a straight line (seen from above) from source towards target; true when an edge of
        // the mesh stops it first (hit.position is then the last point reached).
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition };
            NavMeshBuildSettings agent;
            if (!Agent(filter, out agent)) return true;
            Vector3 start;
            if (!Nearest(agent, sourcePosition, Math.Max(CellSize, agent.agentClimb), out start)) return true;
            Vector3 end;
            bool blocked = Walk(agent, start, targetPosition, out end);
            hit = new NavMeshHit { position = end };
            return blocked;
        }

        // A path over the mesh: complete to the target, partial to the reachable point nearest the target, or invalid
        // (false) when the source is not on the mesh.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.Clear(NavMeshPathStatus.PathInvalid);
            NavMeshBuildSettings agent;
            if (!Agent(filter, out agent)) return false;
            float extent = Math.Max(1f, agent.agentHeight);
            Vector3 start, goal;
            if (!Nearest(agent, sourcePosition, extent, out start)) return false;
            bool goalOnMesh = Nearest(agent, targetPosition, extent, out goal);
            Node startNode, goalNode = default;
            if (!NodeAt(agent, start, out startNode)) return false;
            if (goalOnMesh && !NodeAt(agent, goal, out goalNode)) goalOnMesh = false;
            // Once the part of the grid the start lies in is known, a goal off the mesh or outside that part is out of
            // reach at once: the path goes to the node of the part nearest the target. Otherwise the search finds out,
            // and each search that fails numbers more of the start's part for the queries after it.
            Dictionary<Node, int> parts = Parts(agent);
            bool known = parts.TryGetValue(startNode, out int part) && part != Flooding(agent, parts);
            bool toGoal = goalOnMesh;
            Vector3 aim = goalOnMesh ? goal : targetPosition;
            if (known && !(goalOnMesh && parts.TryGetValue(goalNode, out int goalPart) && goalPart == part))
            {
                goalOnMesh = false;
                toGoal = true;
                goalNode = NearestIn(parts, part, targetPosition);
                aim = goalNode.Position;
            }

            List<Node> cells = Search(agent, startNode, toGoal, goalNode, aim, out bool reached);
            if (!reached && !known) Number(agent, startNode, parts);
            reached &= goalOnMesh;
            List<Vector3> points = new List<Vector3>();
            foreach (Node c in cells) points.Add(c.Position);
            points[0] = start;
            if (reached)
            {
                if (points.Count == 1) points.Add(goal);
                else points[points.Count - 1] = goal;
            }
            path.m_corners.AddRange(Pull(agent, points));
            path.m_status = reached ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // ---- the grid ----

        private struct Node : IEquatable<Node>
        {
            public int X, Z, K;
            public float Y;

            public Vector3 Position => new Vector3((X + 0.5f) * CellSize, Y, (Z + 0.5f) * CellSize);
            public bool Equals(Node o) { return X == o.X && Z == o.Z && K == o.K; }
            public override int GetHashCode() { return (X * 73856093) ^ (Z * 19349663) ^ (K * 83492791); }
        }

        private static bool Agent(NavMeshQueryFilter filter, out NavMeshBuildSettings agent)
        {
            agent = default;
            if ((filter.areaMask & 1) == 0) return false;
            return s_settings.TryGetValue(filter.agentTypeID, out agent);
        }

        private static int Cell(float v) { return (int)Math.Floor(v / CellSize); }
        private static long Key(int x, int z) { return (long)x * 1000003L + z; }

        private static void CheckCache()
        {
            if (s_cacheStamp == Physics.Stamp) return;
            s_cacheStamp = Physics.Stamp;
            // Characters walking about change the physics state but not the solid world.
            long shape = Physics.ShapeSignature(SolidMask);
            if (shape == s_cacheShape) return;
            s_cacheShape = shape;
            s_surfaces.Clear();
            s_walkable.Clear();
            s_parts.Clear();
            s_floods.Clear();
        }

        // Every upward-facing surface a ray straight down through the column's centre meets, highest first.
        private static Surface[] SurfacesOf(int x, int z)
        {
            CheckCache();
            long key = Key(x, z);
            Surface[] found;
            if (s_surfaces.TryGetValue(key, out found)) return found;
            Vector3 top = new Vector3((x + 0.5f) * CellSize, ScanTop, (z + 0.5f) * CellSize);
            int n = Physics.RaycastNonAlloc(top, Vector3.down, s_hits, 2f * ScanTop, SolidMask, QueryTriggerInteraction.Ignore);
            List<Surface> list = new List<Surface>();
            for (int i = 0; i < n; i++)
                if (s_hits[i].normal.y > 0f) list.Add(new Surface { Y = s_hits[i].point.y, Normal = s_hits[i].normal });
            list.Sort(delegate (Surface a, Surface b) { return b.Y.CompareTo(a.Y); });
            found = list.ToArray();
            s_surfaces[key] = found;
            return found;
        }

        // The surfaces of the column this agent can stand on: not too steep, and with room above.
        private static Surface[] WalkableOf(NavMeshBuildSettings agent, int x, int z)
        {
            CheckCache();
            Dictionary<long, Surface[]> table;
            if (!s_walkable.TryGetValue(agent.agentTypeID, out table))
            {
                table = new Dictionary<long, Surface[]>();
                s_walkable[agent.agentTypeID] = table;
            }
            long key = Key(x, z);
            Surface[] found;
            if (table.TryGetValue(key, out found)) return found;
            float minUp = (float)Math.Cos(agent.agentSlope * Math.PI / 180.0) - 1E-4f;
            float r = Math.Max(0.05f, agent.agentRadius);
            float low = agent.agentClimb + r + 0.05f;
            float high = Math.Max(low, agent.agentHeight - r);
            List<Surface> list = new List<Surface>();
            foreach (Surface s in SurfacesOf(x, z))
            {
                if (s.Normal.y < minUp) continue;
                Vector3 p = new Vector3((x + 0.5f) * CellSize, s.Y, (z + 0.5f) * CellSize);
                // Nothing may stand on the spot itself (a thin line up to the body), nor within the agent's radius
                // above step height.
                if (Physics.CheckCapsule(p + Vector3.up * 0.05f, p + Vector3.up * low, 0.01f, SolidMask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.CheckCapsule(p + Vector3.up * low, p + Vector3.up * high, r, SolidMask, QueryTriggerInteraction.Ignore)) continue;
                list.Add(s);
            }
            found = list.ToArray();
            table[key] = found;
            return found;
        }

        // Can the agent go between surface a (column ax, az) and surface b of a neighbouring column?
        private static bool Linked(NavMeshBuildSettings agent, Surface a, Surface b, float horizontal)
        {
            float rise = Math.Abs(a.Y - b.Y);
            if (rise <= agent.agentClimb) return true;
            // A flat-to-flat rise is a step; on sloped ground the slope itself may carry the rise.
            const float flat = 0.996f;
            if (a.Normal.y >= flat && b.Normal.y >= flat) return false;
            return rise <= (float)Math.Tan(agent.agentSlope * Math.PI / 180.0) * horizontal + 1E-3f;
        }

        // The surface of column (x, z) linked to 'from', nearest in height; false when there is none.
        private static bool Step(NavMeshBuildSettings agent, Surface from, int x, int z, float horizontal, out int k, out Surface to)
        {
            k = -1;
            to = default;
            Surface[] col = WalkableOf(agent, x, z);
            float best = float.PositiveInfinity;
            for (int i = 0; i < col.Length; i++)
            {
                float d = Math.Abs(col[i].Y - from.Y);
                if (d < best && Linked(agent, from, col[i], horizontal))
                {
                    best = d;
                    k = i;
                    to = col[i];
                }
            }
            return k >= 0;
        }

        // The grid node whose column holds p and whose surface is nearest p's height.
        private static bool NodeAt(NavMeshBuildSettings agent, Vector3 p, out Node node)
        {
            node = default;
            int x = Cell(p.x), z = Cell(p.z);
            Surface[] col = WalkableOf(agent, x, z);
            float best = float.PositiveInfinity;
            for (int i = 0; i < col.Length; i++)
            {
                float d = Math.Abs(col[i].Y - p.y);
                if (d < best)
                {
                    best = d;
                    node = new Node { X = x, Z = z, K = i, Y = col[i].Y };
                }
            }
            return best < float.PositiveInfinity;
        }

        // The nearest point of a walkable cell within maxDistance, its height read from the ground there.
        private static bool Nearest(NavMeshBuildSettings agent, Vector3 p, float maxDistance, out Vector3 point)
        {
            point = default;
            if (maxDistance < 0f || float.IsNaN(maxDistance)) return false;
            int cx = Cell(p.x), cz = Cell(p.z);
            int rings = (int)Math.Ceiling(maxDistance / CellSize) + 1;
            float best = float.PositiveInfinity;
            Vector3 bestPoint = default;
            for (int ring = 0; ring <= rings; ring++)
            {
                // Every cell of this ring is at least (ring - 1) cells away across.
                float ringMin = Math.Max(0, ring - 1) * CellSize;
                if (ringMin > maxDistance || ringMin > best) break;
                for (int x = cx - ring; x <= cx + ring; x++)
                    for (int z = cz - ring; z <= cz + ring; z++)
                    {
                        if (Math.Max(Math.Abs(x - cx), Math.Abs(z - cz)) != ring) continue;
                        float qx = Mathf.Clamp(p.x, x * CellSize, (x + 1) * CellSize);
                        float qz = Mathf.Clamp(p.z, z * CellSize, (z + 1) * CellSize);
                        float dxz2 = (qx - p.x) * (qx - p.x) + (qz - p.z) * (qz - p.z);
                        if (dxz2 > maxDistance * maxDistance) continue;
                        foreach (Surface s in WalkableOf(agent, x, z))
                        {
                            Vector3 q = new Vector3(qx, GroundAt(qx, qz, s), qz);
                            float d = Vector3.Distance(q, p);
                            if (d <= maxDistance && d < best)
                            {
                                best = d;
                                bestPoint = q;
                            }
                        }
                    }
            }
            if (float.IsPositiveInfinity(best)) return false;
            point = bestPoint;
            return true;
        }

        // The ground height at (x, z) on the surface s of that column (s is measured at the column centre).
        private static float GroundAt(float x, float z, Surface s)
        {
            const float reach = 0.6f;
            RaycastHit h;
            if (Physics.Raycast(new Vector3(x, s.Y + reach, z), Vector3.down, out h, 2f * reach, SolidMask, QueryTriggerInteraction.Ignore))
                return h.point.y;
            return s.Y;
        }

        private static readonly int[] s_dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] s_dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

        // The node reached from n by one of the eight moves, if the agent can make it (a diagonal needs both sides).
        private static bool Move(NavMeshBuildSettings agent, Node n, int dir, out Node next)
        {
            next = default;
            Surface from = WalkableOf(agent, n.X, n.Z)[n.K];
            int x = n.X + s_dx[dir], z = n.Z + s_dz[dir];
            int k;
            Surface to;
            if (dir >= 4)
            {
                Surface side;
                if (!Step(agent, from, n.X + s_dx[dir], n.Z, CellSize, out k, out side)) return false;
                if (!Step(agent, from, n.X, n.Z + s_dz[dir], CellSize, out k, out side)) return false;
                if (!Step(agent, from, x, z, CellSize * 1.41421356f, out k, out to)) return false;
            }
            else if (!Step(agent, from, x, z, CellSize, out k, out to)) return false;
            next = new Node { X = x, Z = z, K = k, Y = to.Y };
            return true;
        }

        // The numbered parts of the agent's grid: each node's part.
        private static Dictionary<Node, int> Parts(NavMeshBuildSettings agent)
        {
            CheckCache();
            if (!s_parts.TryGetValue(agent.agentTypeID, out Dictionary<Node, int> parts))
            {
                parts = new Dictionary<Node, int>();
                s_parts[agent.agentTypeID] = parts;
            }
            return parts;
        }

        // The part the agent's flood is still numbering (0 when none is under way).
        private static int Flooding(NavMeshBuildSettings agent, Dictionary<Node, int> parts)
        {
            return s_floods.TryGetValue(agent.agentTypeID, out Queue<Node> queue) && queue.Count > 0 ? parts[queue.Peek()] : 0;
        }

        // Numbers the connected part of the grid that holds the node, flooding it FloodStep nodes a call; a flood under
        // way goes on first.
        private static void Number(NavMeshBuildSettings agent, Node node, Dictionary<Node, int> parts)
        {
            if (Flooding(agent, parts) == 0)
            {
                parts[node] = ++s_nextPart;
                s_floods[agent.agentTypeID] = new Queue<Node>(new[] { node });
            }
            Queue<Node> queue = s_floods[agent.agentTypeID];
            for (int visited = 0; queue.Count > 0 && visited < FloodStep; visited++)
            {
                Node n = queue.Dequeue();
                for (int dir = 0; dir < 8; dir++)
                {
                    if (!Move(agent, n, dir, out Node m) || parts.ContainsKey(m)) continue;
                    parts[m] = parts[n];
                    queue.Enqueue(m);
                }
            }
        }

        // The node of the part nearest the target.
        private static Node NearestIn(Dictionary<Node, int> parts, int part, Vector3 target)
        {
            Node best = default;
            float bestDistance = float.PositiveInfinity;
            foreach (KeyValuePair<Node, int> e in parts)
            {
                if (e.Value != part) continue;
                float d = Vector3.Distance(e.Key.Position, target);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = e.Key;
                }
            }
            return best;
        }

        // A* from start; the node list ends at the goal when reached, else at the explored node nearest 'target'.
        private static List<Node> Search(NavMeshBuildSettings agent, Node start, bool haveGoal, Node goal, Vector3 target, out bool reached)
        {
            reached = false;
            Dictionary<Node, Node> cameFrom = new Dictionary<Node, Node>();
            Dictionary<Node, float> cost = new Dictionary<Node, float>();
            PriorityQueue<Node, float> open = new PriorityQueue<Node, float>();
            HashSet<Node> closed = new HashSet<Node>();
            cost[start] = 0f;
            open.Enqueue(start, Vector3.Distance(start.Position, target));
            Node nearest = start;
            float nearestDistance = Vector3.Distance(start.Position, target);
            int expanded = 0;
            Node end = start;
            while (open.Count > 0 && expanded < MaxExpanded)
            {
                Node n = open.Dequeue();
                if (!closed.Add(n)) continue;
                expanded++;
                if (haveGoal && n.Equals(goal))
                {
                    reached = true;
                    end = n;
                    break;
                }
                float dn = Vector3.Distance(n.Position, target);
                if (dn < nearestDistance)
                {
                    nearestDistance = dn;
                    nearest = n;
                }
                float g = cost[n];
                for (int dir = 0; dir < 8; dir++)
                {
                    Node m;
                    if (!Move(agent, n, dir, out m) || closed.Contains(m)) continue;
                    float gm = g + Vector3.Distance(n.Position, m.Position);
                    float old;
                    if (cost.TryGetValue(m, out old) && old <= gm) continue;
                    cost[m] = gm;
                    cameFrom[m] = n;
                    open.Enqueue(m, gm + Vector3.Distance(m.Position, target));
                }
            }
            if (!reached) end = nearest;
            List<Node> nodes = new List<Node>();
            for (Node c = end; ; c = cameFrom[c])
            {
                nodes.Add(c);
                if (c.Equals(start)) break;
            }
            nodes.Reverse();
            return nodes;
        }

        // Drops the points a straight walk can skip.
        private static List<Vector3> Pull(NavMeshBuildSettings agent, List<Vector3> points)
        {
            List<Vector3> corners = new List<Vector3>();
            corners.Add(points[0]);
            int i = 0;
            while (i < points.Count - 1)
            {
                int j = i + 1;
                while (j + 1 < points.Count && Clear(agent, points[i], points[j + 1])) j++;
                corners.Add(points[j]);
                i = j;
            }
            return corners;
        }

        private static bool Clear(NavMeshBuildSettings agent, Vector3 a, Vector3 b)
        {
            Vector3 end;
            return !Walk(agent, a, b, out end);
        }

        // Follows the grid along the straight line (seen from above) from start to target; true when blocked.
        private static bool Walk(NavMeshBuildSettings agent, Vector3 start, Vector3 target, out Vector3 end)
        {
            end = start;
            Node cur;
            if (!NodeAt(agent, start, out cur)) return true;
            Vector2 d = new Vector2(target.x - start.x, target.z - start.z);
            float length = d.magnitude;
            int steps = Math.Max(1, (int)Math.Ceiling(length / (CellSize * 0.25f)));
            Vector3 last = start;
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                float px = start.x + d.x * t, pz = start.z + d.y * t;
                int x = Cell(px), z = Cell(pz);
                if (x != cur.X || z != cur.Z)
                {
                    int ddx = Math.Sign(x - cur.X), ddz = Math.Sign(z - cur.Z);
                    if (Math.Abs(x - cur.X) > 1 || Math.Abs(z - cur.Z) > 1) return true;
                    int dir = 0;
                    for (int k = 0; k < 8; k++)
                        if (s_dx[k] == ddx && s_dz[k] == ddz) dir = k;
                    Node next;
                    if (!Move(agent, cur, dir, out next))
                    {
                        end = last;
                        return true;
                    }
                    cur = next;
                }
                last = new Vector3(px, cur.Y, pz);
            }
            Surface s = WalkableOf(agent, cur.X, cur.Z)[cur.K];
            end = new Vector3(target.x, GroundAt(target.x, target.z, s), target.z);
            return false;
        }
    }
}
