/*
 * Looks several swings ahead to choose the pit swing that best reduces stone above goal. Pick
 * removes near-duplicate swings from those Consider collected, applies each one with Dig, and
 * gives each a share of the node budget for a beam search in SearchFrom. The beam search keeps
 * digging copies of the grid from sampled surface points. Value scores every grid as total excess
 * over goal plus a large penalty per stranded cell, and lower is better. Dig always returns a
 * fresh copy, so q.Grid.H itself is never changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValheimMCP
{
    /// <summary>
    /// Ordered search over pit swings: carries the grid forward through simulated digs and picks
    /// the first swing of the sequence that leaves the least stone above goal.
    /// </summary>
    internal static class PitOrder
    {
        public const int NodeBudget = 750000;
        public const int MaxAims = 12;
        public const float PlanMargin = 0.05f;
        private const int Beam = 200;             // candidate grids carried to the next swing
        private const int Branch = 30;            // best children kept from each grid
        private const int MaxDepth = 120;         // swings in one sequence
        private const float DeadCost = 1000f;     // penalty for stone no reachable stand could dig

        /// <summary>Total stone above goal in a grid, plus DeadCost for each such cell with no
        /// neighbour a swing could dig from.</summary>
        private static float Value(SwingQuery q, float[] h)
        {
            TerrainGrid g = q.Grid;
            float v = 0f;
            for (int k = 0; k < h.Length; k++)
            {
                float goal = q.Goals[k];
                if (float.IsNaN(goal) || h[k] <= goal + 0.0001f) continue;
                v += h[k] - goal;
                int i = k / g.Nj, j = k % g.Nj;
                bool reachable = false;
                // The 3x3 search includes the cell itself but only inner-region cells. A neighbour
                // counts if it stands at least PlanMargin above MinHitY and a dig from its own
                // height changes something. Two cells each 0.4 m over goal, one of them stranded,
                // give a value of 1000.8.
                for (int a = Math.Max(g.InnerI0, i - 1); a <= Math.Min(g.InnerI1, i + 1) && !reachable; a++)
                    for (int b = Math.Max(g.InnerJ0, j - 1); b <= Math.Min(g.InnerJ1, j + 1) && !reachable; b++)
                    {
                        int o = g.K(a, b);
                        if (float.IsNaN(h[o]) || h[o] < q.MinHitY + PlanMargin) continue;
                        if (Dig(q, h, o, h[o]) != null) reachable = true;
                    }
                if (!reachable) v += DeadCost;
            }
            return v;
        }

        /// <summary>
        /// The first swing of the sequence the grid itself ranks best, or null when none helps.
        /// Candidates striking the same cell within 3 cm of height are tried once, the best-scoring
        /// one kept.
        /// </summary>
        public static SwingPlan Pick(SwingQuery q, List<SwingPlan> candidates, int nodeBudget)
        {
            TerrainGrid g = q.Grid;
            var sw = Stopwatch.StartNew();
            float v0 = Value(q, g.H);
            // Returns null at once when nothing is over goal or there are no candidates.
            if (v0 <= 0.0001f || candidates.Count == 0) return null;

            var order = new List<SwingPlan>();
            var aim = new List<int>();
            var struck = new List<float>();
            // Sorted by score so the deduplication keeps the best-scoring swing in each cell and
            // height band.
            candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
            foreach (SwingPlan p in candidates)
            {
                int ci, cj;
                g.Nearest(p.HitX, p.HitZ, out ci, out cj);
                int k = g.K(ci, cj);
                bool repeat = false;
                for (int i = 0; i < order.Count; i++)
                    if (aim[i] == k && Math.Abs(struck[i] - p.HitY) < 0.03f) { repeat = true; break; }
                if (!repeat) { order.Add(p); aim.Add(k); struck.Add(p.HitY); }
            }

            SwingPlan best = null; float bestVal = float.MaxValue;
            int spent = 0;
            for (int i = 0; i < order.Count; i++)
            {
                SwingPlan p = order[i];
                // Each swing is re-simulated from its aim cell and hit height, not from the
                // probe's exact hit position.
                float[] h0 = Dig(q, g.H, aim[i], p.HitY);
                if (h0 == null) continue;
                int left = nodeBudget - spent;
                if (left <= 0) break;
                int used;
                // The remaining budget is split over the remaining swings: 750000 over 10 swings
                // gives the first one 75000, and anything it leaves unspent flows to later swings.
                float v = SearchFrom(q, h0, Math.Max(1, left / (order.Count - i)), out used);
                spent += used;
                // Ties keep the earlier, higher-scoring swing.
                if (v < bestVal - 0.0001f) { bestVal = v; best = p; }
            }
            q.Log?.Invoke("  pit search: " + order.Count + " swings, now " + v0.ToString("0.00") +
                          ", best leads to " + (best == null ? "none" : bestVal.ToString("0.00")) +
                          " in " + sw.ElapsedMilliseconds + " ms, " + spent + " digs");
            // A swing is taken only where it leaves less stone standing, and no more dead stone.
            double deadBefore = Math.Floor(v0 / DeadCost);
            // The dead-cell count is read as Floor(value / DeadCost), so v0 1002.4 counts one.
            // bestVal must be at least 1 cm below v0 and must not count more dead cells.
            if (best == null || !(bestVal < v0 - 0.01f) || Math.Floor(bestVal / DeadCost) > deadBefore) return null;
            return best;
        }

        // Beam search from the modified grid, over interior positions only.
        private static float SearchFrom(SwingQuery q, float[] h0, int maxNodes, out int spent)
        {
            TerrainGrid g = q.Grid;
            spent = 0;
            var start = new Node { H = h0, Value = Value(q, h0) };
            // If the first dig already finishes everything, the result is 0 at once.
            if (start.Value <= 0.0001f) return 0f;
            var pos = new List<int>();
            for (int i = g.InnerI0; i <= g.InnerI1; i++)
                for (int j = g.InnerJ0; j <= g.InnerJ1; j++)
                    if (!float.IsNaN(h0[g.K(i, j)])) pos.Add(g.K(i, j));

            var frontier = new List<Node> { start };
            float bestVal = start.Value;
            for (int depth = 0; depth < MaxDepth && frontier.Count > 0; depth++)
            {
                // The budget is checked once per depth, so a single level may overshoot maxNodes.
                if (spent > maxNodes) break;
                var children = new List<Node>();
                var seen = new HashSet<long>();
                foreach (Node n in frontier)
                {
                    var built = new List<Node>();
                    foreach (int k in pos)
                    {
                        var aims = new List<float>();
                        // Nine sample points, the centre plus eight offsets of 25 to 30 cm, give
                        // strike heights from the interpolated surface. Heights within 3 cm of one
                        // already tried at this cell are skipped.
                        foreach (float[] off in Offsets)
                        {
                            float above = Surface(g, n.H, k, off[0], off[1]);
                            if (float.IsNaN(above)) continue;
                            if (aims.Exists(x => Math.Abs(x - above) < 0.03f)) continue;
                            aims.Add(above);
                            float[] h1 = Dig(q, n.H, k, above);
                            // spent counts every dig attempted, including those that change
                            // nothing.
                            spent++;
                            if (h1 != null) built.Add(new Node { H = h1, Value = Value(q, h1) });
                        }
                    }
                    built.Sort((a, b) => a.Value.CompareTo(b.Value));
                    // Each parent keeps its best 30 children. seen drops children whose heights
                    // hash equal to one already kept at this depth, across all parents.
                    int take = Math.Min(Branch, built.Count);
                    for (int i = 0; i < take; i++)
                        if (seen.Add(Hash(built[i].H)))
                        {
                            // Finishing all goals ends the search with 0.
                            if (built[i].Value <= 0.0001f) return 0f;
                            children.Add(built[i]);
                        }
                }
                children.Sort((a, b) => a.Value.CompareTo(b.Value));
                if (children.Count > Beam) children.RemoveRange(Beam, children.Count - Beam);
                if (children.Count > 0) bestVal = Math.Min(bestVal, children[0].Value);
                frontier = children;
            }
            // The lowest value reached at any depth, including the starting grid's value.
            return bestVal;
        }

        /// <summary>True when a strike at this point would dig something on the current grid.</summary>
        public static bool Legal(SwingQuery q, float hx, float hy, float hz)
        {
            TerrainGrid g = q.Grid;
            int ci, cj;
            g.Nearest(hx, hz, out ci, out cj);
            // The nearest cell to an off-grid strike can lie outside the grid.
            if (ci < 0 || cj < 0 || ci >= g.Ni || cj >= g.Nj) return false;
            return Dig(q, g.H, g.K(ci, cj), hy) != null;
        }

        /// <summary>
        /// Bilinear interpolation of h at a point offset dx, dz metres from cell k. It returns NaN
        /// when the four corner cells would leave the grid, and NaN heights carry into the result.
        /// An offset of 0.3 on 0.5 m cells lands 0.6 of the way to the next row.
        /// </summary>
        private static float Surface(TerrainGrid g, float[] h, int k, float dx, float dz)
        {
            float a = k / g.Nj + dx / g.Scale, b = k % g.Nj + dz / g.Scale;
            int ia0 = (int)Math.Floor(a), ib0 = (int)Math.Floor(b);
            if (ia0 < 0 || ib0 < 0 || ia0 + 1 >= g.Ni || ib0 + 1 >= g.Nj) return float.NaN;
            float tx = a - ia0, tz = b - ib0;
            float y00 = h[g.K(ia0, ib0)], y10 = h[g.K(ia0 + 1, ib0)];
            float y01 = h[g.K(ia0, ib0 + 1)], y11 = h[g.K(ia0 + 1, ib0 + 1)];
            return (y00 * (1 - tx) + y10 * tx) * (1 - tz) + (y01 * (1 - tx) + y11 * tx) * tz;
        }

        /// <summary>Returns the grid after the dig, or null when the dig changes nothing, would cut
        /// a cell below its MinY, or touches a cell whose H0 lies below the floor. See
        /// <see cref="Legal"/>.</summary>
        private static float[] Dig(SwingQuery q, float[] h, int cell, float hy)
        {
            TerrainGrid g = q.Grid;
            SwingSpec spec = q.Spec;
            // Strikes lower than MinHitY plus PlanMargin are refused, keeping a 5 cm margin in
            // every planned dig.
            if (float.IsNaN(hy) || hy < q.MinHitY + PlanMargin) return null;

            int i = cell / g.Nj, j = cell % g.Nj;
            float R = spec.DigRadius / g.Scale;
            int rc = (int)Math.Ceiling(R);
            float[] o = null;
            for (int i2 = Math.Max(0, i - rc); i2 <= Math.Min(g.Ni - 1, i + rc); i2++)
                for (int j2 = Math.Max(0, j - rc); j2 <= Math.Min(g.Nj - 1, j + rc); j2++)
                {
                    float d = (float)Math.Sqrt((i2 - i) * (i2 - i) + (j2 - j) * (j2 - j));
                    if (d > R) continue;
                    int k = g.K(i2, j2);
                    if (float.IsNaN(h[k])) continue;
                    float fall = spec.DigPower > 0f ? (float)Math.Pow(1.0 - d / R, spec.DigPower) : 1f;
                    float after = hy + spec.DigDelta * fall;
                    if (!float.IsNaN(g.Base[k])) after = Math.Max(after, g.Base[k] - LevelLoop.ClampDepth);
                    if (h[k] - after < 0.005f) continue;
                    if (g.MinY != null && !float.IsNaN(g.MinY[k]) && after < g.MinY[k] - 0.001f) return null;
                    if (g.H0 != null && g.H0[k] < q.Y - q.Tol) return null;
                    // The copy is made on the first change, so null means nothing changed and h
                    // itself is never written.
                    if (o == null) o = (float[])h.Clone();
                    o[k] = after;
                }
            return o;
        }

        /// <summary>
        /// Folds each height, rounded to whole centimetres, into a 64-bit value by xor and then
        /// multiply, with a fixed marker for NaN. Grids equal to the centimetre hash equal;
        /// distinct grids can also collide.
        /// </summary>
        private static long Hash(float[] h)
        {
            long v = 1469598103934665603L;
            foreach (float x in h)
            {
                v ^= float.IsNaN(x) ? -1L : (long)Math.Round(x * 100f);
                v *= 1099511628211L;
            }
            return v;
        }

        private static readonly float[][] Offsets = {
            new float[2], new float[]{0.30f,0f}, new float[]{-0.30f,0f}, new float[]{0f,0.30f},
            new float[]{0f,-0.30f}, new float[]{0.25f,0.25f}, new float[]{0.25f,-0.25f},
            new float[]{-0.25f,0.25f}, new float[]{-0.25f,-0.25f} };

        private sealed class Node { public float[] H; public float Value; }
    }
}
