/*
 * Finds the cheapest set of one-meter wall pieces that cuts a defended spot off from where
 * attacking agents come from. Begin lays a circular meter grid around the feet. Tick then drives
 * one Build through several phases over many frames: it waits for NavMesh tiles, raycasts each
 * column into surface nodes, and links neighbouring nodes that some agent can walk between,
 * pairing each link with a wall piece. It then runs MinCut.Solve on a pool thread while real agent
 * paths are gathered. Finish merges the cut pieces, tests them against those paths, draws them,
 * and publishes JSON and a timed label.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace ValheimMCP
{
    // The wall cut around a threatened ground spot: which walls keep the
    // attacking agents out. NavMesh reads run on the game thread; the
    // flow runs on a pool thread.
    internal static class SafeSpotCut
    {
        /// <summary>
        /// Solver limit passed to MinCut.Solve. A result flagged Exceeded is published as
        /// no_cut/too_long, and the label shows this value in meters.
        /// </summary>
        private const float MaxWall = 60f;
        /// <summary>
        /// Grid spacing in meters. Column offsets, corner positions and the radius checks all
        /// multiply by it.
        /// </summary>
        private const float Cell = 1f;
        /// <summary>
        /// Most nodes one column may hold. A column that needs more fails sampling, and the build
        /// ends as graph_incomplete.
        /// </summary>
        private const int MaxLayers = 8;
        /// <summary>
        /// Most extra surfaces allowed inside a single collider below its first hit before the
        /// column fails.
        /// </summary>
        private const int MaxColliderLayers = 16;
        /// <summary>
        /// Step below a hit before casting again inside the same collider, so the next ray does not
        /// return the same surface.
        /// </summary>
        private const float BelowHit = 0.05f;
        /// <summary>
        /// Graph size limit: sampling stops with graph_too_large once the node list grows past it.
        /// </summary>
        private const int MaxNodes = 20000;
        /// <summary>
        /// Vertical extent of each column ray: it is cast down from RayTop over RayTop - RayBottom,
        /// which is 3300 m.
        /// </summary>
        private const float RayTop = 3000f;
        private const float RayBottom = -300f;
        /// <summary>
        /// Ray hits of the same kind (water or not) closer than this in height count as one
        /// surface.
        /// </summary>
        private const float HitMerge = 0.5f;
        /// <summary>
        /// A sample within this height of an existing node in its column joins that node.
        /// </summary>
        private const float NodeMerge = 0.75f;
        /// <summary>
        /// How far NavMesh.SamplePosition may search from a surface point.
        /// </summary>
        private const float SampleRadius = 1f;
        /// <summary>
        /// A sample that lands further than this along x or z from the column centre belongs to
        /// another column and is dropped.
        /// </summary>
        private const float SampleReach = 0.75f;
        /// <summary>
        /// Largest rise that Connected accepts for a straight NavMesh raycast.
        /// </summary>
        private const float FastRise = 1.5f;
        /// <summary>Height tolerance for matching ring goals to nodes.</summary>
        private const float RingSnap = 1.5f;
        /// <summary>
        /// Milliseconds of sampling, linking or path collection allowed per Tick.
        /// </summary>
        private const double FrameBudgetMs = 4;
        /// <summary>
        /// Seconds from Begin after which an unfinished build is published as timeout.
        /// </summary>
        private const float BuildTimeout = 30f;
        /// <summary>
        /// Seconds between rounds of PokeTiles.
        /// </summary>
        private const float PokeInterval = 0.5f;
        /// <summary>
        /// For a drawn wall, the top sits WallHeight above the higher ground at each end and the
        /// bottom sits WallLift above the lower ground; the line is WallWidth wide.
        /// </summary>
        private const float WallHeight = 2f;
        private const float WallLift = 0.1f;
        private const float WallWidth = 0.08f;
        /// <summary>
        /// Height tolerance passed to MinCut.MergeWalls when it joins pieces.
        /// </summary>
        private const double HeightMerge = 1d;
        /// <summary>
        /// Label offset passed to SafeSpot.CloneCenterText.
        /// </summary>
        private const float LabelBelow = 135f;

        private static readonly Color WallColor = new Color32(50, 173, 230, 255);
        private static readonly Color MutedColor = new Color32(160, 160, 160, 255);

        /// <summary>
        /// The build in progress, or null. Cancel flags it so that a pool thread still solving it
        /// stops and its result is dropped.
        /// </summary>
        private static Build _build;
        private static int _gen;
        /// <summary>
        /// Last published JSON. Every Publish replaces it, and Clear resets it to null.
        /// </summary>
        private static string _planJson;
        /// <summary>
        /// Path buffer for Connected, created on first use. Because it is reused across calls,
        /// Connected must stay on the main thread.
        /// </summary>
        private static NavMeshPath _path;
        private static TMP_Text _label;
        /// <summary>
        /// Produces the HUD text each tick. _labelUntil holds the unscaled time it expires, which
        /// is infinity for ok and computing.
        /// </summary>
        private static Func<string> _labelLine;
        private static float _labelUntil;
        /// <summary>
        /// Wall lines currently shown. HideWalls hides them all and forgets them.
        /// </summary>
        private static readonly List<SafeSpot.WorldLine> Lines = new List<SafeSpot.WorldLine>();
        /// <summary>
        /// Fixed buffers shared by every build. A result that fills a buffer is treated as
        /// overflow, not as a complete answer.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly Vector3[] Corners = new Vector3[64];
        private static readonly CutPoint[] CornerPoints = new CutPoint[64];

        public static string PlanJson => _planJson;

        /// <summary>
        /// Starts a new computation, first dropping any running build and its walls. Early outcomes
        /// are published at once: no context, a CutRules.Precheck verdict (already_safe reports 0
        /// m), or no Pathfinding instance. Otherwise it stores a Build in Phase.Tiles and publishes
        /// computing, and Tick does the rest.
        /// </summary>
        public static void Begin(SafeSpot.CheckContext ctx)
        {
            Cancel();
            HideWalls();
            if (ctx == null)
            {
                Publish("unknown", "no_check", null, null, null);
                return;
            }
            List<SafeSpot.AgentCheck> agents = ctx.Agents;
            // Precheck treats an agent as evaluated only when it is both evaluated and ready.
            List<CutAgentState> states = agents.ConvertAll(a => new CutAgentState
            {
                Evaluated = a.Evaluated && a.Ready,
                Reachable = a.Reachable,
            });
            string reason;
            string precheck = CutRules.Precheck(ctx.Verdict, states, out reason);
            if (precheck != null)
            {
                Publish(precheck, reason, precheck == "already_safe" ? 0f : (float?)null,
                    null, agents);
                return;
            }
            Pathfinding nav = Pathfinding.instance;
            if (nav == null)
            {
                Publish("unknown", "navmesh_not_ready", null, null, agents);
                return;
            }
            Build b = new Build
            {
                Gen = ++_gen,
                Phase = Phase.Tiles,
                Ctx = ctx,
                Agents = agents,
                Feet = ctx.Feet,
                R = Mathf.CeilToInt(SafeSpot.RingMax),
                StartedAt = Time.unscaledTime,
                Mask = nav.m_layers.value,
                WaterMask = nav.m_waterLayers.value,
            };
            // Swimming agents need the column rays to stop on water surfaces, so the water layers
            // join the ray mask.
            if (agents.Exists(a => a.CanSwim)) b.Mask |= b.WaterMask;
            // Columns on the meter grid within the radius.
            int size = 2 * b.R + 1;
            b.ColumnAt = new int[size, size];
            // With R = 40 the lookup grid is 81 by 81. Cells outside the 40 m circle keep -1 and
            // get no column: offset (30, 30) gives 1800 > 1600 and is skipped, while (40, 0) lies
            // exactly on the edge and is kept.
            for (int dx = -b.R; dx <= b.R; dx++)
            for (int dz = -b.R; dz <= b.R; dz++)
            {
                b.ColumnAt[dx + b.R, dz + b.R] = -1;
                if ((dx * dx + dz * dz) * Cell * Cell > SafeSpot.RingMax * SafeSpot.RingMax) continue;
                // A column's index is its position in both Columns and ColumnNodes, which always
                // grow together.
                b.ColumnAt[dx + b.R, dz + b.R] = b.Columns.Count;
                b.Columns.Add(new Vector2Int(dx, dz));
                b.ColumnNodes.Add(new List<int>(1));
            }
            _build = b;
            Publish("unknown", "computing", null, null, agents);
        }

        /// <summary>
        /// Stops everything and forgets the last plan, so PlanJson becomes null and the label hides
        /// at once.
        /// </summary>
        public static void Clear()
        {
            Cancel();
            HideWalls();
            _planJson = null;
            _labelLine = null;
            if (_label != null && _label.gameObject.activeSelf) _label.gameObject.SetActive(false);
        }

        // Main thread: evidence collection, then the flow on a pool
        // thread, result applied on the next tick.
        public static void Tick()
        {
            Build b = _build;
            if (b != null)
            {
                // If the player or pathfinding disappears mid-build, the build is dropped and
                // reported as not_in_game.
                if (Player.m_localPlayer == null || Pathfinding.instance == null)
                {
                    Cancel();
                    HideWalls();
                    Publish("unknown", "not_in_game", null, null, b.Agents);
                }
                else
                {
                    try
                    {
                        Advance(b, Pathfinding.instance);
                    }
                    catch (Exception e)
                    {
                        Cancel();
                        Plugin.Log?.LogWarning("Safe-spot cut failed: " + e);
                        Publish("unknown", "error", null, null, b.Agents);
                    }
                }
            }
            // Runs every tick, with or without a build, so labels expire and hide on time.
            UpdateLabel();
        }

        /// <summary>
        /// Flags the build for the solver's cancellation callback and for Finish, and detaches it
        /// so later ticks ignore it.
        /// </summary>
        private static void Cancel()
        {
            if (_build != null) _build.Cancelled = true;
            _build = null;
        }

        /// <summary>
        /// Moves a build forward one step per tick. In Tiles, every PokeInterval all agents' tiles
        /// are poked; once all report ready the build moves to Sample, and after 10 s without that
        /// it fails. Sample and Edges then step through columns with Cursor under FrameBudgetMs.
        /// Sample falls into Edges within the same loop pass once its last column is done, and
        /// Edges ends by calling StartSolve.
        /// </summary>
        private static void Advance(Build b, Pathfinding nav)
        {
            float now = Time.unscaledTime;
            switch (b.Phase)
            {
                // In Solve, real paths are collected each tick while the pool thread works, and
                // Finish needs both. The timeout here applies only while paths are still being
                // gathered.
                case Phase.Solve:
                    bool confirmed = CollectPaths(b, nav);
                    if (!confirmed && now - b.StartedAt > BuildTimeout)
                    {
                        Cancel();
                        Publish("unknown", "timeout", null, null, b.Agents);
                    }
                    else if (b.Solved & confirmed)
                    {
                        Finish(b);
                    }
                    return;
            }
            // This timeout covers all earlier phases and is measured from Begin.
            if (now - b.StartedAt > BuildTimeout)
            {
                Cancel();
                Publish("unknown", "timeout", null, null, b.Agents);
                return;
            }
            // Tiles keep being poked on this schedule in later phases too, but readiness only
            // changes the phase while in Tiles.
            if (now >= b.NextPoll)
            {
                b.NextPoll = now + PokeInterval;
                bool ready = true;
                foreach (SafeSpot.AgentCheck a in b.Agents) ready &= SafeSpot.PokeTiles(nav, a);
                if (b.Phase == Phase.Tiles)
                {
                    if (ready) b.Phase = Phase.Sample;
                    else if (now - b.StartedAt >= SafeSpot.BudgetSeconds)
                    {
                        Cancel();
                        Publish("unknown", "navmesh_not_ready", null, null, b.Agents);
                    }
                    return;
                }
            }
            // Nothing is sampled until the tiles are ready.
            if (b.Phase == Phase.Tiles) return;
            if (_path == null) _path = new NavMeshPath();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.Elapsed.TotalMilliseconds < FrameBudgetMs)
            {
                if (b.Phase == Phase.Sample)
                {
                    if (b.Cursor < b.Columns.Count)
                    {
                        // A false return means a buffer or layer limit was hit, so the build stops
                        // as graph_incomplete.
                        if (!SampleColumn(b, b.Cursor++))
                        {
                            Cancel();
                            Publish("unknown", "graph_incomplete", null, null, b.Agents);
                            return;
                        }
                        if (b.Nodes.Count > MaxNodes)
                        {
                            Cancel();
                            Publish("unknown", "graph_too_large", null, null, b.Agents);
                            return;
                        }
                        continue;
                    }
                    b.Phase = Phase.Edges;
                    b.Cursor = 0;
                    // The graph is created only now, when the node count is final, and Cursor
                    // restarts for linking.
                    b.Graph = new CutGraph(b.Nodes.Count);
                }
                if (b.Cursor < b.Columns.Count) ConnectColumn(b, b.Cursor++);
                else
                {
                    StartSolve(b);
                    return;
                }
            }
        }

        // Collects the real paths from each agent's ring goals to the
        // spot within the frame budget; true once all are collected.
        private static bool CollectPaths(Build b, Pathfinding nav)
        {
            // PathAgent and PathCursor live on the Build, so collection resumes where the last
            // tick's budget ran out. Agents whose spot is off the mesh are skipped, and failed or
            // empty paths are dropped. Each kept path becomes a list of CutPoint corners for
            // CutGuard.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            List<Vector3> real = new List<Vector3>();
            while (b.PathAgent < b.Agents.Count)
            {
                SafeSpot.AgentCheck a = b.Agents[b.PathAgent];
                if (!a.SpotOnMesh || b.PathCursor >= a.Ring.Count)
                {
                    b.PathAgent++;
                    b.PathCursor = 0;
                    continue;
                }
                // The budget is checked only after the skip step, so moving past finished agents
                // never costs a frame.
                if (watch.Elapsed.TotalMilliseconds >= FrameBudgetMs) return false;
                real.Clear();
                if (nav.GetPath(a.Ring[b.PathCursor++], a.Spot, real, a.Type, true, true, true)
                    && real.Count > 0)
                {
                    var corners = new List<CutPoint>(real.Count);
                    foreach (Vector3 v in real) corners.Add(Point(v));
                    b.RealPaths.Add(corners);
                }
            }
            return true;
        }

        /// <summary>
        /// Turns one grid column into nodes. It collects the distinct surfaces a vertical ray
        /// meets, then for each agent snaps every usable surface to the NavMesh and files the
        /// sample under a node of this column. It returns false when the hit buffer, the
        /// per-collider layer count or MaxLayers is exceeded.
        /// </summary>
        private static bool SampleColumn(Build b, int column)
        {
            Vector2Int cell = b.Columns[column];
            float fx = b.Feet.x + cell.x * Cell;
            float fz = b.Feet.z + cell.y * Cell;
            int count = Physics.RaycastNonAlloc(new Vector3(fx, RayTop, fz), Vector3.down,
                Hits, RayTop - RayBottom, b.Mask);
            // A full hit buffer may have dropped surfaces, so the column is refused.
            if (count >= Hits.Length) return false;
            // Every surface the ray meets, layered downward within each
            // collider so overhangs are seen.
            var surfaces = new List<KeyValuePair<float, bool>>();
            for (int i = 0; i < count; i++)
            {
                Collider c = Hits[i].collider;
                // Water is decided by the collider's layer against WaterMask, and every deeper
                // surface of that collider inherits the result.
                bool water = c != null && ((1 << c.gameObject.layer) & b.WaterMask) != 0;
                float y = Hits[i].point.y;
                AddSurface(surfaces, y, water);
                if (c == null) continue;
                int layers = 0;
                while (y - BelowHit > RayBottom &&
                       c.Raycast(new Ray(new Vector3(fx, y - BelowHit, fz), Vector3.down),
                           out RaycastHit deeper, (y - BelowHit) - RayBottom))
                {
                    // The count rises only when a deeper surface is found, so up to
                    // MaxColliderLayers extra surfaces are allowed and one more fails the column.
                    if (layers++ == MaxColliderLayers) return false;
                    y = deeper.point.y;
                    AddSurface(surfaces, y, water);
                }
            }
            // Nearest the feet first.
            float feetY = b.Feet.y;
            // Sorting by distance from the feet height lets the surfaces nearest the spot claim
            // nodes first for each agent, which matters because new nodes stop at MaxLayers.
            surfaces.Sort((p, q) => Mathf.Abs(p.Key - feetY).CompareTo(Mathf.Abs(q.Key - feetY)));
            List<int> onColumn = b.ColumnNodes[column];
            for (int ai = 0; ai < b.Agents.Count; ai++)
            {
                SafeSpot.AgentCheck a = b.Agents[ai];
                NavMeshQueryFilter filter = a.Filter;
                foreach (KeyValuePair<float, bool> surface in surfaces)
                {
                    if (surface.Value && !a.CanSwim) continue;
                    // Swimmers are sampled SwimDepth below a water surface.
                    float groundY = surface.Value ? surface.Key - a.SwimDepth : surface.Key;
                    if (!NavMesh.SamplePosition(new Vector3(fx, groundY, fz), out NavMeshHit hit,
                        SampleRadius, filter)) continue;
                    Vector3 p = hit.position;
                    if (Mathf.Abs(p.x - fx) > SampleReach || Mathf.Abs(p.z - fz) > SampleReach)
                        continue; // not this column's ground
                    // Agent 0 samples at y 10.0 and starts a node with Y 10.0, and agent 1 at 10.4
                    // joins it because 0.4 ≤ 0.75. A second agent-0 sample at 10.5 that Connected
                    // links to 10.0 is the same surface and is dropped, while an unlinked one
                    // skips that node and starts a new one.
                    Node node = null;
                    float best = float.PositiveInfinity;
                    bool stacked = false;
                    foreach (int id in onColumn)
                    {
                        Node n = b.Nodes[id];
                        float dy = Mathf.Abs(n.Y - p.y);
                        if (dy > NodeMerge) continue;
                        if (n.Has[ai])
                        {
                            // This agent already has a sample on the node;
                            // a connected one is the same surface.
                            if (!Connected(a, n.At[ai], p)) continue;
                            stacked = true;
                            break;
                        }
                        if (dy < best)
                        {
                            best = dy;
                            node = n;
                        }
                    }
                    if (stacked) continue;
                    if (node == null)
                    {
                        if (onColumn.Count >= MaxLayers) return false;
                        // Y stays at the height of the first sample; later samples from other
                        // agents do not move it.
                        node = new Node { Column = column, Y = p.y,
                            At = new Vector3[b.Agents.Count], Has = new bool[b.Agents.Count] };
                        onColumn.Add(b.Nodes.Count);
                        b.Nodes.Add(node);
                    }
                    // Node arrays are indexed by the agent's position in b.Agents.
                    node.At[ai] = p;
                    node.Has[ai] = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops a height within HitMerge of a kept surface of the same kind, so water and ground
        /// at the same height are both kept.
        /// </summary>
        private static void AddSurface(List<KeyValuePair<float, bool>> surfaces, float y, bool water)
        {
            foreach (KeyValuePair<float, bool> s in surfaces)
                if (s.Value == water && Mathf.Abs(s.Key - y) < HitMerge) return;
            surfaces.Add(new KeyValuePair<float, bool>(y, water));
        }

        // East and north neighbours only: each shared edge once.
        private static void ConnectColumn(Build b, int column)
        {
            // Each node pair across a shared side gets an edge of capacity 1 when any agent that
            // sampled both nodes can walk between its own two samples. Pieces is appended in step
            // with AddEdge, so edge index i is piece i, and Finish relies on this to map cut edges
            // to pieces.
            Vector2Int cell = b.Columns[column];
            for (int axis = 0; axis < 2; axis++)
            {
                int nx = cell.x + (axis == 0 ? 1 : 0);
                int nz = cell.y + (axis == 1 ? 1 : 0);
                // Neighbours past the grid edge, or outside the circle (-1), are not linked.
                if (nx > b.R || nz > b.R) continue;
                int neighbour = b.ColumnAt[nx + b.R, nz + b.R];
                if (neighbour < 0) continue;
                foreach (int na in b.ColumnNodes[column])
                foreach (int nbId in b.ColumnNodes[neighbour])
                {
                    Node from = b.Nodes[na];
                    Node to = b.Nodes[nbId];
                    bool walk = false;
                    for (int ai = 0; ai < b.Agents.Count && !walk; ai++)
                        if (from.Has[ai] && to.Has[ai] && Connected(b.Agents[ai], from.At[ai], to.At[ai]))
                            walk = true;
                    if (!walk) continue;
                    b.Graph.AddEdge(na, nbId, 1);
                    b.Pieces.Add(new WallPiece
                    {
                        Axis = axis,
                        Line = axis == 0 ? cell.x + 1 : cell.y + 1,
                        Start = axis == 0 ? cell.y : cell.x,
                        Low = Mathf.Min(from.Y, to.Y),
                        High = Mathf.Max(from.Y, to.Y),
                    });
                }
            }
        }

        // True when this agent walks from p to q directly, or along a
        // complete path that stays local.
        private static bool Connected(SafeSpot.AgentCheck a, Vector3 p, Vector3 q)
        {
            // A short rise with an unobstructed NavMesh raycast is accepted at once. Otherwise a
            // complete NavMesh path is required, its corners must fit the shared buffer (1 to 63
            // of them), and CutRules.IsLocalPath judges them against the endpoints. Because it
            // uses the shared _path and corner buffers, it runs only on the main thread.
            NavMeshQueryFilter filter = a.Filter;
            if (Mathf.Abs(p.y - q.y) <= FastRise &&
                !NavMesh.Raycast(p, q, out _, filter)) return true;
            if (!NavMesh.CalculatePath(p, q, filter, _path) ||
                _path.status != NavMeshPathStatus.PathComplete) return false;
            int n = _path.GetCornersNonAlloc(Corners);
            if (n == 0 || n >= Corners.Length) return false;
            for (int i = 0; i < n; i++) CornerPoints[i] = Point(Corners[i]);
            return CutRules.IsLocalPath(CornerPoints, n, Point(p), Point(q));
        }

        /// <summary>
        /// Converts to the CutPoint form used by CutRules and CutGuard.
        /// </summary>
        private static CutPoint Point(Vector3 v) => new CutPoint(v.x, v.y, v.z);

        /// <summary>
        /// Chooses sources and sinks, moves the build to Solve and queues MinCut.Solve on the
        /// thread pool. Sources are every node in columns more than 39 m from the feet (offset (39,
        /// 10) gives 1621 &gt; 1521), plus the node under each ring goal within RingSnap. Sinks
        /// come from MinCut.Flood, seeded with the node under the feet and limited to nodes within
        /// Cell of the feet's height.
        /// </summary>
        private static void StartSolve(Build b)
        {
            CutGraph graph = b.Graph;
            Vector3 feet = b.Feet;
            var sources = new List<int>();
            float ringBand = SafeSpot.RingMax - Cell;
            // Columns in the outer band are sources.
            for (int c = 0; c < b.Columns.Count; c++)
            {
                Vector2Int cell = b.Columns[c];
                if ((cell.x * cell.x + cell.y * cell.y) * Cell * Cell <= ringBand * ringBand) continue;
                sources.AddRange(b.ColumnNodes[c]);
            }
            // Ring goals are sources too.
            foreach (SafeSpot.AgentCheck a in b.Agents)
                foreach (Vector3 goal in a.Ring)
                {
                    int n = NodeNear(b, goal, RingSnap);
                    if (n >= 0) sources.Add(n);
                }
            int start = NodeNear(b, feet, Cell);
            if (start < 0)
            {
                Cancel();
                Publish("unknown", "spot_not_on_navmesh", null, null, b.Agents);
                return;
            }
            List<Node> nodes = b.Nodes;
            List<int> sinks = MinCut.Flood(graph, new[] { start },
                i => Mathf.Abs(nodes[i].Y - feet.y) <= Cell);
            // Phase is set before queuing so the next Advance goes to the Solve branch.
            b.Phase = Phase.Solve;
            // The pool thread writes Result or Failure before the volatile Solved, so the main
            // thread sees them once it sees Solved. A cancellation exception just ends the work,
            // and Finish then ignores the build.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    b.Result = MinCut.Solve(graph, sources, sinks, MaxWall,
                        () => b.Cancelled);
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { b.Failure = e.Message; }
                b.Solved = true;
            });
        }

        /// <summary>
        /// Returns the node in the column under p whose height is nearest p.y, within maxDy. It
        /// returns -1 when p rounds outside the grid, falls in no column, or has no node close
        /// enough. On equal distances, the later node in the column wins.
        /// </summary>
        private static int NodeNear(Build b, Vector3 p, float maxDy)
        {
            int dx = Mathf.RoundToInt((p.x - b.Feet.x) / Cell);
            int dz = Mathf.RoundToInt((p.z - b.Feet.z) / Cell);
            if (dx < -b.R || dx > b.R || dz < -b.R || dz > b.R) return -1;
            int column = b.ColumnAt[dx + b.R, dz + b.R];
            if (column < 0) return -1;
            int best = -1;
            float bestDy = maxDy;
            foreach (int id in b.ColumnNodes[column])
            {
                float dy = Mathf.Abs(b.Nodes[id].Y - p.y);
                if (dy > bestDy) continue;
                bestDy = dy;
                best = id;
            }
            return best;
        }

        /// <summary>
        /// Runs on the main thread once the solve is done and the paths are collected, and only for
        /// the current, uncancelled build. Outcomes are checked in order: solver failure, no
        /// separation (level_ground), over MaxWall (too_long), an empty cut, then the path guard.
        /// Only a cut that passes all of them is drawn and published as ok with its total.
        /// </summary>
        private static void Finish(Build b)
        {
            if (!ReferenceEquals(_build, b) || b.Cancelled) return;
            _build = null;
            CutResult result = b.Result;
            if (b.Failure != null || result == null)
            {
                Plugin.Log?.LogWarning("Safe-spot cut solver failed: " + b.Failure);
                Publish("unknown", "error", null, null, b.Agents);
                return;
            }
            if (!result.Separable)
            {
                Publish("no_cut", "level_ground", null, null, b.Agents);
                return;
            }
            if (result.Exceeded)
            {
                Publish("no_cut", "too_long", null, null, b.Agents);
                return;
            }
            if (result.Edges.Count == 0)
            {
                Publish("unknown", "model_missed_path", null, null, b.Agents);
                return;
            }
            var pieces = new List<WallPiece>();
            // Cut edge indices map straight to pieces because edges and pieces were added
            // together.
            foreach (int edge in result.Edges) pieces.Add(b.Pieces[edge]);
            List<Wall> walls = MinCut.MergeWalls(pieces, HeightMerge);
            // The cut is accepted only if every real path to the spot is
            // broken by these segments as drawn.
            if (!CutGuard.AllPathsBlocked(b.RealPaths, WallSegments(b, walls), CutGuard.VerticalTolerance))
            {
                Publish("unknown", "model_missed_path", null, null, b.Agents);
                return;
            }
            ShowWalls(b, walls);
            Publish("ok", null, (float)result.Total, ToSegments(b, walls), b.Agents);
        }

        /// <summary>
        /// Corner index k lies half a cell below grid index k, so corner k is the boundary between
        /// columns k-1 and k.
        /// </summary>
        private static float CornerX(Build b, int k) => b.Feet.x + (k - 0.5f) * Cell;
        private static float CornerZ(Build b, int k) => b.Feet.z + (k - 0.5f) * Cell;

        // Both the drawn segment and the guard geometry read the merged
        // walls through this one definition.
        private static void WallEnds(Build b, Wall w, out Vector3 from, out Vector3 to)
        {
            // Axis 0 walls run along z at a fixed x, and axis 1 walls run along x at a fixed z.
            // Both ends sit at their low heights.
            if (w.Axis == 0)
            {
                float x = CornerX(b, w.Line);
                from = new Vector3(x, (float)w.LowFrom, CornerZ(b, w.From));
                to = new Vector3(x, (float)w.LowTo, CornerZ(b, w.To));
            }
            else
            {
                float z = CornerZ(b, w.Line);
                from = new Vector3(CornerX(b, w.From), (float)w.LowFrom, z);
                to = new Vector3(CornerX(b, w.To), (float)w.LowTo, z);
            }
        }

        /// <summary>
        /// Guard geometry: the plan-view line plus a height band from the wall's lowest low to its
        /// highest high.
        /// </summary>
        private static List<CutSegment> WallSegments(Build b, List<Wall> walls)
        {
            var list = new List<CutSegment>();
            foreach (Wall w in walls)
            {
                WallEnds(b, w, out Vector3 from, out Vector3 to);
                list.Add(new CutSegment
                {
                    X1 = from.x, Z1 = from.z, X2 = to.x, Z2 = to.z,
                    YLow = Math.Min(w.LowFrom, w.LowTo),
                    YHigh = Math.Max(w.HighFrom, w.HighTo),
                });
            }
            return list;
        }

        /// <summary>
        /// JSON endpoints, placed at the walls' low heights.
        /// </summary>
        private static List<KeyValuePair<Vector3, Vector3>> ToSegments(Build b, List<Wall> walls)
        {
            var list = new List<KeyValuePair<Vector3, Vector3>>();
            foreach (Wall w in walls)
            {
                WallEnds(b, w, out Vector3 from, out Vector3 to);
                list.Add(new KeyValuePair<Vector3, Vector3>(from, to));
            }
            return list;
        }

        // A thin upright rectangle on each merged wall.
        private static void ShowWalls(Build b, List<Wall> walls)
        {
            // Each wall is a four-point polyline: the lifted low end, the top above the high
            // ground at that end, the top at the other end, then that end's lifted low point.
            HideWalls();
            for (int i = 0; i < walls.Count; i++)
            {
                Wall w = walls[i];
                WallEnds(b, w, out Vector3 a, out Vector3 c);
                Vector3 aTop = a; aTop.y = (float)w.HighFrom + WallHeight;
                Vector3 cTop = c; cTop.y = (float)w.HighTo + WallHeight;
                a.y += WallLift; c.y += WallLift;
                var line = new SafeSpot.WorldLine("valheimmcp_safe_cut_" + i, WallColor, WallWidth);
                line.Show(new List<Vector3> { a, aTop, cTop, c });
                Lines.Add(line);
            }
        }

        private static void HideWalls()
        {
            foreach (SafeSpot.WorldLine l in Lines) l.Hide();
            Lines.Clear();
        }

        /// <summary>
        /// Writes the plan JSON and picks the HUD label. The JSON holds status, an optional reason,
        /// totalLength (null when absent), segments as a/b points, and the agent types. The label
        /// for ok and computing stays until the next Publish or Clear, while every other outcome
        /// shows for 4 seconds.
        /// </summary>
        private static void Publish(string status, string reason, float? total,
            List<KeyValuePair<Vector3, Vector3>> segments, List<SafeSpot.AgentCheck> agents)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"status\":").Append(Json.Str(status));
            if (reason != null) sb.Append(",\"reason\":").Append(Json.Str(reason));
            sb.Append(",\"totalLength\":").Append(total.HasValue ? N(total.Value) : "null");
            sb.Append(",\"segments\":[");
            if (segments != null)
                for (int i = 0; i < segments.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"a\":").Append(P(segments[i].Key))
                        .Append(",\"b\":").Append(P(segments[i].Value)).Append('}');
                }
            sb.Append("],\"agents\":[");
            if (agents != null)
                for (int i = 0; i < agents.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(Json.Str(agents[i].Type.ToString()));
                }
            sb.Append("]}");
            _planJson = sb.ToString();
            switch (status)
            {
                case "ok":
                    string walls = N0(total ?? 0f);
                    // The total is formatted once here; each tick the lambda only adds the
                    // language text and colour.
                    _labelLine = () => Colored(WallColor, Lang.T("WALLS ", "MUROS ") + walls + " m");
                    _labelUntil = float.PositiveInfinity;
                    break;
                case "already_safe":
                    _labelLine = () => Colored(MutedColor, Lang.T("CUT - ALREADY SAFE", "CORTE - YA ES SEGURO"));
                    _labelUntil = Time.unscaledTime + SafeSpot.ShowSeconds;
                    break;
                case "no_cut":
                    _labelLine = () => Colored(MutedColor,
                        reason == "level_ground" ? Lang.T("CUT - LEVEL GROUND, NO CUT", "CORTE - TERRENO PLANO, SIN CORTE")
                        : Lang.T("CUT - OVER ", "CORTE - MÁS DE ") + N0(MaxWall) + " m");
                    _labelUntil = Time.unscaledTime + SafeSpot.ShowSeconds;
                    break;
                default:
                    _labelLine = () => Colored(MutedColor, reason == "computing"
                        ? Lang.T("CUT - COMPUTING", "CORTE - CALCULANDO")
                        : Lang.T("CUT - UNKNOWN - ", "CORTE - DESCONOCIDO - ") + Lang.Reason(reason));
                    _labelUntil = reason == "computing" ? float.PositiveInfinity
                        : Time.unscaledTime + SafeSpot.ShowSeconds;
                    break;
            }
        }

        /// <summary>
        /// Hides the label when there is nothing to show, it has expired, or no player or visible
        /// HUD exists. Otherwise it creates the label on first need through
        /// SafeSpot.CloneCenterText, gives up for this tick if that returns null, and assigns text
        /// only when it has changed.
        /// </summary>
        private static void UpdateLabel()
        {
            if (_labelLine == null || Time.unscaledTime >= _labelUntil ||
                Player.m_localPlayer == null || Hud.instance == null || !Hud.instance.IsVisible())
            {
                if (_label != null && _label.gameObject.activeSelf) _label.gameObject.SetActive(false);
                return;
            }
            if (_label == null && (_label = SafeSpot.CloneCenterText("valheimmcp_safe_cut", -LabelBelow)) == null)
                return;
            if (!_label.gameObject.activeSelf) _label.gameObject.SetActive(true);
            string line = _labelLine();
            if (_label.text != line) _label.text = line;
        }

        /// <summary>
        /// Wraps the text in a TextMeshPro rich-text colour tag.
        /// </summary>
        private static string Colored(Color color, string text) =>
            "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";

        private static string P(Vector3 v) => "{\"x\":" + N(v.x) + ",\"y\":" + N(v.y) + ",\"z\":" + N(v.z) + "}";
        /// <summary>
        /// JSON has no NaN or infinity, so those become null. Other values use the invariant
        /// culture with up to three decimals, so 12.34567 gives 12.346.
        /// </summary>
        private static string N(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return "null";
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Whole meters for labels, so 59.6 gives 60.
        /// </summary>
        private static string N0(float v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// One walkable surface in a column. Y is its height, and for each agent index At holds
        /// that agent's NavMesh sample while Has says whether it has one.
        /// </summary>
        private sealed class Node
        {
            public int Column;
            public float Y;
            public Vector3[] At;
            public bool[] Has;
        }

        /// <summary>
        /// All state of one computation. Tick alone touches the main-thread fields, while
        /// Cancelled, Solved, Result and Failure are shared with the pool thread.
        /// </summary>
        private sealed class Build
        {
            public int Gen;
            public Phase Phase;
            public SafeSpot.CheckContext Ctx;
            public List<SafeSpot.AgentCheck> Agents;
            public Vector3 Feet;
            public int R;
            public int[,] ColumnAt;
            public CutGraph Graph;
            /// <summary>
            /// Column index shared by Sample and Edges, reset between them.
            /// </summary>
            public int Cursor;
            public float StartedAt;
            public float NextPoll;
            public int Mask;
            public int WaterMask;
            public volatile bool Cancelled;
            public volatile bool Solved;
            public CutResult Result;
            public string Failure;
            /// <summary>
            /// Resume point of CollectPaths across ticks.
            /// </summary>
            public int PathCursor;
            public int PathAgent;
            public readonly List<Vector2Int> Columns = new List<Vector2Int>();
            public readonly List<List<int>> ColumnNodes = new List<List<int>>();
            public readonly List<Node> Nodes = new List<Node>();
            public readonly List<WallPiece> Pieces = new List<WallPiece>();
            /// <summary>
            /// Real agent paths as corner lists, checked by CutGuard in Finish.
            /// </summary>
            public readonly List<IList<CutPoint>> RealPaths = new List<IList<CutPoint>>();
        }

        /// <summary>
        /// Build stages, in the order Advance runs them.
        /// </summary>
        private enum Phase { Tiles, Sample, Edges, Solve }

    }
}
