/*
 * Decides with plain double arithmetic whether a navigation change can separate places. CutRules
 * gates the work and judges whether a recorded path counts as local. CutGuard tests path legs
 * against wall segments in the XZ plane. MinCut computes a minimum edge cut between two node sets,
 * floods the allowed nodes and merges wall pieces into runs. Solve builds a private Dinic network
 * with a super source and a super sink, runs phases of level BFS and augmenting walks, and then
 * reads the cut off the residual graph. No state is shared between calls, because each call
 * allocates its own arrays.
 */
using System;
using System.Collections.Generic;

// Cut logic over a navigation surface graph (CutGraph). The min cut is Dinic max flow between
// the source side and the sink side. Flood is a breadth-first fill from seeds. MergeWalls merges
// scanned wall pieces into walls. Nothing here touches Unity.
namespace ValheimMCP
{
    /// <summary>
    /// Result of a min cut. Exceeded = the flow went over the limit (no cut was enumerated);
    /// !Separable = some node is both a source and a sink. SourceSide marks the nodes on the
    /// source side of the cut; edge i is cut when SourceSide[U] differs from SourceSide[V].
    /// Edge indices are ascending and Total is their capacity sum.
    /// </summary>
    internal sealed class CutResult
    {
        /// <summary>
        /// Set when the flow passed the limit. Total then holds the flow reached, which can
        /// overshoot the limit by the last augmenting path, SourceSide stays all false and Edges
        /// stays empty.
        /// </summary>
        public bool Exceeded;
        /// <summary>
        /// Cleared when a node is in both sets. Solve then returns before any flow work, leaving
        /// Total 0 and Edges empty.
        /// </summary>
        public bool Separable = true;
        public double Total;
        /// <summary>
        /// Sized to the graph's node count, so the super source and super sink are not included.
        /// </summary>
        public bool[] SourceSide;
        /// <summary>Cut edges, sorted ascending by edge index.</summary>
        public readonly List<int> Edges = new List<int>();
    }

    /// <summary>
    /// A run of wall pieces along one boundary line, merged into one region. Axis and Line
    /// identify the line; the run covers From up to (not including) To.
    /// LowFrom/HighFrom are the height-span of the first piece, LowTo/HighTo of the last.
    /// </summary>
    internal sealed class Wall
    {
        public int Axis, Line;
        public int From, To;
        /// <summary>
        /// Each pair is one piece's Low and High. The To pair moves as pieces join, and it is what
        /// the next piece is compared against.
        /// </summary>
        public double LowFrom, HighFrom, LowTo, HighTo;
    }

    /// <summary>
    /// 3D position for CutRules and CutGuard, in world meters. Y is height.
    /// </summary>
    internal struct CutPoint
    {
        public double X, Y, Z;
        public CutPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    /// <summary>
    /// Pure rules of the safe-spot wall cut. Kept free of Unity types.
    /// </summary>
    internal static class CutRules
    {
        // Local-path envelope. A path is local only if it stays within LocalCorridor of the
        // straight segment p–q at every corner AND its total length is at most
        // LocalFactor * |p–q| + LocalSlack.
        public const double LocalFactor = 1.5;
        public const double LocalSlack = 0.5;
        public const double LocalCorridor = 1.5;
        // Within this radius of q counts as having reached it.
        public const double EndTolerance = 0.5;

        /// <summary>
        /// The reachability precheck. Returns the early reply code when the operation cannot
        /// run ("already_safe"/"unknown"), or null to continue. A failed evaluation is unknown,
        /// never unreachable.
        /// </summary>
        public static string Precheck(string verdict, IList<CutAgentState> agents, out string reason)
        {
            // Cleared up front so that the null return (continue) and already_safe both carry no
            // reason.
            reason = null;
            // No agents means nothing was evaluated, so this reports unknown rather than already
            // safe.
            if (verdict == "unknown" || agents.Count == 0)
            {
                reason = "check_unknown";
                return "unknown";
            }
            bool reachable = false;
            foreach (CutAgentState agent in agents)
            {
                // One unevaluated agent makes the whole check unknown, even if an agent before it
                // was reachable.
                if (!agent.Evaluated)
                {
                    reason = "navmesh_not_ready";
                    return "unknown";
                }
                reachable |= agent.Reachable;
            }
            // Returns null (go ahead) when at least one agent can reach, and already_safe when
            // every agent was evaluated and none can.
            return reachable ? null : "already_safe";
        }

