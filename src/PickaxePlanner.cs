/*
 * Plans one pickaxe swing at a time. Choose first tries turning on the spot, then ranks cells
 * above their goals, reduces them to a few distinct aim points, and Search places stands around
 * each aim at several yaws and distances. Every candidate goes through Consider, which asks the
 * ISwingProbe to predict the strike, checks it against MinHitY and Allowed, and scores it with
 * Score, which simulates the dig falloff over the TerrainGrid. Refusals are counted in q.Rejects
 * by reason index, and when q.Collect is set every legal swing is gathered there for PitOrder's
 * sequence search.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    // Chooses where the player stands, at which yaw, and which surface the swing strikes, by asking
    // the probe to predict each candidate's hit and scoring the dig it would make on the grid.
    internal static class PickaxePlanner
    {
        public const float MinHitAbove = 0.03f;
        public const float HitSlack = 0.05f;
        private const float WalkWeight = 0.02f;       // per metre walked
        private const float OutsideWeight = 0.05f;    // per metre cut beyond the inner region
        private const float SeedBonus = 0.5f;         // a swing that opens stone at the floor level
        private const float OverburdenWeight = 0.3f;  // per metre cut under a raised neighbour still above its goal
        private const float RingWeight = 3f;          // weight of cut on a ring cell
        private const float OverburdenReach = 2f;     // how close that raised neighbour must be
        /// <summary>
        /// Swings scoring under this never become the best choice.
        /// </summary>
        private const float MinScore = 0.05f;
        public const float AimError = 0.05f;
        public const float TurnError = 2f;
        private const float CapsuleReach = 0.45f;     // how far around a stand the ground is probed for a wall
        private const float WallRise = 1f;            // ground this far above the feet counts as a wall
        /// <summary>
        /// Yaw steps per full turn: 16 gives 22.5° steps in the coarse pass and 48 gives 7.5° in
        /// the fine pass.
        /// </summary>
        private const int Yaws = 16;
        private const int FineYaws = 48;
        private const int MaxTargets = 4;

        /// <summary>
        /// Stand distances in metres from the aim cell for the coarse pass; the fine pass covers
        /// 0.5 to 1.8 m every 0.1 m.
        /// </summary>
        private static readonly float[] Distances = { 0.6f, 0.85f, 1.1f, 1.35f, 1.6f, 1.8f };
        private static readonly float[] FineDistances = { 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1.0f, 1.1f, 1.2f, 1.3f,
                                                          1.4f, 1.5f, 1.6f, 1.7f, 1.8f };

        /// <summary>
        /// Returns the best-scoring swing, or null when no candidate reaches the minimum score.
        /// </summary>
        public static SwingPlan Choose(SwingQuery q, ISwingProbe probe)
        {
            // bestNet starts at float.MinValue, so the first candidate that clears MinScore
            // always becomes best.
            SwingPlan best = null; float bestNet = float.MinValue;
            TerrainGrid g = q.Grid;

            // Swinging from where the player stands, turning on the spot.
            float here = float.IsNaN(q.FromFeet) ? probe.Ground(q.FromX, q.FromZ) : q.FromFeet;
            // A NaN FromFeet has just been replaced by the probed ground. Turning on the spot is
            // tried only when AimFrom is 0, so requests for later slices of aims do not repeat it.
            // If there is no ground under the player, this step is skipped.
            if (!float.IsNaN(here) && q.AimFrom == 0)
            {
                // HereOnly gets a finer 3° sweep of 120 yaws because nothing else follows;
                // otherwise 5° gives 72 yaws.
                float step = q.HereOnly ? 3f : 5f;
                for (float yawHere = 0; yawHere < 360f; yawHere += step)
                    Consider(q, probe, q.FromX, q.FromZ, here, yawHere, 0f, true, -1, ref best, ref bestNet);
            }
            if (q.HereOnly) return best;

            // Every cell that is above its goal, the one most above it first.
            List<int> order = new List<int>();
            // NaN goals mark cells with no target, and those cells are never aimed at.
            for (int k = 0; k < q.Goals.Length; k++)
                if (!float.IsNaN(q.Goals[k]) && g.H[k] > q.Goals[k]) order.Add(k);
            // Sorted by descending excess, so a cell 1.2 m over its goal comes before one 0.4 m
            // over.
            order.Sort((a, b) => (g.H[b] - q.Goals[b]).CompareTo(g.H[a] - q.Goals[a]));

            // When a seed is needed, the first cell whose goal is at the floor level goes to the front.
            if (q.SeedNeeded)
            {
                // The 0.0001 tolerance lets a goal equal to the floor Y count despite float
                // rounding. An index of 0 is already at the front and -1 means none, so only a
                // later index is moved.
                int sk = order.FindIndex(k => q.Goals[k] <= q.Y + 0.0001f);
                if (sk > 0) { int seed = order[sk]; order.RemoveAt(sk); order.Insert(0, seed); }
            }

            // A ring cell is aimed at through its non-ring neighbours.
            List<int> scored = new List<int>();
            foreach (int k in order)
            {
                // Cells are stored row-major with Nj per row, so k = i*Nj + j; with Nj 10, k 23 is
                // row 2, column 3.
                int ri = k / g.Nj, rj = k % g.Nj;
                if (g.Ring == null || !g.Ring[k])
                {
                    if (!scored.Contains(k)) scored.Add(k);
                    continue;
                }
                // The 3x3 neighbourhood is clamped to the grid, so an edge ring cell yields fewer
                // aims. Neighbours with no height are skipped.
                for (int i = Math.Max(0, ri - 1); i <= Math.Min(g.Ni - 1, ri + 1); i++)
                    for (int j = Math.Max(0, rj - 1); j <= Math.Min(g.Nj - 1, rj + 1); j++)
                    {
                        int a = g.K(i, j);
                        if (!g.Ring[a] && !float.IsNaN(g.H[a]) && !scored.Contains(a)) scored.Add(a);
                    }
            }

            // Distinct cells only, at most the cap, in the order above.
            List<int> found = new List<int>();
            // A MaxAims of zero or less falls back to MaxTargets.
            int max = q.MaxAims > 0 ? q.MaxAims : MaxTargets;
            foreach (int pk in scored)
            {
                if (found.Count >= max) break;
                float fx = g.X(pk / g.Nj), fz = g.Z(pk % g.Nj);
                // An aim within 1 m of one already kept is dropped. Order is preserved, so the
                // most urgent cell of a cluster wins.
                if (!found.Exists(z => Dist(g.X(z / g.Nj), g.Z(z % g.Nj), fx, fz) < 1f)) found.Add(pk);
            }
            // AimsFound holds the count before slicing so the caller can page with AimFrom and
            // AimCount. A slice starting past the end, such as AimFrom 5 with 4 found, becomes
            // empty instead of throwing.
            q.AimsFound = found.Count;

            // A choice may name a slice of the aims.
            if (q.AimCount > 0)
                found = found.GetRange(Math.Min(q.AimFrom, found.Count),
                                       Math.Max(0, Math.Min(q.AimCount, found.Count - q.AimFrom)));

            // When collecting for the sequence search, only the fine pass runs, so PitOrder sees
            // the widest set of legal swings. Otherwise the coarse pass runs first and the fine
            // pass runs only when it found nothing.
            if (q.Collect != null) Search(q, probe, found, FineYaws, FineDistances, ref best, ref bestNet);
            else { Search(q, probe, found, Yaws, Distances, ref best, ref bestNet);
                   if (best == null) Search(q, probe, found, FineYaws, FineDistances, ref best, ref bestNet); }
            return best;
        }

        /// <summary>Every standing place from which a swing aims at a picked cell.</summary>
        private static void Search(SwingQuery q, ISwingProbe probe, List<int> picked,
                                   int yaws, float[] distances, ref SwingPlan best, ref float bestNet)
        {
            TerrainGrid g = q.Grid;
            foreach (int pk in picked)
            {
                float ax = g.X(pk / g.Nj), az = g.Z(pk % g.Nj);
                for (int s = 0; s < yaws; s++)
                {
                    // Yaw in degrees; with 16 yaws, step 5 is 112.5°.
                    float yawTo = s * 360f / yaws;
                    float yaw = yawTo * (float)Math.PI / 180f;
                    foreach (float dist in distances)
                    {
                        // The stand is placed dist metres behind the aim along the facing, so
                        // facing yawTo from there points at the aim. Yaw 0 faces +Z, so yaw 0 at
                        // 1.1 m puts the stand 1.1 m toward -Z of the aim.
                        float sx = ax - (float)Math.Sin(yaw) * dist;
                        float sz = az - (float)Math.Cos(yaw) * dist;
                        float feet = probe.Ground(sx, sz);
                        if (float.IsNaN(feet)) continue;
                        // Stands up against a wall are skipped.
                        if (AgainstWall(probe, sx, sz, feet)) { q.Rejects[4]++; continue; }
                        // Walk is the straight-line X/Z distance from the player and is charged in
                        // the cost. pk records which aim produced this stand.
                        Consider(q, probe, sx, sz, feet, yawTo, Dist(sx, sz, q.FromX, q.FromZ),
                                 false, pk, ref best, ref bestNet);
                    }
                }
            }
        }

        /// <summary>
        /// Tests one stand and yaw, collects the swing when it is legal, and replaces best when its
        /// net score beats bestNet. Rejects indices are: 0 no predicted hit, 1 below MinHitY, 2 not
        /// allowed, 3 below MinScore, 4 against a wall (from Search), 5 already refused.
        /// </summary>
        private static void Consider(SwingQuery q, ISwingProbe probe, float sx, float sz, float feet,
                                     float yaw, float walk, bool here, int target, ref SwingPlan best, ref float bestNet)
        {
            TerrainGrid g = q.Grid;
            // A stand and yaw already refused is not tried again.
            foreach (float[] bad in q.Bad)
                if (Dist(bad[0], bad[1], sx, sz) < 0.3f &&
                    Math.Abs(DeltaAngle(bad[2], yaw)) < 15f) { q.Rejects[5]++; return; }
            float hx, hy, hz;
            // Predict returns false when no ray of the sweep reaches ground.
            if (!probe.Predict(sx, sz, feet, yaw, out hx, out hy, out hz)) { q.Rejects[0]++; return; }

            if (hy < q.MinHitY) { q.Rejects[1]++; return; }
            if (!Allowed(q, hx, hy, hz))
            {
                q.Rejects[2]++;
                return;
            }
            // The same strike, swung two degrees either way, must be allowed too.
            if (g.MinY != null)
                for (int d = -2; d <= 2; d += 4)
                {
                    float ax, ay, az;
                    // These offset checks run only when MinY exists, because Allowed always passes
                    // without it. An offset that predicts no hit is not held against the swing.
                    if (!probe.Predict(sx, sz, feet, yaw + d, out ax, out ay, out az)) continue;
                    if (ay < q.MinHitY || !Allowed(q, ax, ay, az))
                    {
                        q.Rejects[2]++;
                        return;
                    }
                }

            float score = Score(q, hx, hy, hz);
            // Every legal swing is collected for the sequence search, whatever it scores.
            if (q.Collect != null && PitOrder.Legal(q, hx, hy, hz))
                q.Collect.Add(new SwingPlan { StandX = sx, StandZ = sz, FeetY = feet, Yaw = yaw,
                                              HitX = hx, HitY = hy, HitZ = hz,
                                              Score = score - WalkWeight * walk, FromHere = here, TargetK = target });
            // Refusals from Score come back as float.MinValue and also stop here.
            if (score < MinScore) { q.Rejects[3]++; return; }

            // Walking costs 0.02 per metre, so a swing 5 m away must score 0.1 more than one swung
            // from where the player stands.
            float net = score - WalkWeight * walk;
            // Ties keep the earlier candidate, so on-the-spot swings, which are tried first, win
            // ties.
            if (net <= bestNet) return;
            bestNet = net;
            best = new SwingPlan { StandX = sx, StandZ = sz, FeetY = feet, Yaw = yaw,
                                   HitX = hx, HitY = hy, HitZ = hz, Score = score, NetScore = net,
                                   FromHere = here, TargetK = target };
        }

        /// <summary>
        /// Simulates the dig of a strike at height hy and returns its worth. It adds goal excess
        /// removed, with ring cells weighted threefold, and overburden credit. It subtracts cuts
        /// outside the inner region and new cuts below the floor tolerance inside it, then adds
        /// SeedBonus when a seed opens. float.MinValue refuses the swing.
        /// </summary>
        public static float Score(SwingQuery q, float hx, float hy, float hz)
        {
            TerrainGrid g = q.Grid;
            SwingSpec s = q.Spec;
            int ci, cj;
            g.Nearest(hx, hz, out ci, out cj);
            // R is the dig radius in cells; a 1.5 m radius on 0.5 m cells gives R 3, so cells up
            // to 3 cells away are tested.
            float R = s.DigRadius / g.Scale;
            int rc = (int)Math.Ceiling(R);
            float match = 0f, penalty = 0f;
            bool seeds = false;
            var after = new Dictionary<int, float>();
            for (int i = ci - rc; i <= ci + rc; i++)
                for (int j = cj - rc; j <= cj + rc; j++)
                {
                    // A dig never lifts ground.
                    if (i < 0 || j < 0 || i >= g.Ni || j >= g.Nj) continue;
                    float d = (float)Math.Sqrt((i - ci) * (i - ci) + (j - cj) * (j - cj));
                    if (d > R) continue;
                    int k = g.K(i, j);
                    float cur = g.H[k];
                    if (float.IsNaN(cur)) continue;
                    // With DigPower 1, a cell at half the radius gets half of DigDelta added to
                    // hy. A power of 0 or less applies the full DigDelta to every cell in reach.
                    float fall = s.DigPower > 0f ? (float)Math.Pow(1.0 - d / R, s.DigPower) : 1f;
                    float after0 = hy + s.DigDelta * fall;
                    // A cell already at or below the new level is left as it is.
                    if (after0 >= cur) continue;
                    // A cell with a known Base is never dug more than 8 m below it.
                    if (!float.IsNaN(g.Base[k])) after0 = Math.Max(after0, g.Base[k] - LevelLoop.ClampDepth);
                    // Changes under 5 mm are treated as no change.
                    if (cur - after0 < 0.005f) continue;
                    // Touching any cell whose original height H0 is already under the floor
                    // tolerance refuses the whole swing.
                    if (g.H0 != null && g.H0[k] < q.Y - q.Tol) return float.MinValue;
                    // No cell may be cut below its proven lowest level.
                    if (g.MinY != null && !float.IsNaN(g.MinY[k]) && after0 < g.MinY[k] - 0.001f)
                        return float.MinValue;
                    // after keeps each changed height for StrandsRing.
                    after[k] = after0;
                    float tgt = q.Goals[k];
                    // Only excess above the goal is credited: with cur 2.0, goal 1.5 and after
                    // 1.2, the credit is 0.5, not 0.8, and on a ring cell it is 1.5.
                    if (!float.IsNaN(tgt)) match += (Math.Max(0f, cur - tgt) - Math.Max(0f, after0 - tgt))
                        * (g.Ring != null && g.Ring[k] ? RingWeight : 1f);
                    else if (Overburden(g, q, i, j, cur)) match += (cur - Math.Max(after0, q.Y)) * OverburdenWeight;
                    else if (!g.Inner(i, j)) penalty += (cur - after0) * OutsideWeight;
                    // Inside the inner region only depth newly cut below Y - Tol is charged. A
                    // cell 0.2 above that line and cut to 0.3 below it is charged 0.3.
                    if (g.Inner(i, j)) penalty += Math.Max(0f, q.Y - q.Tol - after0) - Math.Max(0f, q.Y - q.Tol - cur);
                    // Any changed cell reaching within Eps of the floor Y earns the seed bonus
                    // once.
                    if (q.SeedNeeded && after0 <= q.Y + q.Eps) seeds = true;
                }
            // A swing that leaves an unfinished ring cell with nothing to stand on beside it is refused.
            if (g.Ring != null && StrandsRing(q, after)) return float.MinValue;
            return match - penalty + (seeds ? SeedBonus : 0f);
        }

        /// <summary>
        /// Looks at every unfinished ring cell beside a changed cell. work counts its non-ring
        /// neighbours that are viable before the swing, and left counts those still viable after.
        /// The swing strands the ring cell when it had some and keeps none. done makes sure each
        /// ring cell is examined only once.
        /// </summary>
        private static bool StrandsRing(SwingQuery q, Dictionary<int, float> after)
        {
            TerrainGrid g = q.Grid;
            SwingSpec s = q.Spec;
            var done = new HashSet<int>();
            foreach (KeyValuePair<int, float> kv in after)
            {
                int ni = kv.Key / g.Nj, nj = kv.Key % g.Nj;
                for (int i = Math.Max(0, ni - 1); i <= Math.Min(g.Ni - 1, ni + 1); i++)
                    for (int j = Math.Max(0, nj - 1); j <= Math.Min(g.Nj - 1, nj + 1); j++)
                    {
                        int a = g.K(i, j);
                        if (!g.Ring[a] || float.IsNaN(q.Goals[a]) || !done.Add(a)) continue;
                        if (H(a, g, after) <= q.Goals[a]) continue;
                        int work = 0, left = 0;
                        for (int x = Math.Max(0, i - 1); x <= Math.Min(g.Ni - 1, i + 1); x++)
                            for (int y = Math.Max(0, j - 1); y <= Math.Min(g.Nj - 1, j + 1); y++)
                            {
                                int o = g.K(x, y);
                                if (g.Ring[o] || float.IsNaN(g.H[o])) continue;
                                float dd = (float)Math.Sqrt((x - i) * (x - i) + (y - j) * (y - j));
                                // Falloff for the neighbour's distance, measured in metres against
                                // DigRadius.
                                float fall = (float)Math.Pow(1.0 - dd * g.Scale / s.DigRadius, s.DigPower);
                                if (Viable(q, g.H[o], q.Goals[a], fall)) work++;
                                if (Viable(q, H(o, g, after), q.Goals[a], fall)) left++;
                            }
                        if (work > 0 && left == 0) return true;
                    }
            }
            return false;
        }

        // The height of a cell after the swing, or its current height where the swing leaves it.
        private static float H(int k, TerrainGrid g, Dictionary<int, float> after)
        {
            float v;
            return after.TryGetValue(k, out v) ? v : g.H[k];
        }

        /// <summary>
        /// Height c counts as a usable strike level when it is not below MinHitY and either a
        /// strike there at falloff f would bring the ring cell down to its goal, or c plus the full
        /// DigDelta still stays at or above MinHitY.
        /// </summary>
        private static bool Viable(SwingQuery q, float c, float goal, float f)
        {
            if (c < q.MinHitY) return false;
            return c + q.Spec.DigDelta * f <= goal || c + q.Spec.DigDelta >= q.MinHitY;
        }

        // True when ground in any of eight directions around the spot rises well above the feet.
        private static bool AgainstWall(ISwingProbe probe, float x, float z, float feet)
        {
            for (int i = 0; i < 8; i++)
            {
                float a = (float)(i * Math.PI / 4.0);
                float g = probe.Ground(x + (float)Math.Sin(a) * CapsuleReach, z + (float)Math.Cos(a) * CapsuleReach);
                if (!float.IsNaN(g) && g > feet + WallRise) return true;
            }
            return false;
        }

        /// <summary>
        /// False when the dig from this strike would take a cell below its MinY, or when the strike
        /// may read a cell outside the grid.
        /// </summary>
        public static bool Allowed(SwingQuery q, float hx, float hy, float hz)
        {
            TerrainGrid g = q.Grid;
            if (g.MinY == null) return true;
            SwingSpec s = q.Spec;
            int ci, cj;
            g.Nearest(hx, hz, out ci, out cj);
            float half = 0.5f * g.Scale + 0.05f;
            float R = s.DigRadius / g.Scale;
            int rc = (int)Math.Ceiling(R);
            // Every cell the strike may be read as, not only the nearest one.
            for (int di = ci - 1; di <= ci + 1; di++)
                for (int dj = cj - 1; dj <= cj + 1; dj++)
                {
                    if (Math.Abs(hx - g.X(di)) > half || Math.Abs(hz - g.Z(dj)) > half) continue;
                    if (di < 0 || dj < 0 || di >= g.Ni || dj >= g.Nj) return false;
                    for (int i = di - rc; i <= di + rc; i++)
                        for (int j = dj - rc; j <= dj + rc; j++)
                        {
                            if (i < 0 || j < 0 || i >= g.Ni || j >= g.Nj) continue;
                            int k = g.K(i, j);
                            if (float.IsNaN(g.MinY[k]) || float.IsNaN(g.H[k])) continue;
                            float d = (float)Math.Sqrt((i - di) * (i - di) + (j - dj) * (j - dj));
                            if (d > R) continue;
                            float fall = s.DigPower > 0f ? (float)Math.Pow(1.0 - d / R, s.DigPower) : 1f;
                            float after = hy + s.DigDelta * fall;
                            // Only cells the dig would actually lower are judged against MinY.
                            if (after < g.H[k] && after < g.MinY[k] - 0.001f) return false;
                        }
                }
            return true;
        }

        /// <summary>
        /// True when a cell within reach that is still above its goal lies more than 0.3 m below
        /// this height.
        /// </summary>
        private static bool Overburden(TerrainGrid g, SwingQuery q, int i, int j, float h)
        {
            // The search square is clamped to the grid and then trimmed to a 2 m circle; with 0.5
            // m cells, rc is 4.
            int rc = (int)Math.Ceiling(OverburdenReach / g.Scale);
            for (int i2 = Math.Max(0, i - rc); i2 <= Math.Min(g.Ni - 1, i + rc); i2++)
                for (int j2 = Math.Max(0, j - rc); j2 <= Math.Min(g.Nj - 1, j + rc); j2++)
                {
                    int k = g.K(i2, j2);
                    if (float.IsNaN(q.Goals[k]) || g.H[k] <= q.Goals[k]) continue;
                    float dist = (float)Math.Sqrt((i2 - i) * (i2 - i) + (j2 - j) * (j2 - j)) * g.Scale;
                    if (dist > OverburdenReach) continue;
                    if (h > g.H[k] + 0.3f) return true;
                }
            return false;
        }

        // Applying a swing's dig to a grid through the given setter.
        public static void ApplyDig(TerrainGrid g, SwingSpec spec, float hx, float hy, float hz, Action<int, float> set)
        {
            // Unlike Score and Dig, this sets every cell in reach to its dig level, including
            // cells the dig would raise and cells with no height. The setter receives these values
            // unfiltered.
            int ci, cj;
            g.Nearest(hx, hz, out ci, out cj);
            float R = spec.DigRadius / g.Scale;
            int rc = (int)Math.Ceiling(R);
            for (int i = ci - rc; i <= ci + rc; i++)
                for (int j = cj - rc; j <= cj + rc; j++)
                {
                    if (i < 0 || j < 0 || i >= g.Ni || j >= g.Nj) continue;
                    float d = (float)Math.Sqrt((i - ci) * (i - ci) + (j - cj) * (j - cj));
                    if (d > R) continue;
                    float fall = spec.DigPower > 0f ? (float)Math.Pow(1.0 - d / R, spec.DigPower) : 1f;
                    set(g.K(i, j), hy + spec.DigDelta * fall);
                }
        }

        /// <summary>
        /// Returns the signed shortest turn from a to b in the range -180 to 180. For a 350 and b
        /// 10, -340 becomes 20. For a 10 and b 350, 340 becomes -20.
        /// </summary>
        public static float DeltaAngle(float a, float b)
        {
            float d = (b - a) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        private static float Dist(float ax, float ay, float bx, float by)
        {
            float dx = ax - bx, dy = ay - by;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
