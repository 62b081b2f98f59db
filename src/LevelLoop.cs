/*
 * Levels an area by repeating a measure, plan and act cycle through the ILevelWorld interface
 * until every judged inner vertex is within tolerance of its target, blocked, or a limit stops the
 * run. Each round first marks which samples are still open and checks that their summed excess
 * deviation fell. If digging is enabled, it then swings the pickaxe at high ground, and a round
 * that lowered anything restarts at once. Otherwise it picks spaced hoe level and raise ops,
 * places them, waits for the terrain to settle and updates stall counters. State carries between
 * rounds in the grid arrays (H, H0, Low, Up, Down, MinY, Explicit, Ring), in each sample's Target,
 * Blocked, Stalls, DevAtOp and fail counters, and in the lists of failed seeds and stands. Run is
 * the single entry point and must be called once per instance, since it snapshots the starting
 * heights that later accounting depends on.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    // The convergence loop: repeat
    // *sense -> plan -> effect* until every open vertex is within tolerance of y or
    // untouchable, bounded by ops/timeout. The sensor and the inventory hooks go through
    // ILevelWorld.
    internal sealed class LevelLoop
    {
        public const int MaxTimeoutMs = 600000;
        public const int DefaultMaxOps = 100;
        public const int MaxOpsCap = 1000;
        public const int DefaultMaxSwings = 300;
        public const int MaxSwingsCap = 1000;

        // Height above the target at which a deep pickaxe cut stops first.
        public const float DigStopAbove = 0.5f;
        public const float HoeReach = 1f;
        // Largest height change the game allows from a vertex's base height.
        public const float ClampDepth = 8f;
        // Consecutive swings that lower nothing before the dig gives up.
        public const int MaxMisses = 5;
        // Up and down travel a vertex needs on both sides to count as a reversal; also
        // the share of its deviation an accepted cut must remove to count as progress.
        public const float ReversalMin = 0.1f;
        // Tolerance for protected floors and the vertices next to them.
        public const float FloorTolerance = 0.3f;
        // Share of open vertices more than 1 m above the target that makes the area a pit.
        public const float PitFloorShare = 0.5f;
        public const float SeedReach = 2f;
        private const float StandReach = 0.35f;
        /// <summary>
        /// Time limit handed to WalkTo when the player must move to a pickaxe stand.
        /// </summary>
        private const int WalkTimeoutMs = 20000;
        /// <summary>
        /// Both settle waits poll every 200 ms and stop after at most 15 polls.
        /// </summary>
        private const int SettleMaxMs = 3000;
        private const int SettlePollMs = 200;
        // A pass that moves the area's per-vertex deviation sum by less than this is a
        // stalemate even though individual cells differ.
        private const float MinProgressTotal = 0.001f;

        private readonly LevelAreaRequest _req;
        private readonly TerrainGrid _g;
        private readonly LevelTools _tools;
        private readonly ILevelWorld _w;
        /// <summary>
        /// Accumulates every counter, plan and stop reason; Run returns this same instance.
        /// </summary>
        private readonly LevelOutcome _o = new LevelOutcome();
        /// <summary>
        /// Positions of level seeds whose placement failed; FindSeed skips any cell within 0.75 m
        /// of one.
        /// </summary>
        private readonly List<P2> _badSeeds = new List<P2>();
        /// <summary>
        /// Stands that missed or could not be reached, stored as {x, z, yaw} and handed to swing
        /// planning as Bad.
        /// </summary>
        private readonly List<float[]> _badStands = new List<float[]>();
        // The heights of the previous measurement, and the settling and seed tolerances.
        private float[] _prevH;
        private float _eps, _seedEps;
        /// <summary>
        /// Summed excess deviation of the previous round; it starts at infinity so the first round
        /// always counts as progress.
        /// </summary>
        private float _lastLeft = float.PositiveInfinity;
        /// <summary>
        /// Optional sink for per-op and per-swing trace lines; when null nothing is logged.
        /// </summary>
        public Action<string> Log;

        public LevelLoop(LevelAreaRequest req, TerrainGrid grid, LevelTools tools, ILevelWorld world)
        {
            _req = req;
            _g = grid;
            _tools = tools;
            _w = world;
        }

        /// <summary>
        /// Digging needs a pickaxe request, a pickaxe spec on the tools, and any mode other than
        /// raiseOnly.
        /// </summary>
        private bool DigEnabled
        {
            get { return _req.Pickaxe && _tools.Pick != null && _req.Mode != "raiseOnly"; }
        }

        public LevelOutcome Run()
        {
            // The first measurement fills _g.H; on failure the outcome carries only Error and
            // nothing else is set.
            string err = _w.Measure(_g);
            if (err != null) { _o.Error = err; return _o; }
            int n = _g.H.Length;
            // H0 is the starting snapshot that the protection, clamp, mode and trim checks compare
            // against, so it must be taken before any change is made.
            _g.H0 = (float[])_g.H.Clone();
            _g.Low = (float[])_g.H.Clone();
            _g.Down = new float[n];
            _g.Up = new float[n];
            // Baseline for Track, which adds each later measurement's rise or fall to Up and Down.
            _prevH = (float[])_g.H.Clone();

            // One LevelSample per inner vertex (the border ring is
            // context, never part of the work domain).
            var samples = _o.Samples;
            for (int i = _g.InnerI0; i <= _g.InnerI1; i++)
                for (int j = _g.InnerJ0; j <= _g.InnerJ1; j++)
                {
                    var k = _g.K(i, j);
                    var s = new LevelSample
                    {
                        I = i, J = j, X = _g.X(i), Z = _g.Z(j),
                        H0 = _g.H[k], H = _g.H[k],
                        Tol = _req.Tolerance, Ty = _req.Y,
                    };
                    if (float.IsNaN(s.H)) s.Blocked = "no_ground"; // levelling never brings land up
                    else if (!float.IsNaN(_g.Base[k]) &&
                             (_req.Y < _g.Base[k] - ClampDepth - _req.Tolerance ||
                              _req.Y > _g.Base[k] + ClampDepth + _req.Tolerance))
                        s.Blocked = "clamp_8m"; // per-vertex clamp
                    samples.Add(s);
                }

            // Settling tolerance: 0.005 m, lowered to a quarter of the grading tolerance
            // when that is tighter.
            _eps = Math.Min(0.005f, _req.Tolerance / 4f);
            // The seed gate: a vertex counts as at the target within this many metres.
            _seedEps = Math.Max(_eps, _req.Tolerance * 0.4f);

            // goals[]: only the open vertex nearest each supplied goal
            // is judged.
            if (_req.Goals.Count > 0)
            {
                // Goals that snap outside the grid are dropped; if none land inside, every sample
                // becomes NoGoal and nothing is judged, so the first round finishes as completed.
                var goalVerts = new HashSet<int>();
                foreach (var gl in _req.Goals)
                {
                    int gi, gj;
                    _g.Nearest(gl[0], gl[1], out gi, out gj);
                    if (gi >= 0 && gj >= 0 && gi < _g.Ni && gj < _g.Nj)
                        goalVerts.Add(_g.K(gi, gj));
                }
                foreach (var s in samples)
                    if (!goalVerts.Contains(_g.K(s.I, s.J))) s.NoGoal = true;
            }

            // Must run after H0 and NoGoal are set, because it reads both to place floors and to
            // decide pit mode.
            Protect(samples);

            string stopped = null, detail = null;
            while (true)
            {
                // Checked at the top of every round; the timeout keeps 5000 ms in hand for the
                // final remeasure.
                if (_w.Cancelled) { stopped = "cancelled"; break; }
                if (_w.ElapsedMs > _req.TimeoutMs - 5000) { stopped = "timeout"; break; }

                // Recomputed every round because heights, Blocked and the stall-driven blocks
                // change between rounds.
                MarkTargets(samples, _req);
                int open = 0;
                foreach (var s in samples) if (s.Target) open++;
                if (open == 0)
                {
                    // No terrain op left to plan: "completed", except when a judged blocked
                    // sample is left outside the tolerance, which is not convergence.
                    bool blockedOpen = samples.Exists(
                        s => !s.NoGoal && s.Blocked != null && !(Math.Abs(s.H - s.Ty) <= s.Tol));
                    stopped = blockedOpen ? "no_progress" : "completed";
                    if (blockedOpen) detail = "every sample left outside the tolerance is blocked (see notReached)";
                    break;
                }
                // Progress means the area's total deviation from the target falls
                // -- not merely that some cell's residual changed.
                float left = 0f;
                foreach (var s in samples)
                    if (s.Target) left += Math.Abs(s.H - s.Ty) - s.Tol;
                // The sum must drop by at least 0.001 m per round; a round that planned no ops
                // leaves it unchanged, so the next round stops here.
                if (left >= _lastLeft - MinProgressTotal)
                {
                    stopped = "no_progress";
                    detail = "the last pass did not reduce the area's total deviation (" +
                             _lastLeft.ToString("0.###") + " -> " + left.ToString("0.###") + " m summed over the open vertices)";
                    break;
                }
                _lastLeft = left;
                // Only hoe ops use up the op budget; pickaxe swings are capped separately by
                // MaxSwings.
                int budget = _req.MaxOps - _o.LevelOps - _o.RaiseOps;
                if (budget <= 0) { stopped = "max_ops"; break; }

                if (DigEnabled)
                {
                    // A dry run only counts dig targets and plans one swing from the player's
                    // position without swinging, then falls through to hoe planning, which ends
                    // the run.
                    if (_req.DryRun)
                    {
                        int cnt;
                        var q = DigQuery(samples, out cnt);
                        _o.DigTargets = cnt;
                        float fx, fy, fz;
                        if (cnt > 0 && _w.PlayerPos(out fx, out fy, out fz))
                        {
                            q.FromX = fx; q.FromZ = fz; q.FromFeet = fy;
                            _o.NextSwing = _w.PlanSwing(q);
                        }
                    }
                    else
                    {
                        // Any lowering counts as a pass and restarts the round on the new heights;
                        // if Dig returns without digging, the same round goes on to the hoe.
                        int before = _o.DigOps;
                        string digDetail;
                        string err2 = Dig(samples, out digDetail);
                        if (err2 != null) { stopped = err2; detail = digDetail; break; }
                        if (_o.DigOps > before) { _o.Passes++; continue; }
                    }
                }

                // Planning may mark samples Blocked as a side effect, which removes them from the
                // next round's targets.
                var ops = ChooseOps(samples, budget);
                if (Log != null)
                    foreach (var o in ops)
                        Log("pass " + _o.Passes + (o.Raise ? " raise " : " level ") +
                            o.X.ToString("0.00") + "," + o.Z.ToString("0.00") + " to " + o.SeedY.ToString("0.000") +
                            " for " + o.For.X + "," + o.For.Z + " dev " + (o.For.H - _req.Y).ToString("0.000"));
                // A dry run stops after the first plan and keeps those ops in Planned.
                if (_req.DryRun) { _o.Planned = ops; stopped = "dry_run"; break; }
                if (ops.Count == 0) continue; // the next round reads this as no progress

                _o.Passes++;
                // Level ops first, raise ops last.
                var levels = ops.FindAll(o => !o.Raise);
                var raises = ops.FindAll(o => o.Raise);
                foreach (var group in new[] { levels, raises })
                {
                    if (group.Count == 0) continue;
                    bool raise = group[0].Raise;
                    // The remaining request time becomes the placement time limit, with a floor of
                    // 1000 ms.
                    long wallMs = _req.TimeoutMs - _w.ElapsedMs;
                    string placeDetail;
                    string perr = _w.Place(raise, group, (int)Math.Max(1000, wallMs), out placeDetail);
                    foreach (var o in group)
                    {
                        if (o.Result == "placed")
                        {
                            if (raise) _o.RaiseOps++; else _o.LevelOps++;
                            // A success clears the vertex's consecutive placement failures.
                            o.For.Fails = 0;
                        }
                        else if (o.Result != null)
                        {
                            // A failed level op's position is remembered as a bad seed. A zone
                            // refusal blocks the vertex at once; any other result blocks it on the
                            // second failure in a row, as raise_ or level_ followed by the result.
                            if (!raise) _badSeeds.Add(new P2(o.X, o.Z));
                            if (o.Result == "private_zone" || o.Result == "no_build_zone")
                                o.For.Blocked = o.Result; // decided, no point asking again
                            else if (++o.For.Fails >= 2) o.For.Blocked = (raise ? "raise_" : "level_") + o.Result;
                        }
                    }
                    // A placement error ends the whole run, and when it happens in the level group
                    // the raise group is never placed.
                    if (perr != null)
                    {
                        stopped = perr;
                        detail = placeDetail;
                        // A raise group that ran out of materials takes its stop reason and detail
                        // from RaiseRefused instead.
                        if (raise && stopped == "out_of_materials")
                        {
                            stopped = _w.RaiseRefused(out detail);
                            break;
                        }
                        break;
                    }
                }
                if (stopped != null) break;

                // Tells Settle whether anything was placed, so it waits until a change has
                // actually appeared.
                string serr = Settle(ops.Exists(o => o.Result == "placed"));
                // A measurement error while settling is reported as not_in_game.
                if (serr != null) { stopped = "not_in_game"; detail = serr; break; }

                // Stalemate accounting for the accepted placements.
                foreach (var o in ops)
                {
                    // Only placed ops whose vertex lay inside 0.67 of the brush radius carry a
                    // DevAtOp; a raise simply resets the vertex's stall count.
                    if (o.Result != "placed" || float.IsNaN(o.For.DevAtOp)) continue;
                    if (o.Raise)
                    {
                        o.For.Stalls = 0; o.For.DevAtOp = float.NaN;
                        continue;
                    }
                    float nowDev = Math.Abs(o.For.H - _req.Y);
                    // With DevAtOp 0.4 the cut must remove max(0.005, 0.04) = 0.04 m; a new
                    // deviation of 0.35 covers and resets Stalls, while 0.38 adds a stall. Two
                    // stalls send fills to a raise, block cuts as cut_limit and make DigQuery cut
                    // the vertex straight down.
                    bool covering = o.For.DevAtOp - nowDev >= Math.Max(0.005f, o.For.DevAtOp * ReversalMin);
                    o.For.Stalls = covering ? 0 : o.For.Stalls + 1;
                    o.For.DevAtOp = float.NaN;
                }
            }

            // Final in-game measurement so every outcome decision reads the terrain as
            // the game left it.
            if (!_req.DryRun)
                Remeasure();
            // Marks again so Target reflects the final heights for anyone reading the outcome.
            MarkTargets(samples, _req);
            CountReversals();
            _o.Stopped = stopped;
            _o.Detail = detail;
            return _o;
        }

        // Border vertices above the tolerance band and explicit
        // protects get a minimum height; explicit protects snap to the nearest vertex.
        private void Protect(List<LevelSample> samples)
        {
            var g = _g;
            int n = g.H.Length;
            // MinY NaN means a vertex has no floor; Explicit marks floors that came from the
            // request rather than the border.
            g.MinY = new float[n];
            g.Explicit = new bool[n];
            for (int k = 0; k < n; k++) g.MinY[k] = float.NaN;

            for (int i = 0; i < g.Ni; i++)
                for (int j = 0; j < g.Nj; j++)
                {
                    int k = g.K(i, j);
                    // Only border vertices get a floor here. With y 10 and tolerance 0.1, a border
                    // vertex starting at 10.3 keeps 10.3 as its floor, while one at 10.05 gets
                    // none.
                    if (g.Inner(i, j)) continue;
                    if (!float.IsNaN(g.H0[k]) && g.H0[k] > _req.Y + _req.Tolerance)
                        g.MinY[k] = g.H0[k];
                }

            // Each protect entry is read as x, z and a minimum height. Entries outside the grid
            // are skipped, and a later entry on the same vertex overwrites an earlier one.
            foreach (var p in _req.Protect)
            {
                int i, j;
                g.Nearest(p[0], p[1], out i, out j);
                if (i < 0 || j < 0 || i >= g.Ni || j >= g.Nj) continue;
                int k = g.K(i, j);
                g.MinY[k] = p[2];
                g.Explicit[k] = true;
            }

            // The count covers both border floors and explicit protects.
            for (int k = 0; k < n; k++)
                if (!float.IsNaN(g.MinY[k])) _o.ProtectedCount++;

            // Pit mode: the pickaxe is asked for only, or most judged vertices start
            // more than 1 m above the target.
            int judged = 0, wellAbove = 0;
            foreach (var s in samples)
            {
                if (float.IsNaN(s.H0) || s.NoGoal) continue;
                judged++;
                if (s.H0 - _req.Y > 1f) wellAbove++;
            }
            // Pit mode always needs digging enabled, even when PickaxeOnly is set.
            _o.PitFloor = DigEnabled && (_req.PickaxeOnly ||
                (judged > 0 && wellAbove > judged * PitFloorShare));

            // A protected vertex above the target is graded against its own minimum
            // and never hoed.
            foreach (var s in samples)
            {
                int k = g.K(s.I, s.J);
                // A floor above the target replaces the vertex's target with the floor and widens
                // its tolerance to at least 0.3; a floor at or below y leaves the target at y.
                if (!float.IsNaN(g.MinY[k]) && g.MinY[k] > _req.Y)
                {
                    s.Ty = g.MinY[k];
                    s.NoHoe = true;
                    s.Tol = Math.Max(_req.Tolerance, FloorTolerance);
                    continue;
                }
                // Pit mode: open vertices within a hoe radius of a protected vertex are
                // not hoed either.
                if (_o.PitFloor && NearProtected(s.X, s.Z, _tools.LevelRadius))
                {
                    s.NoHoe = true;
                    s.Tol = Math.Max(_req.Tolerance, FloorTolerance);
                }
            }
        }

        // A protected vertex (the inner floor) too close to hoe over.
        private bool NearProtected(float x, float z, float r)
        {
            // Scans every grid vertex, decoding the key as row k / Nj and column k % Nj, the same
            // layout FindSeed indexes directly.
            var g = _g;
            for (int k = 0; k < g.H.Length; k++)
                if (!float.IsNaN(g.MinY[k]) &&
                    Dist(g.X(k / g.Nj), g.Z(k % g.Nj), x, z) < r) return true;
            return false;
        }

        // Would a level op seeded at SeedY pull any protected cell within the hoe
        // radius below its minimum? Outside pit mode only explicit protects count.
        private bool HoeBanned(LevelOp op)
        {
            // Only level ops can pull ground down, so raise ops are never banned.
            if (op.Raise) return false;
            var g = _g;
            // A missing seed height is treated as the target height.
            float seedY = float.IsNaN(op.SeedY) ? _req.Y : op.SeedY;
            float r = _tools.LevelRadius;
            int i0, j0;
            g.Nearest(op.X, op.Z, out i0, out j0);
            // The square scan of span cells covers the brush circle; cells past radius r are
            // skipped below.
            int span = (int)Math.Ceiling(r / g.Scale);
            for (int i = Math.Max(0, i0 - span); i <= Math.Min(g.Ni - 1, i0 + span); i++)
                for (int j = Math.Max(0, j0 - span); j <= Math.Min(g.Nj - 1, j0 + span); j++)
                {
                    int k = g.K(i, j);
                    if (float.IsNaN(g.MinY[k])) continue;
                    // Outside pit mode, border floors do not ban the hoe; only explicit protects
                    // do.
                    if (!_o.PitFloor && !g.Explicit[k]) continue;
                    float d = (float)Math.Sqrt((i - i0) * (i - i0) + (j - j0) * (j - j0)) * g.Scale;
                    if (d > r) continue;
                    float h = g.H[k];
                    // Predicts a linear falloff from the seed height at the centre to no change at
                    // the rim. With r 2, d 1, h 10.5 and seed 10 the result is 10.25, which bans
                    // the op if that cell's floor is 10.3.
                    float nh = h + (seedY - h) * (1f - d / r);
                    if (nh < g.MinY[k] - 0.001f) return true;
                }
            return false;
        }

        // The final measurement, after the last pass.
        private string Remeasure()
        {
            // On error the tracking arrays and sample heights are left unchanged.
            string err = _w.Measure(_g);
            if (err != null) return err;
            Track();
            return null;
        }

        // Net/down/up per vertex from *every* measurement; exported
        // samples are rounded from the unrounded track.
        private void Track()
        {
            for (int k = 0; k < _g.H.Length; k++)
            {
                float now = _g.H[k], prev = _prevH[k];
                // A NaN reading is skipped without moving _prevH, so the next valid reading is
                // compared with the last valid one.
                if (float.IsNaN(now) || float.IsNaN(prev)) continue;
                // Up and Down add up all travel rather than the net change, so a vertex that went
                // down and back up shows both.
                if (now > prev) _g.Up[k] += now - prev; else _g.Down[k] += prev - now;
                if (now < _g.Low[k]) _g.Low[k] = now;
                _prevH[k] = now;
            }
            foreach (var s in _o.Samples)
                s.H = _g.H[_g.K(s.I, s.J)];
        }

        // Reversal, protected, and trim accounting over the whole buffer (called once,
        // after the final measurement).
        private void CountReversals()
        {
            for (int k = 0; k < _g.H.Length; k++)
            {
                // Counts floor vertices that ended more than 5 mm under their minimum.
                if (_g.MinY != null && !float.IsNaN(_g.MinY[k]) && _g.H[k] < _g.MinY[k] - 0.005f)
                    _o.ProtectedLowered++;
                // A reversal needs more than 0.1 m of both downward and upward travel.
                if (_g.Down[k] <= ReversalMin || _g.Up[k] <= ReversalMin) continue;
                // A trim is a vertex that started above the lower band edge, never went more than
                // 0.52 m under y, and rose at most 0.52 m. With y 10, tolerance 0.1, H0 10.8, Low
                // 9.6 and Up 0.3, it counts as a trim rather than a reversal.
                bool trim = _g.H0[k] > _req.Y - _req.Tolerance &&
                            _g.Low[k] >= _req.Y - DigStopAbove - 0.02f &&
                            _g.Up[k] <= DigStopAbove + 0.02f;
                if (trim) _o.TrimReversals++;
                else _o.Reversals++;
            }
        }

        // Settle waiting: poll every 200 ms until two measurements
        // match, at least 400 ms have passed and, when anything was placed, a change
        // has been seen; gives up after 3000 ms.
        private string Settle(bool anyPlaced)
        {
            // Each poll is compared with the one before it, starting with the heights from before
            // the placement.
            var before = (float[])_g.H.Clone();
            int waited = 0;
            bool seen = false;
            while (waited < SettleMaxMs)
            {
                _w.Sleep(SettlePollMs);
                waited += SettlePollMs;
                string err = _w.Measure(_g);
                if (err != null) return err;
                bool same = Same(before, _g.H);
                if (!same) seen = true;
                // At least two polls (400 ms) must pass. With nothing placed, the first matching
                // pair ends the wait; otherwise a change must have been seen first. After 3000 ms
                // it gives up without an error.
                if (same && (seen || !anyPlaced) && waited >= 400) break;
                before = (float[])_g.H.Clone();
            }
            // Tracks once with whatever the last poll measured, whether or not the terrain
            // settled.
            Track();
            return null;
        }

        private static bool Same(float[] a, float[] b)
        {
            for (int k = 0; k < a.Length; k++)
            {
                // Cells match when they differ by less than 1e-5 or are both NaN; NaN against a
                // number is a difference. Only a's length is iterated.
                if (!(Math.Abs(a[k] - b[k]) < 0.00001f) &&
                    !(float.IsNaN(a[k]) && float.IsNaN(b[k]))) return false;
            }
            return true;
        }

        // Target set: a vertex is actionable only while its own
        // |H - Ty| exceeds its tolerance; lowerOnly skips vertices that started below
        // the band and need filling, raiseOnly those that started above it and need cutting.
        public static void MarkTargets(List<LevelSample> samples, LevelAreaRequest req)
        {
            foreach (var s in samples)
            {
                s.Target = false;
                // Blocked, NoGoal and groundless samples are never targets.
                if (s.Blocked != null || s.NoGoal || float.IsNaN(s.H)) continue;
                float off = s.H - s.Ty;
                if (Math.Abs(off) <= s.Tol) continue;
                // With y 10 and tolerance 0.1, lowerOnly leaves a vertex that started at 9.8 and
                // is still low; a vertex that started high and was cut below y is still targeted.
                if (req.Mode == "lowerOnly" && off < 0f && s.H0 - req.Y < -req.Tolerance) continue;
                if (req.Mode == "raiseOnly" && off > 0f && s.H0 - req.Y > req.Tolerance) continue;
                s.Target = true;
            }
        }

        // One plan-and-act round: at most `budget` operations,
        // worst error first, spacing >= 2*max(brush radii) + 0.5 between any two
        // chosen positions. Level targets get a level op on a seed;
        // deep fills get a raise op on a low spot. Vertices no op can serve
        // are marked blocked with the reason.
        private List<LevelOp> ChooseOps(List<LevelSample> samples, int budget)
        {
            var req = _req;
            var g = _g;
            var tools = _tools;
            // With a level radius of 2 and a raise radius of 1.5, chosen positions must be at
            // least 4.5 m apart.
            float spacing = 2f * Math.Max(tools.LevelRadius, tools.RaiseRadius) + 0.5f;

            var open = samples.FindAll(s => s.Target);
            // Planning order: worst error first.
            open.Sort((a, b) => Math.Abs(b.H - req.Y).CompareTo(Math.Abs(a.H - req.Y)));
            // Is there any ground at or above the target to seed a fill from?
            bool hasHigh = false;
            // Scans the whole grid, border included.
            for (int k = 0; k < g.H.Length; k++)
                if (!float.IsNaN(g.H[k]) && g.H[k] >= req.Y - _eps) hasHigh = true;

            var ops = new List<LevelOp>();
            foreach (var s in open)
            {
                if (ops.Count >= budget) break;
                if (s.NoHoe) continue; // floor vertex or its neighbour, never hoed
                // A vertex skipped for spacing stays a target and can be served in a later round.
                if (ops.Exists(o => Dist(o.X, o.Z, s.X, s.Z) < spacing)) continue;
                // Whether a vertex needs filling is judged against y, not its own Ty.
                bool fill = s.H < req.Y;
                LevelOp op = null;
                if (fill)
                {
                    // A deep deficit, a stalled vertex, or no ground at or above the
                    // target to seed from needs a raise op; otherwise the hoe seeds it.
                    if (req.Y - s.H > 0.9f || s.Stalls >= 2 || !hasHigh)
                    {
                        // The vertex stays a target with no op, which the summed-deviation check
                        // will eventually read as no progress.
                        if (req.Mode == "lowerOnly") continue;
                        if (!tools.RaiseCarried)
                        {
                            s.Blocked = "fill_needs_raise: no carried hoe offers raise_v2";
                            continue;
                        }
                        P2 cand;
                        string reason;
                        if (!FindRaise(s, out cand, out reason)) { s.Blocked = reason; continue; }
                        // The raise point itself must also respect the spacing to ops already
                        // chosen.
                        if (ops.Exists(o => Dist(o.X, o.Z, cand.X, cand.Z) < spacing)) continue;
                        op = new LevelOp { Raise = true, X = cand.X, Z = cand.Z, For = s };
                    }
                }
                else if (s.Stalls >= 2)
                {
                    // Two accepted cuts did not cover the vertex --
                    // blocked as "cut_limit", never another seed.
                    s.Blocked = "cut_limit";
                    continue;
                }
                // Reached for shallow fills and for every cut.
                if (op == null)
                {
                    P2 cand;
                    float seedY;
                    if (!FindSeed(s, out cand, out seedY))
                    {
                        // The blocked reason tells a missing fill seed apart from a cut with no
                        // lower ground.
                        s.Blocked = fill ? "no_seed" : "no_lower_ground";
                        continue;
                    }
                    if (ops.Exists(o => Dist(o.X, o.Z, cand.X, cand.Z) < spacing)) continue;
                    op = new LevelOp { X = cand.X, Z = cand.Z, SeedY = seedY, For = s };
                }
                if (HoeBanned(op))
                {
                    // In pit mode with a pickaxe, the vertex is handed to the pickaxe, since
                    // DigQuery gives NoHoe vertices a goal at the top of their band; otherwise it
                    // is blocked.
                    if (_o.PitFloor && _req.Pickaxe && _tools.Pick != null)
                    {
                        s.NoHoe = true;
                        s.Tol = Math.Max(_req.Tolerance, FloorTolerance);
                    }
                    else s.Blocked = "protected_nearby";
                    continue;
                }
                // Attribute a stall only when the op's brush can cover the vertex: a
                // nearby seed it cannot reach did nothing for this one.
                float radius = op.Raise ? tools.RaiseRadius : tools.LevelRadius;
                float reach = Dist(op.X, op.Z, s.X, s.Z);
                // With radius 2 the vertex must be closer than 1.34 m; at 1.2 m its current
                // deviation is recorded for the stall check after settling.
                s.DevAtOp = reach < radius * 0.67f ? Math.Abs(s.H - req.Y) : float.NaN;
                ops.Add(op);
            }

            // Nearest-neighbour walk order for the batch: minimises stand-to-stand
            // travel. Order only; which ops are chosen is worst-first above.
            if (ops.Count > 1 && _w.PlayerPos(out float hx, out _, out float hz))
            {
                // Repeatedly takes the op nearest the previous stop. If the player's position is
                // unknown, the worst-first order is kept.
                var ordered = new List<LevelOp>();
                var from = new P2(hx, hz);
                while (ops.Count > 0)
                {
                    int bi = 0;
                    for (int k = 1; k < ops.Count; k++)
                        if (Dist(ops[k].X, ops[k].Z, from.X, from.Z) <
                            Dist(ops[bi].X, ops[bi].Z, from.X, from.Z)) bi = k;
                    from = new P2(ops[bi].X, ops[bi].Z);
                    ordered.Add(ops[bi]);
                    ops.RemoveAt(bi);
                }
                ops = ordered;
            }
            return ops;
        }

        // A raise point is a cell at least RaiseDelta below y within 0.75 of the raise
        // radius, nearest first. Its predicted bump must lift the vertex itself and
        // must lift no ground that started above y + tolerance.
        private bool FindRaise(LevelSample s, out P2 p, out string reason)
        {
            p = default(P2);
            float want = _req.Y;
            // With y 10 and a raise delta of 0.5, candidates must be at or below 9.5 so that even
            // a full bump cannot pass y.
            float cap = want - _tools.RaiseDelta;
            float R = _tools.RaiseRadius;

            var cands = new List<int>();
            int span = (int)Math.Ceiling(R / _g.Scale);
            for (int i = Math.Max(0, s.I - span); i <= Math.Min(_g.Ni - 1, s.I + span); i++)
                for (int j = Math.Max(0, s.J - span); j <= Math.Min(_g.Nj - 1, s.J + span); j++)
                {
                    if (float.IsNaN(_g.H[_g.K(i, j)]) || _g.H[_g.K(i, j)] > cap) continue;
                    if (Dist(_g.X(i), _g.Z(j), s.X, s.Z) >= R * 0.75f) continue;
                    cands.Add(_g.K(i, j));
                }
            // Candidates are tried nearest to the vertex first; the first one that lifts the
            // vertex without lifting high ground wins.
            cands.Sort((a, b) =>
                Dist(_g.X(a / _g.Nj), _g.Z(a % _g.Nj), s.X, s.Z).CompareTo(
                Dist(_g.X(b / _g.Nj), _g.Z(b % _g.Nj), s.X, s.Z)));

            // The default reason; an illegal candidate replaces it with the reversal reason, which
            // is kept unless a later candidate succeeds.
            reason = "fill_overshoot: no ground " + _tools.RaiseDelta.ToString("0.##") +
                     " m or more below y within " + (R * 0.75f).ToString("0.##") +
                     " m to raise from without lifting past y";
            foreach (var c in cands)
            {
                int ci = c / _g.Nj, cj = c % _g.Nj;
                float h = _g.H[c];
                bool liftsVertex = false, illegal = false;
                for (int i = Math.Max(0, ci - span); i <= Math.Min(_g.Ni - 1, ci + span); i++)
                    for (int j = Math.Max(0, cj - span); j <= Math.Min(_g.Nj - 1, cj + span); j++)
                    {
                        // Every cell within R of the candidate is checked, counting only those the
                        // predicted bump lifts by at least 1 cm.
                        float d = (float)Math.Sqrt((i - ci) * (i - ci) + (j - cj) * (j - cj)) * _g.Scale;
                        if (d > R) continue;
                        int k = _g.K(i, j);
                        float before = _g.H[k];
                        if (float.IsNaN(before)) continue;
                        // Predicted bump: (1 - d/R)^power * delta over the candidate's height.
                        float w = (float)Math.Pow(1f - d / R, _tools.RaisePower);
                        float raised = h + _tools.RaiseDelta * w;
                        if (raised < before) continue;
                        // The lift is capped at the bump's weight over the cell's own height. With
                        // h 9.5, delta 0.5 and w 0.5, the bump reaches 9.75, so a cell at 9.6
                        // gains 0.15 and counts.
                        if (Math.Min(raised, before + _tools.RaiseDelta * w) - before < 0.01f) continue;
                        if (k == _g.K(s.I, s.J)) liftsVertex = true;
                        // Any lifted cell that started above y + tolerance makes the candidate
                        // unusable, even when it would also lift the vertex.
                        if (_g.H0[k] > want + _req.Tolerance) illegal = true;
                    }
                if (illegal) reason = "raise_reversal: every raise point near it would lift ground that started above y";
                else if (liftsVertex) { p = new P2(_g.X(ci), _g.Z(cj)); return true; }
            }
            return false;
        }

        // The nearest grid cell at y (within the seed tolerance) or on the
        // other side of y, skipping seeds that already failed; a cell across y is
        // refined by bisection toward the vertex.
        private bool FindSeed(LevelSample s, out P2 q, out float qy)
        {
            var g = _g;
            float y = _req.Y;
            q = default(P2);
            qy = float.NaN;
            // Seed cells must be at y within the seed tolerance or on the opposite side of y from
            // the vertex.
            int sign = Math.Sign(s.H - y);
            int bi = -1, bj = -1;
            float best = float.MaxValue;
            bool ok = false;
            for (int i = 0; i < g.Ni; i++)
                for (int j = 0; j < g.Nj; j++)
                {
                    float h = g.H[i * g.Nj + j];
                    if (float.IsNaN(h)) continue;
                    bool atY = Math.Abs(h - y) <= _seedEps;
                    if (!atY && Math.Sign(h - y) == sign) continue;
                    float x = g.X(i), z = g.Z(j);
                    // Cells near a failed seed are skipped, so repeated failures push seeds
                    // further out.
                    if (_badSeeds.Exists(b => Dist(b.X, b.Z, x, z) < 0.75f)) continue;
                    float d = Dist(x, z, s.X, s.Z);
                    if (d >= best) continue;
                    // The nearest qualifying cell wins, and ok records whether that cell is
                    // already at y.
                    best = d; bi = i; bj = j; ok = atY;
                }
            if (bi < 0) return false;

            float ox = g.X(bi), oz = g.Z(bj);
            if (ok)
            {
                q = new P2(ox, oz);
                qy = g.H[bi * g.Nj + bj]; // at-y works at its own height
                return true;
            }
            float qx, qz, qh;
            // Otherwise the world bisects between the vertex and the cell across y. The result is
            // accepted only if its height is within eps, which is tighter than the seed tolerance
            // used for at-y cells.
            if (!_w.Bisect(s.X, s.Z, ox, oz, y, _eps, out qx, out qz, out qh) || float.IsNaN(qh))
                return false;
            q = new P2(qx, qz);
            qy = qh;
            return Math.Abs(qy - y) <= _eps;
        }

        // Bisection: at most 30 evaluations, stopping once the result
        // is within a quarter of eps of y. Writes the best point found.
        public static void Bisect(Func<float, float, float> ground, float ax, float az,
            float bx, float bz, float y, float eps,
            out float qx, out float qz, out float qh)
        {
            // If the starting point has no ground, the outputs stay at zero with a NaN height.
            qx = qz = 0f; qh = float.NaN;
            float t0 = 0f, t1 = 1f;
            float h0 = ground(ax, az);
            if (float.IsNaN(h0)) return;
            // The sign at the start point decides which half of the segment to keep: the search
            // moves toward whichever end changes sign.
            int signBefore = Math.Sign(h0 - y);
            float bestD = float.MaxValue;
            for (int k = 0; k < 30; k++)
            {
                float t = (t0 + t1) * 0.5f;
                float x = ax + (bx - ax) * t, z = az + (bz - az) * t;
                float h = ground(x, z);
                if (float.IsNaN(h)) break;
                float d = Math.Abs(h - y);
                // Keeps the point closest to y seen so far; the caller checks whether it is close
                // enough.
                if (d < bestD) { bestD = d; qx = x; qz = z; qh = h; }
                if (d <= eps * 0.25f) break;
                // Each step halves the parameter interval, so 30 steps narrow it to about 1e-9 of
                // the segment.
                if (Math.Sign(h - y) == signBefore) t0 = t; else t1 = t;
            }
        }

        // ------------------------------------------------------------------
        // The pickaxe convergence loop.
        // ------------------------------------------------------------------

        // Which vertices the pickaxe owns this round: protected floor vertices above
        // their band, open vertices well above the smoothed ground or stalled twice,
        // and every open vertex with no seed ground within 2 m. Returns the swing query.
        private SwingQuery DigQuery(List<LevelSample> samples, out int count)
        {
            // In pit mode the tolerance widens to at least 0.3. With y 10, tolerance 0.1 and
            // DigDelta 0.5, MinHitY is 10 - 0.3 - 0.5 = 9.2 in pit mode and 10 - 0.47 - 0.5 = 9.03
            // otherwise.
            var q = new SwingQuery
            {
                Grid = _g,
                Goals = new float[_g.H.Length],
                Y = _req.Y, Eps = _eps,
                Spec = _tools.Pick, Bad = _badStands,
                Tol = _o.PitFloor ? Math.Max(_req.Tolerance, FloorTolerance) : _req.Tolerance,
                MinHitY = _req.Y - (_o.PitFloor ? Math.Max(_req.Tolerance, FloorTolerance) : 0.47f) - _tools.Pick.DigDelta,
            };
            // A NaN goal means the pickaxe leaves that cell alone.
            for (int k = 0; k < q.Goals.Length; k++) q.Goals[k] = float.NaN;
            // Rebuilt on every query: floor vertices at or within 1 cm above their minimum, plus
            // their eight neighbours, are flagged on the grid the planner receives.
            _g.Ring = new bool[_g.H.Length];
            for (int i = 0; i < _g.Ni; i++)
                for (int j = 0; j < _g.Nj; j++)
                {
                    int k = _g.K(i, j);
                    if (float.IsNaN(_g.MinY[k]) || _g.H[k] - _g.MinY[k] > 0.01f) continue;
                    for (int i2 = Math.Max(0, i - 1); i2 <= Math.Min(_g.Ni - 1, i + 1); i2++)
                        for (int j2 = Math.Max(0, j - 1); j2 <= Math.Min(_g.Nj - 1, j + 1); j2++)
                            _g.Ring[_g.K(i2, j2)] = true;
                }

            count = 0;
            var seeds = new List<int>();
            // Seeds are any cells, border included, at or below y plus the seed tolerance.
            for (int k = 0; k < _g.H.Length; k++)
                if (!float.IsNaN(_g.H[k]) && _g.H[k] <= _req.Y + _seedEps) seeds.Add(k);

            var open = new List<LevelSample>();
            foreach (var s in samples)
            {
                // Only vertices above their band are dig work; fills never are.
                if (!s.Target || s.H - s.Ty <= s.Tol) continue;
                int k = _g.K(s.I, s.J);
                // A NoHoe vertex only needs cutting to the top of its band.
                if (s.NoHoe) { q.Goals[k] = s.Ty + s.Tol; count++; continue; }
                open.Add(s);

                // Well above the smoothed ground nearby, or stalled, goes straight down.
                float refSmooth = float.IsNaN(_g.SmoothDelta[k]) ? 0f : _g.SmoothDelta[k];
                float mild = s.H - refSmooth - 1f;
                if (_req.Y < mild - 0.05f || s.Stalls >= 2)
                {
                    // A vertex more than 0.5 m above y first gets a goal of y + 0.5; with H 12 and
                    // y 10 the goal is 10.5. Only a goal at y asks the planner for a seed.
                    q.Goals[k] = s.H > _req.Y + DigStopAbove ? _req.Y + DigStopAbove : _req.Y;
                    if (q.Goals[k] <= _req.Y) q.SeedNeeded = true; // only the at-y goal needs a seed
                    count++;
                }
            }

            // Every open vertex with no seed ground within 2 m gets a goal at y and
            // becomes a seed itself, lowest first.
            open.Sort((a, b) => a.H.CompareTo(b.H));
            foreach (var s in open)
            {
                // A seed within 2 m counts, with 0.001 of float slack.
                bool served = seeds.Exists(seed =>
                    Dist(_g.X(seed / _g.Nj), _g.Z(seed % _g.Nj), s.X, s.Z) <= 2.001f);
                if (served) continue;
                int k = _g.K(s.I, s.J);
                // A vertex that already had a goal is not counted twice.
                if (float.IsNaN(q.Goals[k])) count++;
                q.Goals[k] = _req.Y;
                q.SeedNeeded = true;
                // The new goal serves its neighbours within 2 m, so handling the lowest first
                // spreads as few extra seeds as possible.
                seeds.Add(k);
            }
            return q;
        }

        private string Dig(List<LevelSample> samples, out string detail)
        {
            detail = null;
            // Consecutive swings that lowered nothing; any successful lowering resets it.
            int noLow = 0;
            while (true)
            {
                if (_w.Cancelled) return "cancelled";
                if (_w.ElapsedMs > _req.TimeoutMs - 5000) return "timeout";

                MarkTargets(samples, _req);
                int count;
                var q = DigQuery(samples, out count);
                // Keeps the largest target count seen across all dig rounds.
                _o.DigTargets = Math.Max(_o.DigTargets, count);
                if (count == 0) return null;
                // Checked before planning, so the cap stops the dig before another swing is
                // planned.
                if (_o.Swings >= _req.MaxSwings) return "max_swings";

                float fromX, feetY, fromZ;
                if (!_w.PlayerPos(out fromX, out feetY, out fromZ)) return "not_in_game";
                q.FromX = fromX; q.FromZ = fromZ; q.FromFeet = feetY;

                SwingPlan plan = null;
                q.Log = Log;
                // Pit floor: probe several stands and let PitOrder pick among the
                // collected plans; the greedy plan is the fallback.
                if (_o.PitFloor)
                {
                    // The planner fills Collect with candidate plans, PitOrder chooses among them,
                    // and Collect is cleared afterwards.
                    q.Collect = new List<SwingPlan>();
                    q.MaxAims = PitOrder.MaxAims; // distinct stands probed per swing, not just the nearest
                    var greedy = _w.PlanSwing(q);
                    plan = PitOrder.Pick(q, q.Collect, PitOrder.NodeBudget) ?? greedy;
                    q.Collect = null;
                    Log?.Invoke("  pit order: " + (plan == null ? "none" : (ReferenceEquals(plan, greedy) ? "greedy" : "searched")));
                }
                // In pit mode a null result from the search and the greedy fallback is final; only
                // outside pit mode is a plain plan requested.
                if (plan == null && !_o.PitFloor) plan = _w.PlanSwing(q);
                if (plan == null)
                {
                    Log?.Invoke("  no swing: rejects noHit/low/protected/score/wall/bad = " + string.Join("/", q.Rejects));
                    // Every unblocked vertex with a goal becomes pickaxe_no_aim, so MarkTargets
                    // drops it and the round continues to the hoe.
                    foreach (var s in samples)
                        if (!float.IsNaN(q.Goals[_g.K(s.I, s.J)]) && s.Blocked == null)
                            s.Blocked = "pickaxe_no_aim";
                    return null;
                }
                if (!plan.FromHere)
                {
                    string walked = _w.WalkTo(plan.StandX, plan.StandZ, WalkTimeoutMs);
                    // These walk results end the whole run with that status.
                    if (walked == "human_input" || walked == "dead" || walked == "cancelled" ||
                        walked == "not_in_game" || walked == "busy" || walked == "error")
                    {
                        detail = "walking to a pickaxe stand at " + plan.StandX.ToString("0.##") + ", " + plan.StandZ.ToString("0.##");
                        return walked;
                    }
                    if (!_w.PlayerPos(out fromX, out feetY, out fromZ)) return "not_in_game";
                    // A walk that did not arrive and left the player more than 1 m from the stand
                    // records the stand as bad and plans again.
                    if (walked != "arrived" && Dist(fromX, fromZ, plan.StandX, plan.StandZ) > 1.0f)
                    {
                        AimFailed(samples, plan); // walked but could not settle on the stand
                        continue;
                    }
                    q.FromX = fromX; q.FromZ = fromZ; q.FromFeet = feetY;
                    // The plan is redone from where the player actually stands, limited to swings
                    // from here.
                    q.HereOnly = true;
                    SwingPlan again;
                    if (_o.PitFloor)
                    {
                        q.Collect = new List<SwingPlan>();
                        var greedy = _w.PlanSwing(q);
                        again = PitOrder.Pick(q, q.Collect, PitOrder.NodeBudget) ?? greedy;
                        q.Collect = null;
                    }
                    else again = _w.PlanSwing(q);
                    if (again == null) { AimFailed(samples, plan); continue; } // stand changed
                    again.TargetK = plan.TargetK; // the miss accounting follows the target cell
                    plan = again;
                }

                // The snapshot feeds both the miss check and the per-sample progress reset.
                var before = (float[])_g.H.Clone();
                if (Log != null)
                {
                    int ai, aj;
                    _g.Nearest(plan.HitX, plan.HitZ, out ai, out aj);
                    Log("  swing hit " + plan.HitX.ToString("0.00") + "," + plan.HitY.ToString("0.00") + "," + plan.HitZ.ToString("0.00") +
                        " centre " + _g.X(ai) + "," + _g.Z(aj) + " score " + plan.Score.ToString("0.00"));
                }
                string swingDetail;
                string err = _w.Swing(plan.Yaw, out swingDetail);
                if (err != null) { detail = swingDetail; return err; }
                // A swing is counted only after Swing reports no error.
                _o.Swings++;
                string serr = SettleSwing(before, plan);
                if (serr != null) { detail = serr; return "not_in_game"; }

                if (!Lowered(before, plan))
                {
                    // Miss accounting: mark the stand bad and retry;
                    // repeated misses in a row stop the dig.
                    _o.Misses++;
                    noLow++;
                    // The stand recorded is the player's position at the time of the swing.
                    _badStands.Add(new[] { fromX, fromZ, plan.Yaw });
                    if (noLow < MaxMisses) continue; // back off and retry
                    detail = MaxMisses + " swings in a row changed no terrain near the planned hit (last: stand " +
                             fromX.ToString("0.##") + ", " + fromZ.ToString("0.##") + " yaw " + plan.Yaw.ToString("0") +
                             ", planned hit " + plan.HitX.ToString("0.##") + ", " + plan.HitY.ToString("0.##") + ", " + plan.HitZ.ToString("0.##") +
                             "); a piece, rock, ward or no-build zone may be in the way";
                    return "pickaxe_miss";
                }
                noLow = 0;
                _o.DigOps++;
                foreach (var s in samples)
                {
                    int k = _g.K(s.I, s.J);
                    // Samples lowered by more than 5 mm in this swing lose their stall and
                    // aim-failure history.
                    if (before[k] - _g.H[k] <= 0.005f) continue;
                    s.Stalls = 0; s.DevAtOp = float.NaN;
                    s.PickFails = 0; // the level proves the stand works for this cell
                }
            }
        }

        // Records a stand that failed; the targeted vertex is blocked after its third
        // failed aim.
        private void AimFailed(List<LevelSample> samples, SwingPlan plan)
        {
            // A TargetK below zero means the plan names no target cell, so only the stand is
            // recorded.
            _badStands.Add(new[] { plan.StandX, plan.StandZ, plan.Yaw });
            if (plan.TargetK < 0) return;
            foreach (var s in samples)
                if (_g.K(s.I, s.J) == plan.TargetK && ++s.PickFails >= 3 && s.Blocked == null)
                    s.Blocked = "pickaxe_no_aim";
        }

        // Did the swing actually lower any grid cell near its planned hit point?
        private bool Lowered(float[] before, SwingPlan plan)
        {
            // Every grid cell within DigRadius + 0.75 m of the planned hit is checked, and any
            // drop over 5 mm counts as lowered.
            float R = _tools.Pick.DigRadius + 0.75f;
            for (int i = 0; i < _g.Ni; i++)
                for (int j = 0; j < _g.Nj; j++)
                {
                    int k = _g.K(i, j);
                    if (float.IsNaN(before[k]) || float.IsNaN(_g.H[k])) continue;
                    if (Dist(_g.X(i), _g.Z(j), plan.HitX, plan.HitZ) > R) continue;
                    if (before[k] - _g.H[k] > 0.005f) return true;
                }
            return false;
        }

        // Stability wait after a swing: up to 3000 ms, polled at 200 ms. Waits until
        // the swing's lowering shows and two consecutive samples match.
        private string SettleSwing(float[] before, SwingPlan plan)
        {
            int waited = 0;
            // Because prev starts null, at least two polls are needed after the lowering appears
            // before the wait can end.
            float[] prev = null;
            while (waited < SettleMaxMs)
            {
                _w.Sleep(SettlePollMs);
                waited += SettlePollMs;
                string err = _w.Measure(_g);
                if (err != null) return err;
                // If the lowering never shows, the wait runs the full 3000 ms.
                if (Lowered(before, plan) && prev != null && Same(prev, _g.H)) break;
                prev = (float[])_g.H.Clone();
            }
            // Track adds this swing's travel to Up and Down whether or not the terrain settled.
            Track();
            return null;
        }

        /// <summary>
        /// Horizontal distance in the x-z plane; height is ignored.
        /// </summary>
        private static float Dist(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