        /// <summary>
        /// Whether the first `count` corners form a local path from p to q: the last corner must
        /// be within EndTolerance of q, the path (p→first corner→corners…) may measure at most
        /// LocalFactor·|p–q| + LocalSlack, and every corner must stay within LocalCorridor of
        /// the segment p–q.
        /// </summary>
        public static bool IsLocalPath(IList<CutPoint> corners, int count, CutPoint p, CutPoint q)
        {
            // The count bound keeps corners[count - 1] in range, and reaching q is tested before
            // the costlier checks.
            if (count <= 0 || count > corners.Count
                || Distance(corners[count - 1], q) >= EndTolerance)
                return false;
            // Length starts at p, which is not itself a corner. Example: p (0,0,0) and q (10,0,0)
            // allow at most 1.5·10 + 0.5 = 15.5 m. Corners (5,1,0) and (10,0,0) measure about 5.10
            // + 5.10 = 10.20 and pass.
            double length = Distance(p, corners[0]);
            for (int i = 1; i < count; i++)
                length += Distance(corners[i - 1], corners[i]);
            // Lengths are 3D, so climbing counts toward the budget as well.
            if (length > LocalFactor * Distance(p, q) + LocalSlack)
                return false;
            // The corridor is a capsule of radius LocalCorridor around p–q, measured in 3D.
            for (int i = 0; i < count; i++)
                if (DistanceToSegment(corners[i], p, q) > LocalCorridor)
                    return false;
            return true;
        }

        private static double Distance(CutPoint a, CutPoint b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            // Plain Euclidean distance over all three axes.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static double DistanceToSegment(CutPoint c, CutPoint p, CutPoint q)
        {
            // Projects c onto the line through p and q, clamps the parameter to the segment and
            // measures to that closest point. Example: c (5,1,0), p (0,0,0) and q (10,0,0) give t
            // = 50/100 = 0.5, closest point (5,0,0) and distance 1.
            double vx = q.X - p.X, vy = q.Y - p.Y, vz = q.Z - p.Z;
            double len2 = vx * vx + vy * vy + vz * vz;
            // When p and q coincide, len2 is 0, so t is 0 and the result is the distance to p.
            double t = len2 > 0
                ? ((c.X - p.X) * vx + (c.Y - p.Y) * vy + (c.Z - p.Z) * vz) / len2
                : 0;
            // Points beyond either end measure to that end rather than to the infinite line.
            t = Math.Max(0, Math.Min(1, t));
            return Distance(c, new CutPoint(p.X + t * vx, p.Y + t * vy, p.Z + t * vz));
        }
    }

    /// <summary>
    /// Pure geometry for the safe-spot wall cut's checks, in world XZ meters (Y is height).
    /// Unity-free.
    /// </summary>
    internal static class CutGuard
    {
        // Height slack when matching a crossing against a wall's span.
        public const double VerticalTolerance = 2.0;

