/*
 * Plans: JSON files that list building pieces by id, each either at a free pose (x, z, optional y
 * and yaw) or snapped to a snap point of another piece of the same plan. LoadPlan and LoadState
 * read a plan and its state file (the poses its pieces were placed at) off the main thread; the
 * posing members (Validate, IndexFor, SnapCacheFor, Resolve, Pose, PivotOf, FindPlaced) run on the
 * main thread inside an iterator that RunSliced steps one piece per frame. BuildPlan, one run at a
 * time, plans a pass, places the pieces that can go now through Actions.Build, keeps their placed
 * poses in the state file and plans again, until every piece stands or nothing more can be placed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimMCP
{
    internal static class Blueprint
    {
        /// <summary>
        /// How long one sliced step may wait for the game's update frame before the run stops as
        /// main_thread_timeout.
        /// </summary>
        private const int MainThreadMs = 10000;
        /// <summary>
        /// Below this many milliseconds left, no further build call is started.
        /// </summary>
        private const int MinBuildMs = 1000;
        /// <summary>
        /// Placed pieces are looked up this far beyond the plan's known points, so a piece snapped
        /// a few pieces away from them is still found standing.
        /// </summary>
        private const float IndexMargin = 16f;

        /// <summary>
        /// Lock guards _running, and _cancel whenever it changes together with _running.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// The plan being built, or null; a second BuildPlan sees it and is refused.
        /// </summary>
        private static string _running;
        private static volatile bool _cancel;
        /// <summary>
        /// The copies SnapLocals made to read snap points from; ReleaseProbes destroys them.
        /// </summary>
        private static readonly List<GameObject> Probes = new List<GameObject>();

        /// <summary>
        /// A plan is name.json and the poses its pieces were placed at are name.state.json, both
        /// in this folder.
        /// </summary>
        public static string PlansDir
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMCP", "plans"); }
        }

        internal sealed class Plan
        {
            public string Name;
            public readonly List<PlanPiece> Pieces = new List<PlanPiece>();
            public readonly Dictionary<string, PlanPiece> ById = new Dictionary<string, PlanPiece>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One piece: a free piece has X, Z, Y (NaN for the ground there) and Yaw; a snapped piece
        /// names TargetRef, the plan piece it snaps to, and TargetIndex, the snap point on it. Yaw
        /// is absolute either way. AnchorSnap, when 0 or more, is the piece's own snap point that
        /// goes on the spot instead of its origin.
        /// </summary>
        internal sealed class PlanPiece
        {
            public string Id, Prefab, TargetRef;
            public int TargetIndex;
            public int AnchorSnap = -1;
            public float X, Z, Yaw;
            public float Y = float.NaN;
        }

        /// <summary>
        /// Where a piece was placed: its origin and yaw as the game placed it.
        /// </summary>
        internal sealed class Placed
        {
            public Vector3 Pos;
            public float Yaw;
        }

        /// <summary>
        /// Done holds every piece id placed so far, including ids the plan no longer has, since
        /// remove_pieces steps look them up by id.
        /// </summary>
        internal sealed class State
        {
            public readonly Dictionary<string, Placed> Done = new Dictionary<string, Placed>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A piece's pose as far as it can be known: Aim is the spot (the plan's point or the
        /// target's snap point), Pos the origin the piece stands at, TargetPiece the position of
        /// the piece it snaps to. Blocker is null when it can be posed now, "waiting_for" when it
        /// snaps to another plan piece, and otherwise a build_plan.stuck key.
        /// </summary>
        internal sealed class Resolved
        {
            public PlanPiece Piece;
            public Vector3 Pos, Aim;
            public Quaternion Rot;
            public Vector3? TargetPiece;
            public string Blocker, BlockerDetail;
            /// <summary>
            /// Placed already: Aim is then the placed origin, with no anchor to apply.
            /// </summary>
            public bool Done;
        }

        /// <summary>
        /// The placed pieces around the plan, with their prefab and pose for matching.
        /// </summary>
        internal sealed class PieceIndex
        {
            public Plan Plan;
            public readonly List<Piece> Pieces = new List<Piece>();
            public readonly List<JobPlan.Candidate> Candidates = new List<JobPlan.Candidate>();
        }

        /// <summary>
        /// Snap point offsets per prefab name, for the prefabs the plan snaps to or anchors by.
        /// </summary>
        internal sealed class SnapCache
        {
            public readonly List<string> Prefabs = new List<string>();
            private readonly Dictionary<string, List<Vector3>> _locals = new Dictionary<string, List<Vector3>>(StringComparer.Ordinal);

            /// <summary>
            /// Reads one prefab per step, since each read instantiates a copy.
            /// </summary>
            public IEnumerable Fill()
            {
                foreach (string p in Prefabs)
                {
                    Of(p);
                    yield return null;
                }
            }

            public List<Vector3> Of(string prefab)
            {
                List<Vector3> l;
                if (!_locals.TryGetValue(prefab, out l))
                    _locals[prefab] = l = SnapLocals(ZNetScene.instance.GetPrefab(prefab));
                return l;
            }
        }

        public static bool Cancel()
        {
            lock (Lock)
            {
                if (_running != null) _cancel = true;
                return _running != null;
            }
        }

        // ===== Plan and state files (any thread: files and JSON only) =====

        /// <summary>
        /// The plan file, or inline, a plan given whole in the call (named name, or "inline").
        /// Returns the error text, or null; every target a piece names is a piece of the plan.
        /// </summary>
        public static string LoadPlan(string name, Dictionary<string, object> inline, out Plan plan)
        {
            plan = null;
            Dictionary<string, object> root = inline;
            if (root != null) name = name ?? "inline";
            else if (string.IsNullOrEmpty(name)) return "give 'name' (a plan in " + PlansDir + ") or the plan itself";
            if (!JobPlan.NamePattern.IsMatch(name)) return "bad plan name '" + name + "' (letters, digits, _ - ., at most 64)";
            if (root == null)
            {
                string path = Path.Combine(PlansDir, name + ".json");
                if (!File.Exists(path)) return "no plan file " + path;
                try { root = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>; }
                catch (Exception e) { return "could not read " + path + ": " + e.Message; }
                if (root == null) return "plan " + name + " must be a JSON object";
            }
            object pv;
            var list = root.TryGetValue("pieces", out pv) ? pv as List<object> : null;
            if (list == null || list.Count == 0) return "plan " + name + ": 'pieces' must be a non-empty array";
            var p = new Plan { Name = name };
            for (int i = 0; i < list.Count; i++)
            {
                string at = "plan " + name + ": pieces[" + i + "]";
                var d = list[i] as Dictionary<string, object>;
                if (d == null) return at + " must be an object";
                var pc = new PlanPiece { Id = JobPlan.Str(d, "id"), Prefab = JobPlan.Str(d, "prefab"), TargetRef = JobPlan.Str(d, "target") };
                if (string.IsNullOrEmpty(pc.Id) || string.IsNullOrEmpty(pc.Prefab)) return at + " needs an 'id' and a 'prefab'";
                if (p.ById.ContainsKey(pc.Id)) return at + ": id '" + pc.Id + "' appears twice";
                double x, y, z, yaw;
                if (JobPlan.Num(d, "yaw", out yaw)) pc.Yaw = (float)yaw;
                if (d.ContainsKey("anchorSnap") && (!JobPlan.Int(d, "anchorSnap", out pc.AnchorSnap) || pc.AnchorSnap < 0))
                    return at + ": 'anchorSnap' must be a snap point index (0 or more)";
                if (pc.TargetRef != null)
                {
                    if (!JobPlan.Int(d, "targetSnap", out pc.TargetIndex) || pc.TargetIndex < 0)
                        return at + ": a piece with a 'target' needs 'targetSnap', a snap point index (0 or more)";
                }
                else
                {
                    if (!JobPlan.Num(d, "x", out x) || !JobPlan.Num(d, "z", out z))
                        return at + " needs numeric x and z, or a 'target' piece and 'targetSnap'";
                    pc.X = (float)x;
                    pc.Z = (float)z;
                    if (JobPlan.Num(d, "y", out y)) pc.Y = (float)y;
                }
                p.Pieces.Add(pc);
                p.ById[pc.Id] = pc;
            }
            foreach (PlanPiece pc in p.Pieces)
                if (pc.TargetRef != null && !p.ById.ContainsKey(pc.TargetRef))
                    return "plan " + name + ": piece " + pc.Id + " targets '" + pc.TargetRef + "', which is not a piece of the plan";
            plan = p;
            return null;
        }

        /// <summary>
        /// Never null: a missing or unreadable state file, or an entry without numeric x, y, z,
        /// counts as nothing placed.
        /// </summary>
        public static State LoadState(Plan plan)
        {
            var state = new State();
            string text;
            try
            {
                string path = StatePath(plan.Name);
                if (!File.Exists(path)) return state;
                text = File.ReadAllText(path);
            }
            catch (Exception) { return state; }
            var root = MiniJson.Parse(text) as Dictionary<string, object>;
            object dv;
            var done = root != null && root.TryGetValue("done", out dv) ? dv as Dictionary<string, object> : null;
            if (done == null) return state;
            foreach (var kv in done)
            {
                var d = kv.Value as Dictionary<string, object>;
                double x, y, z, yaw;
                if (d == null || !JobPlan.Num(d, "x", out x) || !JobPlan.Num(d, "y", out y) || !JobPlan.Num(d, "z", out z)) continue;
                JobPlan.Num(d, "yaw", out yaw);
                state.Done[kv.Key] = new Placed { Pos = new Vector3((float)x, (float)y, (float)z), Yaw = (float)yaw };
            }
            return state;
        }

        private static string StatePath(string name)
        {
            return Path.Combine(PlansDir, name + ".state.json");
        }

        /// <summary>
        /// Writes the state file (tmp then final), in the shape JobPlan.RemovePose reads.
        /// </summary>
        private static void Save(Plan plan, State state)
        {
            var sb = new StringBuilder();
            sb.Append("{\n  \"plan\":").Append(Json.Str(plan.Name)).Append(",\n  \"done\":{");
            bool first = true;
            foreach (var kv in state.Done)
            {
                sb.Append(first ? "\n    " : ",\n    ").Append(Json.Str(kv.Key)).Append(":{\"x\":").Append(F(kv.Value.Pos.x))
                  .Append(",\"y\":").Append(F(kv.Value.Pos.y)).Append(",\"z\":").Append(F(kv.Value.Pos.z))
                  .Append(",\"yaw\":").Append(F(kv.Value.Yaw)).Append('}');
                first = false;
            }
            sb.Append(first ? "}" : "\n  }").Append("\n}\n");
            string path = StatePath(plan.Name);
            try
            {
                Directory.CreateDirectory(PlansDir);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[ValheimMCP] could not write plan state " + path + ": " + e.Message);
            }
        }

        // Five decimals keep a placed pose well inside the 0.1 m a removal matches by.
        private static string F(float v)
        {
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        // ===== Posing (main thread) =====

        /// <summary>
        /// Every piece's prefab must be a piece the scene knows.
        /// </summary>
        public static string Validate(Plan plan)
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null) return "not in game";
            foreach (PlanPiece pc in plan.Pieces)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(pc.Prefab);
                if (prefab == null || prefab.GetComponent<Piece>() == null)
                    return "plan " + plan.Name + ": piece " + pc.Id + ": '" + pc.Prefab + "' is not a building piece";
            }
            return null;
        }

        /// <summary>
        /// The placed pieces around every point the plan gives or has placed, plus IndexMargin.
        /// </summary>
        public static PieceIndex IndexFor(Plan plan, State state)
        {
            var index = new PieceIndex { Plan = plan };
            var known = new List<Vector3>();
            foreach (PlanPiece pc in plan.Pieces)
            {
                Placed d;
                if (state.Done.TryGetValue(pc.Id, out d)) known.Add(d.Pos);
                else if (pc.TargetRef == null) known.Add(new Vector3(pc.X, float.IsNaN(pc.Y) ? Ground(pc.X, pc.Z) : pc.Y, pc.Z));
            }
            if (known.Count == 0) return index;
            Vector3 centre = Vector3.zero;
            foreach (Vector3 k in known) centre += k / known.Count;
            float radius = 0f;
            foreach (Vector3 k in known) radius = Mathf.Max(radius, Vector3.Distance(k, centre));
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(centre, radius + IndexMargin, near);
            foreach (Piece piece in near)
            {
                // Only networked pieces are placed ones; ghosts and previews are left out.
                ZNetView nv = piece != null ? piece.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid()) continue;
                Vector3 at = piece.transform.position;
                index.Pieces.Add(piece);
                index.Candidates.Add(new JobPlan.Candidate
                {
                    Prefab = Utils.GetPrefabName(piece.gameObject), X = at.x, Y = at.y, Z = at.z,
                    Yaw = piece.transform.rotation.eulerAngles.y
                });
            }
            return index;
        }

        private static float Ground(float x, float z)
        {
            float y;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out y) ? y : 0f;
        }

        /// <summary>
        /// Null when no piece snaps to another or names an anchor: nothing needs snap points then.
        /// </summary>
        public static SnapCache SnapCacheFor(PieceIndex index)
        {
            var cache = new SnapCache();
            foreach (PlanPiece pc in index.Plan.Pieces)
            {
                if (pc.TargetRef != null && !cache.Prefabs.Contains(index.Plan.ById[pc.TargetRef].Prefab))
                    cache.Prefabs.Add(index.Plan.ById[pc.TargetRef].Prefab);
                if (pc.AnchorSnap >= 0 && !cache.Prefabs.Contains(pc.Prefab))
                    cache.Prefabs.Add(pc.Prefab);
            }
            return cache.Prefabs.Count > 0 ? cache : null;
        }

        public static Resolved Resolve(PlanPiece pc, State state, PieceIndex index)
        {
            var r = new Resolved { Piece = pc, Rot = Quaternion.Euler(0f, pc.Yaw, 0f) };
            Placed d;
            if (state.Done.TryGetValue(pc.Id, out d))
            {
                r.Done = true;
                r.Aim = d.Pos;
                r.Rot = Quaternion.Euler(0f, d.Yaw, 0f);
                return r;
            }
            if (pc.TargetRef != null)
            {
                // A target placed before must still stand where it was placed, since the piece is
                // snapped to the live one.
                string prefab = index.Plan.ById[pc.TargetRef].Prefab;
                if (state.Done.TryGetValue(pc.TargetRef, out d) && Match(index, prefab, d.Pos, d.Yaw) == null)
                {
                    r.Blocker = "no_target_piece";
                    r.BlockerDetail = "no " + prefab + " stands where " + pc.TargetRef + " was placed";
                    return r;
                }
                r.Blocker = "waiting_for";
                r.BlockerDetail = pc.TargetRef;
                return r;
            }
            float y = pc.Y;
            if (float.IsNaN(y) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(new Vector3(pc.X, 0f, pc.Z), out y)))
            {
                r.Blocker = "no_ground";
                r.BlockerDetail = "no ground at x " + Containers.N(pc.X) + ", z " + Containers.N(pc.Z);
                return r;
            }
            r.Aim = new Vector3(pc.X, y, pc.Z);
            return r;
        }

        /// <summary>
        /// For a piece Resolve left unblocked: its origin from the spot.
        /// </summary>
        public static void Pose(Resolved r, SnapCache snaps)
        {
            r.Pos = PivotOf(r, null, snaps);
        }

        /// <summary>
        /// The local offsets of the prefab's snap points, in the order the game lists them. They
        /// are read off a copy standing at the origin, so nesting and scale are included; the copy
        /// stays until ReleaseProbes.
        /// </summary>
        public static List<Vector3> SnapLocals(GameObject prefab)
        {
            var locals = new List<Vector3>();
            if (prefab == null || prefab.GetComponent<Piece>() == null) return locals;
            GameObject probe = PlanPreview.InertCopy(prefab, Vector3.zero, Quaternion.identity, null);
            Probes.Add(probe);
            var points = new List<Transform>();
            probe.GetComponent<Piece>().GetSnapPoints(points);
            foreach (Transform t in points) locals.Add(t.position);
            return locals;
        }

        /// <summary>
        /// The origin the piece is placed at: the spot itself, or with an anchor the spot less the
        /// turned anchor offset. prefab is the piece's own prefab when the caller has it, else it is
        /// looked up; an anchor past the snap list leaves the spot, and Build then refuses it.
        /// </summary>
        public static Vector3 PivotOf(Resolved r, GameObject prefab, SnapCache snaps)
        {
            if (r.Done || r.Piece.AnchorSnap < 0) return r.Aim;
            List<Vector3> locals = snaps != null ? snaps.Of(r.Piece.Prefab)
                : SnapLocals(prefab ?? ZNetScene.instance.GetPrefab(r.Piece.Prefab));
            return r.Piece.AnchorSnap < locals.Count ? r.Aim - r.Rot * locals[r.Piece.AnchorSnap] : r.Aim;
        }

        /// <summary>
        /// A placed piece of the same prefab at the posed origin (0.1 m, 1°), or null. snaps is not
        /// read: r.Pos is already the origin.
        /// </summary>
        public static Piece FindPlaced(Resolved r, PieceIndex index, SnapCache snaps)
        {
            return Match(index, r.Piece.Prefab, r.Pos, r.Rot.eulerAngles.y);
        }

        private static Piece Match(PieceIndex index, string prefab, Vector3 pos, float yaw)
        {
            int i = JobPlan.MatchPiece(new JobPlan.RemoveItem { Prefab = prefab },
                new JobPlan.Pose { X = pos.x, Y = pos.y, Z = pos.z, Yaw = yaw }, index.Candidates);
            return i < 0 ? null : index.Pieces[i];
        }

        public static void ReleaseProbes()
        {
            foreach (GameObject probe in Probes)
                if (probe != null) UnityEngine.Object.Destroy(probe);
            Probes.Clear();
        }

        /// <summary>
        /// Steps work on the main thread, one step per dispatch, from the calling thread. Returns
        /// null when the work ends, else the stop: timeout once sw passes timeoutMs, cancelled when
        /// cancelled says so, main_thread_timeout, or error with the exception's message in
        /// detail. A stopped work is disposed on the main thread, so its finally blocks run there.
        /// </summary>
        public static string RunSliced(IEnumerator work, Stopwatch sw, int timeoutMs, Func<bool> cancelled, out string detail)
        {
            detail = null;
            string stop;
            while (true)
            {
                if (sw.ElapsedMilliseconds > timeoutMs) { stop = "timeout"; break; }
                if (cancelled != null && cancelled()) { stop = "cancelled"; break; }
                bool more;
                Exception e;
                if (!MainThreadDispatcher.RunBlocking(() => work.MoveNext(), MainThreadMs, out more, out e))
                {
                    stop = "main_thread_timeout";
                    detail = "the game did not tick (paused or quit)";
                    break;
                }
                if (e != null) { stop = "error"; detail = e.Message; break; }
                if (!more) return null;
            }
            var disposable = work as IDisposable;
            if (disposable != null)
            {
                bool ignored;
                Exception e;
                MainThreadDispatcher.RunBlocking(() => { disposable.Dispose(); return true; }, MainThreadMs, out ignored, out e);
            }
            return stop;
        }

        // ===== build_plan =====

        /// <summary>
        /// One planning pass: the pieces that can be placed now, in plan order, and why each other
        /// piece cannot, keyed by id.
        /// </summary>
        private sealed class Pass
        {
            public readonly List<Resolved> Ready = new List<Resolved>();
            public readonly Dictionary<string, string> Stuck = new Dictionary<string, string>(StringComparer.Ordinal);
            public int Adopted;
            public string Error;
        }

        /// <summary>
        /// Places the plan's pieces through Actions.Build, one run at a time. dryRun checks the
        /// pieces that could go now without placing; maxPieces caps the pieces placed by this call
        /// (0: no cap); support holds back a piece the support prediction says would fall;
        /// maxDistance refuses pieces farther than that from the player (0: no limit); the
        /// snapTolerance goes to Build. Ends completed only once every piece stands.
        /// </summary>
        public static string BuildPlan(string name, Dictionary<string, object> inline, bool dryRun, int maxPieces, bool support,
            float maxDistance, float snapTolerance, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            Plan plan;
            string err = LoadPlan(name, inline, out plan);
            if (err != null) return Json.Error(err);
            State state = LoadState(plan);
            lock (Lock)
            {
                if (_running != null) return Json.Error("a plan is already running: " + _running);
                _running = plan.Name;
                _cancel = false;
            }
            try
            {
                return Run(plan, state, dryRun, maxPieces, support, maxDistance, snapTolerance, timeoutMs, sw);
            }
            finally
            {
                lock (Lock) { _running = null; _cancel = false; }
            }
        }

        private static string Run(Plan plan, State state, bool dryRun, int maxPieces, bool support, float maxDistance,
            float snapTolerance, int timeoutMs, Stopwatch sw)
        {
            // A piece tried in this call and not placed keeps its reason here and is not tried again.
            var failures = new Dictionary<string, string>(StringComparer.Ordinal);
            // On a dry run, the pieces that would be placed: apart from the failures, and not tried again either.
            var wouldPlace = new List<string>();
            var lastPass = new ResultState.LastPass<Dictionary<string, string>>();
            int placed = 0;
            string stopped, detail = null;
            while (true)
            {
                var pass = new Pass();
                stopped = RunSliced(PlanWork(plan, state, failures, wouldPlace, support, maxDistance, pass), sw, timeoutMs, () => _cancel, out detail);
                if (stopped != null) break;
                // A plan the scene cannot pose, or a game left, answers as an error; what was
                // placed before is in the state file.
                if (pass.Error != null) return Json.Error(pass.Error);
                lastPass.Planned(pass.Stuck);
                if (pass.Adopted > 0 && !dryRun) Save(plan, state);
                if (pass.Ready.Count == 0)
                {
                    stopped = dryRun || AllDone(plan, state) ? "completed"
                        : failures.Count == 0 && OnlyNoSupport(pass.Stuck) ? "stuck_support" : "failed_pieces";
                    break;
                }
                if (maxPieces > 0 && placed >= maxPieces) { stopped = "max_pieces"; break; }
                long left = timeoutMs - sw.ElapsedMilliseconds;
                if (left < MinBuildMs) { stopped = "timeout"; break; }

                // One build call takes the ready pieces of the first ready piece's prefab. Plan
                // poses are exact, so the game's snapping is off.
                var batch = new List<Resolved>();
                var req = new BuildRequest { Piece = pass.Ready[0].Piece.Prefab, DryRun = dryRun, SnapTolerance = snapTolerance, NoSnap = true, TimeoutMs = (int)left };
                foreach (Resolved r in pass.Ready)
                {
                    if (r.Piece.Prefab != req.Piece || (maxPieces > 0 && placed + batch.Count >= maxPieces)) continue;
                    batch.Add(r);
                    req.Targets.Add(r.TargetPiece.HasValue
                        ? new BuildTarget { TargetPiece = r.TargetPiece, TargetSnap = r.Piece.TargetIndex, AnchorSnap = r.Piece.AnchorSnap, Yaw = r.Piece.Yaw }
                        : new BuildTarget { X = r.Aim.x, Y = float.IsNaN(r.Piece.Y) ? float.NaN : r.Aim.y, Z = r.Aim.z, AnchorSnap = r.Piece.AnchorSnap, Yaw = r.Piece.Yaw });
                }
                string body = Actions.Build(req);
                int n = 0;
                for (int i = 0; i < batch.Count; i++)
                {
                    BuildTarget t = req.Targets[i];
                    if (t.Result == "placed")
                    {
                        state.Done[batch[i].Piece.Id] = new Placed
                        {
                            Pos = t.Placed ?? t.Ghost ?? batch[i].Pos,
                            Yaw = !float.IsNaN(t.PlacedYaw) ? t.PlacedYaw : !float.IsNaN(t.GhostYaw) ? t.GhostYaw : batch[i].Piece.Yaw
                        };
                        n++;
                    }
                    else if (t.Result == "ok")
                        wouldPlace.Add(batch[i].Piece.Id);
                    else if (t.Result != null && t.Result != "not_attempted")
                        failures[batch[i].Piece.Id] = t.Detail != null ? t.Result + ": " + t.Detail : t.Result;
                    if (t.Result == "missing_station") stopped = "missing_station";
                }
                if (n > 0) Save(plan, state);
                placed += n;
                lastPass.Placed(n);
                string bdetail;
                string bstop = TerrainLevel.Stop(body, out bdetail);
                if (bstop != null) { stopped = bstop; detail = bdetail; break; }
                if (stopped != null) break;
            }
            return Reply(plan, state, dryRun, stopped, detail, failures, wouldPlace, lastPass.Current, placed, sw);
        }

        private static bool AllDone(Plan plan, State state)
        {
            foreach (PlanPiece pc in plan.Pieces)
                if (!state.Done.ContainsKey(pc.Id)) return false;
            return true;
        }

        private static bool OnlyNoSupport(Dictionary<string, string> stuck)
        {
            foreach (string reason in stuck.Values)
                if (ResultState.Key(reason) != "no_support") return false;
            return stuck.Count > 0;
        }

        /// <summary>
        /// Poses every piece not yet placed nor failed, one per frame: a piece snapped to a placed
        /// target goes at that target's snap point; one already standing there is taken as placed.
        /// </summary>
        private static IEnumerator PlanWork(Plan plan, State state, Dictionary<string, string> failures, List<string> wouldPlace,
            bool support, float maxDistance, Pass pass)
        {
            try
            {
                pass.Error = Validate(plan);
                if (pass.Error != null) yield break;
                PieceIndex index = IndexFor(plan, state);
                yield return null;
                SnapCache snaps = SnapCacheFor(index);
                if (snaps != null)
                    foreach (object _ in snaps.Fill()) yield return _;
                foreach (PlanPiece pc in plan.Pieces)
                {
                    if (state.Done.ContainsKey(pc.Id) || failures.ContainsKey(pc.Id) || wouldPlace.Contains(pc.Id)) continue;
                    if (Player.m_localPlayer == null || ZNetScene.instance == null) { pass.Error = "not in game"; yield break; }
                    Resolved r = Resolve(pc, state, index);
                    Placed t;
                    if (r.Blocker == "waiting_for" && state.Done.TryGetValue(pc.TargetRef, out t))
                    {
                        List<Vector3> locals = snaps.Of(plan.ById[pc.TargetRef].Prefab);
                        if (pc.TargetIndex >= locals.Count)
                        {
                            pass.Stuck[pc.Id] = "bad_target_snap: " + plan.ById[pc.TargetRef].Prefab + " has " + locals.Count + " snap points";
                            continue;
                        }
                        r.Blocker = null;
                        r.TargetPiece = t.Pos;
                        r.Aim = t.Pos + Quaternion.Euler(0f, t.Yaw, 0f) * locals[pc.TargetIndex];
                    }
                    if (r.Blocker != null)
                    {
                        pass.Stuck[pc.Id] = r.Blocker + (r.BlockerDetail != null ? ": " + r.BlockerDetail : "");
                        continue;
                    }
                    Pose(r, snaps);
                    Piece standing = FindPlaced(r, index, snaps);
                    if (standing != null)
                    {
                        state.Done[pc.Id] = new Placed { Pos = standing.transform.position, Yaw = standing.transform.rotation.eulerAngles.y };
                        pass.Adopted++;
                        continue;
                    }
                    Vector3 me = Player.m_localPlayer.transform.position;
                    if (maxDistance > 0f && new Vector2(r.Pos.x - me.x, r.Pos.z - me.z).magnitude > maxDistance)
                    {
                        failures[pc.Id] = "out_of_reach: more than " + Containers.N(maxDistance) + " m from the player";
                        continue;
                    }
                    PieceInspect.SupportPrediction pred;
                    if (support && !float.IsNaN(PieceInspect.PredictSupport(pc.Prefab, r.Pos, r.Rot, null, out pred)) && !pred.WouldStand)
                    {
                        pass.Stuck[pc.Id] = "no_support";
                        continue;
                    }
                    pass.Ready.Add(r);
                    // One piece per frame keeps each slice short.
                    yield return null;
                }
            }
            finally { ReleaseProbes(); }
        }

        private static string Reply(Plan plan, State state, bool dryRun, string stopped, string detail,
            Dictionary<string, string> failures, List<string> wouldPlace, Dictionary<string, string> stuck, int placed, Stopwatch sw)
        {
            var counts = new ResultState.Counts();
            var rows = new StringBuilder();
            foreach (PlanPiece pc in plan.Pieces)
            {
                bool done = state.Done.ContainsKey(pc.Id);
                string failure, blocker = null;
                if (!failures.TryGetValue(pc.Id, out failure) && wouldPlace.Contains(pc.Id)) failure = "ok";
                if (stuck != null) stuck.TryGetValue(pc.Id, out blocker);
                ResultState.RowState row = ResultState.PlanPiece(done, failure, blocker);
                counts.Add(row.State);
                if (rows.Length > 0) rows.Append(',');
                rows.Append("{\"id\":").Append(Json.Str(pc.Id)).Append(",\"prefab\":").Append(Json.Str(pc.Prefab))
                    .Append(",\"result\":").Append(Json.Str(done ? "placed" : failure ?? blocker)).Append(ResultState.RowJson(row)).Append('}');
            }
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"plan\":").Append(Json.Str(plan.Name)).Append(",\"dryRun\":").Append(dryRun ? "true" : "false")
              .Append(",\"stopped\":").Append(Json.Str(stopped)).Append(ResultState.StopJson(ResultState.BuildPlan, stopped));
            if (detail != null) sb.Append(",\"detail\":").Append(Json.Str(detail));
            if (dryRun) sb.Append(",\"wouldPlace\":[").Append(string.Join(",", wouldPlace.ConvertAll(Json.Str))).Append(']');
            sb.Append(",\"placed\":").Append(placed).Append(",\"done\":").Append(counts.Done).Append(",\"total\":").Append(plan.Pieces.Count)
              .Append(counts.Json()).Append(",\"pieces\":[").Append(rows).Append(']')
              .Append(",\"stateFile\":").Append(Json.Str(StatePath(plan.Name)))
              .Append(",\"elapsedMs\":").Append(sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)).Append('}');
            return sb.ToString();
        }
    }
}