        /// <summary>
        /// Whether world-XZ segment a→b crosses wall w's XZ segment at a height inside the
        /// wall span (± tolerance). Parallel walls never cross; crossings exactly at the
        /// endpoints count.
        /// </summary>
        public static bool LegCrossesWall(CutPoint a, CutPoint b, CutSegment w, double tolerance)
        {
            // Solves a + t·d = w1 + u·e in the XZ plane with 2D cross products, where t is the
            // fraction along the leg and u the fraction along the wall. Example: leg
            // (0,·,0)→(2,·,0) and wall (1,·,-1)→(1,·,1) give denom 4, t = 0.5 and u = 0.5.
            double dx = b.X - a.X, dz = b.Z - a.Z;
            double wx = w.X2 - w.X1, wz = w.Z2 - w.Z1;
            double denom = dx * wz - dz * wx;
            // Parallel or collinear legs, including a leg lying along the wall, and zero-length
            // legs or walls give a near-zero determinant and are treated as not crossing.
            if (Math.Abs(denom) < 1e-12)
                return false;
            double rx = w.X1 - a.X, rz = w.Z1 - a.Z;
            double t = (rx * wz - rz * wx) / denom;
            double u = (rx * dz - rz * dx) / denom;
            // The 1e-9 slack lets crossings exactly at either end of the leg or the wall count.
            if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9)
                return false;
            // Height is interpolated along the leg at the crossing point and compared only with
            // the wall's YLow–YHigh span widened by tolerance.
            double y = a.Y + t * (b.Y - a.Y);
            return y >= w.YLow - tolerance && y <= w.YHigh + tolerance;
        }

        /// <summary>
        /// Whether polyline `corners[0..count-1]` crosses any of `walls` (see LegCrossesWall
        /// for the endpoint rule).
        /// </summary>
        public static bool PathBlocked(IList<CutPoint> corners, int count,
            IList<CutSegment> walls, double tolerance)
        {
            // Starts at the second corner so that each leg joins two consecutive corners. Fewer
            // than two corners means no legs, so the path is not blocked.
            for (int i = 1; i < count; i++)
                foreach (CutSegment wall in walls)
                    if (LegCrossesWall(corners[i - 1], corners[i], wall, tolerance))
                        return true;
            return false;
        }

        /// <summary>
        /// Whether every path crosses some wall. Vacuously true without paths.
        /// </summary>
        public static bool AllPathsBlocked(IEnumerable<IList<CutPoint>> paths,
            IList<CutSegment> walls, double tolerance)
        {
            // Stops at the first path that gets through. With no walls every path counts as
            // unblocked, so the result is false as soon as one path exists.
            foreach (IList<CutPoint> path in paths)
                if (!PathBlocked(path, path.Count, walls, tolerance))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Dinic max flow over double capacities; the min cut is the set of edges crossing from the
    /// source-reachable side of the residual graph. Iterative (no recursion) so deep graphs
    /// cannot blow the stack.
    /// </summary>
    internal static class MinCut
    {
        /// <summary>
        /// Residuals at or below Eps count as saturated, which absorbs rounding from double
        /// subtraction.
        /// </summary>
        private const double Eps = 1e-9;
        /// <summary>
        /// Capacity of the super source and super sink arcs. It is large enough that the cut never
        /// picks them while graph capacities stay far below it.
        /// </summary>
        private const double Inf = 1e18;

        /// <summary>
        /// Min cut between node sets `sources` and `sinks`. If `limit` is finite, the solve stops
        /// once the flow exceeds it and reports Exceeded. `cancelled` is polled once per BFS
        /// phase; when it returns true an OperationCanceledException is thrown. A node in both
        /// sets marks the result contradictory.
        /// </summary>
        public static CutResult Solve(CutGraph g, IEnumerable<int> sources, IEnumerable<int> sinks,
            double limit = double.PositiveInfinity, Func<bool> cancelled = null)
        {
            int n = g.NodeCount;
            var result = new CutResult { SourceSide = new bool[n] };
            // The flag arrays drop duplicate ids, so each node gets only one super arc. An id
            // outside 0..NodeCount-1 throws IndexOutOfRangeException.
            var srcSet = new bool[n];
            var snkSet = new bool[n];
            var src = new List<int>();
            var snk = new List<int>();
            foreach (int s in sources)
                if (!srcSet[s]) { srcSet[s] = true; src.Add(s); }
            foreach (int t in sinks)
                if (!snkSet[t]) { snkSet[t] = true; snk.Add(t); }
            // Checked before any flow work, because a node in both sets can never be separated.
            for (int i = 0; i < n; i++)
                if (srcSet[i] && snkSet[i])
                {
                    result.Separable = false;
                    return result;
                }

            // Nodes n and n+1 are the super source S and the super sink T. The arc hint counts two
            // arcs per AddPair call.
            var m = new Dinic(n + 2, g.EdgeCount * 2 + (src.Count + snk.Count) * 2);
            int S = n, T = n + 1;
            // Each graph edge is undirected: one arc pair carries its capacity both ways, so the
            // edge can be cut in either direction.
            for (int e = 0; e < g.EdgeCount; e++)
                m.AddPair(g.U(e), g.V(e), g.Capacity(e), g.Capacity(e));
            // Infinite super arcs tie every source to S and every sink to T, which turns the
            // multi-terminal cut into a single S–T cut. Their reverse capacity is 0.
            foreach (int s in src) m.AddPair(S, s, Inf, 0);
            foreach (int t in snk) m.AddPair(t, T, Inf, 0);

            result.Total = m.Run(S, T, limit, cancelled);
            // Only exceeding counts, so a flow exactly equal to limit still produces a cut.
            if (result.Total > limit)
            {
                result.Exceeded = true;
                return result;
            }

            // Nodes still reachable from S through unsaturated residual arcs form the source side.
            // By max-flow min-cut, every graph edge leaving that set is saturated.
            bool[] sourceSide = m.Reachable(S);
            // Copies only the first n entries, which drops S and T.
            Array.Copy(sourceSide, result.SourceSide, n);
            double sum = 0;
            // Scanning in edge order keeps Edges ascending. Total is then rebuilt from the cut
            // edges' original capacities, which match the flow up to Eps.
            for (int e = 0; e < g.EdgeCount; e++)
            {
                // An edge is cut when its two ends lie on different sides, whichever end is U.
                if (sourceSide[g.U(e)] == sourceSide[g.V(e)])
                    continue;
                result.Edges.Add(e);
                sum += g.Capacity(e);
            }
            result.Total = sum;
            return result;
        }

        /// <summary>
        /// Breadth-first flood over graph nodes that pass `allowed`, starting from `seeds`.
        /// Returns the nodes reached, in BFS order (adjacency scan order, so deterministic).
        /// </summary>
        public static List<int> Flood(CutGraph g, IEnumerable<int> seeds, Func<int, bool> allowed)
        {
            var adj = Adjacency(g);
            var seen = new bool[g.NodeCount];
            var queue = new Queue<int>();
            var reached = new List<int>();
            // Seeds are filtered by allowed and deduplicated through seen, so a seed that fails
            // allowed is never reached.
            foreach (int s in seeds)
                if (!seen[s] && allowed(s))
                {
                    // Marking a node when it is enqueued, not when it is dequeued, keeps each node
                    // in the queue at most once.
                    seen[s] = true;
                    queue.Enqueue(s);
                }
            while (queue.Count > 0)
            {
                int node = queue.Dequeue();
                reached.Add(node);
                foreach (int e in adj[node])
                {
                    // Takes the far end of the incident edge. For a self-loop both ends are node,
                    // which is already seen, so it is skipped.
                    int other = g.U(e) == node ? g.V(e) : g.U(e);
                    if (!seen[other] && allowed(other))
                    {
                        seen[other] = true;
                        queue.Enqueue(other);
                    }
                }
            }
            return reached;
        }

        /// <summary>Node → incident edge ids, in edge creation order.</summary>
        public static List<int>[] Adjacency(CutGraph g)
        {
            // The capacity of 4 is only an initial list size.
            var adj = new List<int>[g.NodeCount];
            for (int i = 0; i < adj.Length; i++)
                adj[i] = new List<int>(4);
            for (int e = 0; e < g.EdgeCount; e++)
            {
                adj[g.U(e)].Add(e);
                // A self-loop is listed once, so Flood does not scan it twice.
                if (g.V(e) != g.U(e))
                    adj[g.V(e)].Add(e);
            }
            return adj;
        }

        /// <summary>
        /// Merge wall pieces into walls: pieces on one boundary line with adjacent starts and
        /// height-spans within `heightTolerance` of the previous piece become one wall.
        /// </summary>
        public static List<Wall> MergeWalls(IEnumerable<WallPiece> pieces, double heightTolerance)
        {
            var sorted = new List<WallPiece>(pieces);
            // Sorting by axis, line, start and then low groups each line's pieces in order along
            // it. Every wall of the current line therefore sits at the end of walls.
            sorted.Sort((a, b) =>
            {
                if (a.Axis != b.Axis) return a.Axis.CompareTo(b.Axis);
                if (a.Line != b.Line) return a.Line.CompareTo(b.Line);
                if (a.Start != b.Start) return a.Start.CompareTo(b.Start);
                return a.Low.CompareTo(b.Low);
            });
            var walls = new List<Wall>();
            // Scan back over the current (axis, line) run only; earlier walls belong to other
            // lines.
            foreach (WallPiece p in sorted)
            {
                Wall host = null;
                // Newest walls are tried first. A piece joins a wall whose To equals its Start,
                // meaning the wall's last piece sits one step before it, and whose last heights
                // are within tolerance.
                for (int k = walls.Count - 1; k >= 0; k--)
                {
                    Wall w = walls[k];
                    if (w.Axis != p.Axis || w.Line != p.Line)
                        break;
                    // Heights are compared only with the wall's last piece, so a slope can chain:
                    // with tolerance 0.5, lows 0, 0.4 and 0.8 all join one wall. Two pieces at the
                    // same start never join each other, because To is already start + 1.
                    if (w.To != p.Start
                        || Math.Abs(w.LowTo - p.Low) > heightTolerance
                        || Math.Abs(w.HighTo - p.High) > heightTolerance)
                        continue;
                    host = w;
                    break;
                }
                if (host == null)
                {
                    // A new wall covers one step, From = Start and To = Start + 1, with both
                    // height pairs taken from this piece. Example: starts 4, 5 and 6 on one line
                    // with equal heights end as From 4, To 7.
                    walls.Add(new Wall
                    {
                        Axis = p.Axis,
                        Line = p.Line,
                        From = p.Start,
                        To = p.Start + 1,
                        LowFrom = p.Low,
                        HighFrom = p.High,
                        LowTo = p.Low,
                        HighTo = p.High,
                    });
                }
                else
                {
                    // Extending moves only the To end, so the From heights keep the first piece's
                    // span.
                    host.To = p.Start + 1;
                    host.LowTo = p.Low;
                    host.HighTo = p.High;
                }
            }
            return walls;
        }

        /// <summary>
        /// Residual network kept as singly linked arc lists per node. _head[u] is u's newest arc,
        /// _next chains to older ones, _to is an arc's target and _res its remaining capacity.
        /// </summary>
        private sealed class Dinic
        {
            private readonly int _n;
            private readonly int[] _head;
            private readonly List<int> _to;
            private readonly List<int> _next;
            private readonly List<double> _res;
            private int[] _level, _it, _path;

            public Dinic(int n, int arcs)
            {
                _n = n;
                _head = new int[n];
                // -1 marks the end of a node's arc list.
                for (int i = 0; i < n; i++)
                    _head[i] = -1;
                _to = new List<int>(arcs);
                _next = new List<int>(arcs);
                _res = new List<double>(arcs);
            }

            /// <summary>
            /// The two arcs get consecutive indices that start at an even one, so an arc's partner
            /// is always a ^ 1. Augment and its retreat step rely on this.
            /// </summary>
            public void AddPair(int u, int v, double cap, double reverseCap)
            {
                Arc(u, v, cap);
                Arc(v, u, reverseCap);
            }

            private void Arc(int u, int v, double cap)
            {
                _to.Add(v);
                _res.Add(cap);
                _next.Add(_head[u]);
                // New arcs are pushed at the list head, so a node's arcs are scanned newest first.
                _head[u] = _to.Count - 1;
            }

            public double Run(int s, int t, double limit, Func<bool> cancelled)
            {
                // Per-run work arrays: BFS levels, each node's current-arc pointer, and the arc
                // stack of the walk in progress.
                _level = new int[_n];
                _it = new int[_n];
                _path = new int[_n];
                double flow = 0;
                // Each phase rebuilds levels from s. The loop ends when t is unreachable in the
                // residual graph or the flow has passed limit. Because limit is checked before
                // each augment, the returned flow can exceed limit by one path.
                while (flow <= limit && Levels(s, t))
                {
                    // Cancellation is polled only between phases, after the level BFS, so a long
                    // phase runs to its end first.
                    if (cancelled != null && cancelled())
                        throw new OperationCanceledException();
                    // Resets every node's current arc to its list head for the new phase. Augment
                    // advances these pointers so that arcs found useless are not scanned again.
                    Array.Copy(_head, _it, _n);
                    double f;
                    // The phase ends once Augment finds no path worth more than Eps.
                    while (flow <= limit && (f = Augment(s, t)) > Eps)
                        flow += f;
                }
                return flow;
            }

            private bool Levels(int s, int t)
            {
                // BFS from s through arcs with residual above Eps. The levels define the layered
                // graph that Augment must follow.
                for (int i = 0; i < _n; i++)
                    _level[i] = -1;
                var queue = new Queue<int>();
                _level[s] = 0;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int u = queue.Dequeue();
                    for (int a = _head[u]; a >= 0; a = _next[a])
                    {
                        int v = _to[a];
                        if (_level[v] >= 0 || _res[a] <= Eps)
                            continue;
                        _level[v] = _level[u] + 1;
                        queue.Enqueue(v);
                    }
                }
                // If t is unreached, no augmenting path exists and the flow is maximal.
                return _level[t] >= 0;
            }

            /// <summary>One augmenting path along the level graph; 0 when none remains.</summary>
            private double Augment(int s, int t)
            {
                // Depth-first walk from s, kept on the explicit _path stack of arc ids. A
                // level-increasing path has fewer than _n arcs, so the array never overflows.
                int len = 0;
                int u = s;
                while (true)
                {
                    if (u == t)
                    {
                        // The bottleneck is the smallest residual on the path. It is taken from
                        // each path arc and added to the arc's partner a ^ 1, which lets later
                        // paths undo flow.
                        double bottleneck = Inf;
                        for (int i = 0; i < len; i++)
                            bottleneck = Math.Min(bottleneck, _res[_path[i]]);
                        for (int i = 0; i < len; i++)
                        {
                            _res[_path[i]] -= bottleneck;
                            _res[_path[i] ^ 1] += bottleneck;
                        }
                        return bottleneck;
                    }
                    int a = _it[u];
                    // Skips arcs that are saturated or that do not go exactly one level deeper.
                    // Storing the result in _it[u] keeps this progress for the rest of the phase.
                    while (a >= 0 && (_res[a] <= Eps || _level[_to[a]] != _level[u] + 1))
                        a = _next[a];
                    _it[u] = a;
                    if (a < 0)
                    {
                        // Dead node for this phase; retreat and skip the arc that led here.
                        _level[u] = -1;
                        // A dead end at s means no augmenting path remains in this phase.
                        if (len == 0)
                            return 0;
                        // The popped arc's partner points back to its tail, so this steps back one
                        // node. The arc to the dead node is then skipped, because that node's
                        // level is now -1.
                        u = _to[_path[--len] ^ 1];
                    }
                    else
                    {
                        _path[len++] = a;
                        u = _to[a];
                    }
                }
            }

            /// <summary>
            /// BFS over arcs with residual above Eps, run after the flow is done. The set it finds
            /// is the source side of a minimum cut.
            /// </summary>
            public bool[] Reachable(int s)
            {
                var seen = new bool[_n];
                var queue = new Queue<int>();
                seen[s] = true;
                queue.Enqueue(s);
                while (queue.Count > 0)
                {
                    int u = queue.Dequeue();
                    for (int a = _head[u]; a >= 0; a = _next[a])
                    {
                        int v = _to[a];
                        if (seen[v] || _res[a] <= Eps)
                            continue;
                        seen[v] = true;
                        queue.Enqueue(v);
                    }
                }
                return seen;
            }
        }
    }
}
