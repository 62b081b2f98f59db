/*
 * Runs one saved construction job at a time from JSON job files, stepping through level_area,
 * build_plan, set_signs and remove_pieces steps and halting at owner steps until a call passes
 * confirm. RunJob loads and validates the job and its state file and rejects disallowed terrain
 * overlaps. It then either describes the pending steps through DryRun or claims the single active
 * slot and hands over to Execute. Execute loops over pending steps through RunStep, whose per-kind
 * workers return an Outcome, and writes progress to the state file after every step and every sign
 * or removed piece, so a later call resumes where this one stopped. Game-world work goes through
 * MainThreadDispatcher, while Cancel and Status read the shared active record under the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimMCP
{
    /// <summary>
    /// Runner for the JSON job files under BepInEx/config/ValheimMCP/jobs
    /// ('run_job'). One job at a time (own lock, own state). One MCP call
    /// only starts or continues a job, it never waits for 'waiting_owner'.
    /// </summary>
    internal static class Jobs
    {
        /// <summary>
        /// Guards _active; Cancel, RunJob and Status take it to read or swap the active record.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Non-null exactly while RunJob is inside Execute; a concurrent RunJob sees it and returns
        /// an error instead of running.
        /// </summary>
        private static Active _active;
        /// <summary>
        /// Volatile so the runner thread sees a Cancel from another thread without taking the lock;
        /// it is reset to false whenever a job is claimed or released, so a cancel never carries
        /// over to the next run.
        /// </summary>
        private static volatile bool _cancel;

        /// <summary>
        /// Upper cap, ten minutes in milliseconds, applied to build_plan's own timeout.
        /// </summary>
        public const int MaxTimeoutMs = 600000;
        /// <summary>
        /// Example: with timeoutMs 60000 and 59400 ms elapsed, 600 ms are left and Execute stops
        /// with timeout rather than start another step.
        /// </summary>
        private const int MinStepBudgetMs = 1000; // below that, do not start a step
        /// <summary>
        /// How long each RunBlocking call waits for the game thread before the step stops as
        /// not_in_game.
        /// </summary>
        private const int MainThreadMs = 5000;

        /// <summary>
        /// Search radius in metres around a removal pose when collecting candidate pieces.
        /// </summary>
        private const float CandidateRadius = 1f;

        /// <summary>
        /// Live record of the running job that Status reports: Execute updates Step and Ran before
        /// each step, and Clock starts when the record is created at the claim in RunJob.
        /// </summary>
        private sealed class Active
        {
            public string Name;
            public JobPlan.Step Step;
            public int Ran;
            public readonly Stopwatch Clock = Stopwatch.StartNew();
        }

        /// <summary>
        /// Result of one step or item worker: Done true means finished; otherwise Stopped is the
        /// stop reason, and Item, Pose and Result identify the failing entry and carry the raw tool
        /// JSON into the final answer.
        /// </summary>
        private sealed class Outcome
        {
            public bool Done;
            public string Stopped;
            public string Detail;
            public string Result;
            public JobPlan.Pose? Pose;
            public int? Item;
        }

        /// <summary>
        /// Job files are name.json and their progress is name.state.json, both in this folder.
        /// </summary>
        public static string JobsDir
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMCP", "jobs"); }
        }

        /// <summary>
        /// Only flags a running job; with nothing active the call has no effect and answers false.
        /// </summary>
        public static bool Cancel()
        {
            lock (Lock)
            {
                if (_active != null)
                    _cancel = true; // the runner checks between steps
                return _active != null;
            }
        }

        /// <summary>
        /// Loading errors and disallowed terrain overlaps are answered before the active slot is
        /// taken, and a dry run never takes it, so these answers come back even while another job
        /// runs.
        /// </summary>
        public static string RunJob(string name, bool confirm, int maxSteps, bool dryRun, int timeoutMs)
        {
            var clock = Stopwatch.StartNew();
            JobPlan.Job job;
            JobPlan.State state;
            var err = Load(name, out job, out state);
            if (err != null) return Json.Error(err);
            // Overlaps are computed once: they block a real run and a dry run unless the job
            // allows them, and DryRun also lists them.
            var overlaps = JobPlan.TerrainOverlaps(job, state);
            if (overlaps.Count > 0 && !JobPlan.OverlapsAllowed(job))
            {
                var sb = new StringBuilder();
                sb.Append("{\"ok\":false,\"error\":\"terrain_overlap\",\"detail\":")
                    .Append(Json.Str("level_area steps overlap with opposite modes (3 m spill included) and the job has no terrain simulation ('simulated'); add a 'simulated' block to the job"))
                    .Append(",\"job\":").Append(Json.Str(job.Name)).Append(",\"overlaps\":");
                OverlapsJson(sb, overlaps);
                sb.Append('}');
                return sb.ToString();
            }
            if (dryRun)
                return DryRun(job, state, confirm, overlaps, clock);
            // Check and set happen under the same lock, so two callers cannot both start a job.
            lock (Lock)
            {
                if (_active != null)
                    return Json.Error("a job is already running: " + _active.Name);
                _active = new Active { Name = job.Name };
                _cancel = false;
            }
            try
            {
                return Execute(job, state, confirm, maxSteps, timeoutMs, clock);
            }
            finally
            {
                // The finally frees the slot and clears the cancel flag even when Execute throws,
                // so a failed run never leaves the runner locked.
                lock (Lock) { _active = null; _cancel = false; }
            }
        }

        /// <summary>
        /// Runs pending steps in job order until one stops, then returns the run summary. The stop
        /// checks come in a fixed order on each pass: no pending step gives completed, an owner
        /// step gives waiting_owner, then max_steps (only when maxSteps &gt; 0), then cancelled,
        /// then timeout when less than MinStepBudgetMs is left. Because the owner check comes
        /// first, a run that hits its step limit right before an owner step still reports
        /// waiting_owner.
        /// </summary>
        private static string Execute(JobPlan.Job job, JobPlan.State state, bool confirm,
            int maxSteps, int timeoutMs, Stopwatch clock)
        {
            var ran = new StringBuilder();
            int ranCount = 0;
            bool confirmed = false;

            // confirm marks only a waiting_owner step done
            var first = JobPlan.NextPending(job, state);
            // Example: with pending steps [owner 'check', build_plan 'walls'] and confirm true,
            // 'check' is marked done and saved and the loop starts at 'walls'; if the first
            // pending step is not an owner step, nothing is marked and confirmed stays false.
            if (confirm && first != null && first.Kind == "owner")
            {
                var ss = JobPlan.For(state, first);
                ss.Done = true;
                ss.Stopped = "confirmed";
                ss.Detail = "confirmed " + Now();
                confirmed = true;
                Save(job, state, null);
            }

            string stopped;
            JobPlan.Step stoppedAt = null;
            Outcome cause = null;
            while (true)
            {
                // NextPending is asked again on each pass because the state changes after every
                // step; stoppedAt keeps the step that ended the loop for the answer.
                var next = JobPlan.NextPending(job, state);
                stoppedAt = next;
                if (next == null) { stopped = "completed"; break; }
                if (next.Kind == "owner")
                {
                    stopped = "waiting_owner";
                    // The waiting reason is written into this step's state and reaches the file
                    // through the final Save below.
                    var ss = JobPlan.For(state, next);
                    ss.Stopped = stopped;
                    ss.Detail = null;
                    break;
                }
                if (maxSteps > 0 && ranCount >= maxSteps) { stopped = "max_steps"; break; }
                if (_cancel) { stopped = "cancelled"; break; }
                // The remaining budget is handed to the step so its own tool timeouts never exceed
                // what this call has left.
                var left = timeoutMs - clock.ElapsedMilliseconds;
                if (left < MinStepBudgetMs) { stopped = "timeout"; break; }

                // Publishes the current step for Status before running it.
                lock (Lock) { _active.Step = next; _active.Ran = ranCount; }
                // The cast is in range: here left is at least MinStepBudgetMs and at most
                // timeoutMs, which is an int.
                var outcome = RunStep(job, state, next, (int)left);
                ranCount++;
                var stepState = JobPlan.For(state, next);
                stepState.Done = outcome.Done;
                stepState.Stopped = outcome.Done ? "completed" : outcome.Stopped;
                stepState.Detail = outcome.Detail;
                // Saving after every step keeps the file resumable if a later step hangs or the
                // game quits.
                Save(job, state, null);
                if (ran.Length > 0) ran.Append(',');
                // Each ran entry holds the step id, kind and stop reason, plus the result-state
                // row for that reason.
                ran.Append("{\"id\":").Append(Json.Str(next.Id)).Append(",\"kind\":")
                    .Append(Json.Str(next.Kind)).Append(",\"stopped\":").Append(Json.Str(stepState.Stopped))
                    .Append(ResultState.RowJson("run_job", StepReason(stepState)));
                ran.Append('}');
                // A failed or interrupted step ends the run and is kept as cause. A finished step
                // clears cause, so detail, item, pose and result only ever describe the step that
                // stopped the run.
                if (!outcome.Done) { stopped = outcome.Stopped; cause = outcome; break; }
                cause = null;
            }
            // This final save records the run-level stop reason in state.Stopped, the only place
            // it is written.
            Save(job, state, stopped);

            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"job\":").Append(Json.Str(job.Name))
                .Append(",\"dryRun\":false,\"stopped\":").Append(Json.Str(stopped))
                .Append(ResultState.StopJson("run_job", stopped));
            if (cause != null && cause.Detail != null)
                sb.Append(",\"detail\":").Append(Json.Str(cause.Detail));
            if (confirm) sb.Append(",\"confirmed\":").Append(confirmed ? "true" : "false");
            // The step object is left out on completion, when stoppedAt is null.
            if (stoppedAt != null && stopped != "completed")
            {
                sb.Append(",\"step\":");
                StepJson(sb, stoppedAt, state);
                if (stoppedAt.Kind == "owner" && stopped == "waiting_owner")
                    sb.Append(",\"message\":").Append(Json.Str(stoppedAt.Message));
            }
            if (cause != null)
            {
                if (cause.Item.HasValue) sb.Append(",\"item\":").Append(Containers.N(cause.Item.Value));
                if (cause.Pose.HasValue) sb.Append(",\"pose\":").Append(PoseJson(cause.Pose.Value));
                if (cause.Result != null) sb.Append(",\"result\":").Append(cause.Result);
            }
            sb.Append(",\"ran\":[").Append(ran).Append(']');
            sb.Append(StatesJson(job, state));
            sb.Append(",\"done\":").Append(Containers.N(JobPlan.DoneCount(job, state)))
                .Append(",\"total\":").Append(Containers.N(job.Steps.Count))
                .Append(",\"stateFile\":").Append(Json.Str(StatePath(job.Name)))
                .Append(",\"elapsedMs\":").Append(clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
                .Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Dispatches by step kind. level_area arguments are parsed here, so a bad argument set
        /// becomes an error outcome, and both delegating tools get a timeout no larger than leftMs.
        /// </summary>
        private static Outcome RunStep(JobPlan.Job job, JobPlan.State state, JobPlan.Step step, int leftMs)
        {
            switch (step.Kind)
            {
                case "level_area":
                    LevelAreaRequest req;
                    string perr = McpServer.ParseLevelArea(step.Args, out req);
                    if (perr != null) return new Outcome { Stopped = "error", Detail = perr };
                    // Example: a step asking for 120000 ms with 45000 ms left runs with 45000.
                    req.TimeoutMs = Math.Min(req.TimeoutMs, leftMs);
                    return FromTool(TerrainLevel.LevelArea(req));

                case "build_plan":
                    // build_plan is also capped at MaxTimeoutMs, so with leftMs 900000 it gets
                    // 600000.
                    return FromTool(Blueprint.BuildPlan(step.Plan, null, false, 0, true,
                        McpServer.PlanMaxDistance, McpServer.BuildSnapTolerance, Math.Min(leftMs, MaxTimeoutMs)));

                case "set_signs":
                    return RunSigns(job, state, step);

                case "remove_pieces":
                    return RunRemoves(job, state, step, leftMs);
            }
            // An unknown kind stops the job with an error instead of being skipped.
            return new Outcome { Stopped = "error", Detail = "unknown step kind " + step.Kind };
        }

        /// <summary>
        /// A delegating tool's JSON (level_area, build_plan) to an outcome:
        /// ok true is done, a busy reservation stops the job resumably,
        /// anything else is an error.
        /// </summary>
        private static Outcome FromTool(string body)
        {
            // A body that is not a JSON object is passed through as the detail of an error.
            var obj = MiniJson.Parse(body) as Dictionary<string, object>;
            if (obj == null) return new Outcome { Stopped = "error", Detail = body };
            object okv;
            if (obj.TryGetValue("ok", out okv) && okv is bool)
            {
                var ok = (bool)okv;
                if (!ok)
                {
                    object err;
                    string s = obj.TryGetValue("error", out err) ? err as string : null;
                    // Busy is recognised by these error prefixes or the exact string busy; the
                    // step then stops as busy without being marked done, so a later call retries
                    // it.
                    bool busy = s != null && (s.StartsWith("a plan is already running")
                        || s.StartsWith("level_area is already running") || s == "busy");
                    return new Outcome { Stopped = busy ? "busy" : "error", Detail = s, Result = body };
                }
            }
            // Reached when ok is true or absent: only stopped equal to completed counts as done.
            // Any other stopped value is passed on, and a missing one becomes error; for example
            // ok true with stopped timeout gives Stopped timeout, with the body kept as Result.
            object st, dt;
            string stopped = obj.TryGetValue("stopped", out st) ? st as string : null;
            string detail = obj.TryGetValue("detail", out dt) ? dt as string : null;
            if (stopped != "completed")
                return new Outcome { Stopped = stopped ?? "error", Detail = detail, Result = body };
            return new Outcome { Done = true, Detail = detail };
        }

        /// <summary>
        /// set_sign in the game thread, one sign per entry, noting the
        /// done-ness in the job state.
        /// </summary>
        private static Outcome RunSigns(JobPlan.Job job, JobPlan.State state, JobPlan.Step step)
        {
            // Items holds one done flag per sign, indexed like step.Signs; flags set here survive
            // in the state file, so a resumed call skips those signs.
            var stepState = JobPlan.For(state, step);
            for (int i = 0; i < step.Signs.Count; i++)
            {
                if (stepState.Items[i]) continue; // done in an earlier call
                // Cancel is checked before each sign, so a cancel stops mid-step with Item
                // pointing at the first unwritten sign.
                if (_cancel) return new Outcome { Stopped = "cancelled", Item = i };
                var it = step.Signs[i];
                var pose = new JobPlan.Pose { X = it.X, Y = it.Y, Z = it.Z, Source = "job" };
                var edit = new Signs.Edit
                {
                    Pos = new Vector3((float)it.X, (float)it.Y, (float)it.Z),
                    Text = it.Text
                };
                string json;
                Exception dispatched;
                // SetOne runs on the game thread; a false return means the game did not run the
                // work within MainThreadMs.
                if (!MainThreadDispatcher.RunBlocking(() => Signs.SetOne(edit), MainThreadMs, out json, out dispatched))
                    return new Outcome { Stopped = "not_in_game", Detail = "the game did not tick (paused or quit)", Item = i, Pose = pose };
                if (dispatched != null)
                    return new Outcome { Stopped = "error", Detail = dispatched.Message, Item = i, Pose = pose };
                string detail;
                // A sign answer with ok false stops the step, using the worker's error name as the
                // reason.
                var localStop = ItemError(json, out detail);
                if (localStop != null)
                    return new Outcome { Stopped = localStop, Detail = detail, Result = json, Item = i, Pose = pose };
                // Marking and saving per sign means a stop after this point does not repeat this
                // sign.
                stepState.Items[i] = true;
                Save(job, state, null);
            }
            return new Outcome { Done = true };
        }

        /// <summary>
        /// remove_piece per entry: find the loaded piece of the prefab
        /// near the pose, destroy it, note the done-ness in the
        /// job state.
        /// </summary>
        private static Outcome RunRemoves(JobPlan.Job job, JobPlan.State state, JobPlan.Step step, int leftMs)
        {
            // The stopwatch measures only this step, and the time check runs before each piece, so
            // a piece already under way is allowed to finish.
            var stepState = JobPlan.For(state, step);
            var start = Stopwatch.StartNew();
            for (int i = 0; i < step.Removes.Count; i++)
            {
                if (stepState.Items[i]) continue;
                if (_cancel) return new Outcome { Stopped = "cancelled", Item = i };
                // Example: with leftMs 5000 and 5200 ms spent, the step stops with timeout at the
                // next undone entry.
                if (start.ElapsedMilliseconds > leftMs)
                    return new Outcome { Stopped = "timeout", Item = i };
                var rem = step.Removes[i];
                // The removal pose is derived from the entry and the named plan's state file; when
                // that file is missing or unreadable, RemovePose gets null.
                var pose = JobPlan.RemovePose(rem, ReadOrNull(Path.Combine(Blueprint.PlansDir, rem.Plan + ".state.json")));
                // ids is filled on the game thread alongside the candidates, so entry k of ids is
                // the zone id of candidate k.
                var ids = new List<string>();
                List<JobPlan.Candidate> cands;
                Exception dispatched;
                if (!MainThreadDispatcher.RunBlocking(() => Candidates(pose, ids), MainThreadMs, out cands, out dispatched))
                    return new Outcome { Stopped = "not_in_game", Detail = "the game did not tick (paused or quit)", Item = i, Pose = pose };
                if (dispatched != null)
                    return new Outcome { Stopped = "error", Detail = dispatched.Message, Item = i, Pose = pose };
                // Candidates returns null when there is no local player.
                if (cands == null) return new Outcome { Stopped = "not_in_game", Item = i, Pose = pose };
                int ci;
                // ci indexes both cands and ids; NotFound stops the job with not_found and keeps
                // the pose for the answer.
                var action = JobPlan.DecideRemove(rem, stepState.Items[i], pose, cands, out ci);
                if (action == JobPlan.RemoveAction.NotFound)
                    return new Outcome { Stopped = "not_found", Item = i, Pose = pose,
                        Detail = "no loaded " + rem.Prefab + " within " + JobPlan.MatchDistance
                        + " m and " + JobPlan.MatchYawDegrees + " degree of the pose (" + rem.Plan
                        + "/" + rem.Id + "), and the job state does not mark it removed" };
                // The piece is addressed by the zone id collected above.
                var result = Actions.PieceAction(ids[ci], null, false, false);
                string detail;
                var localStop = ItemError(result, out detail);
                if (localStop != null)
                    return new Outcome { Stopped = localStop, Detail = detail, Result = result, Item = i, Pose = pose };
                stepState.Items[i] = true;
                Save(job, state, null);
            }
            return new Outcome { Done = true };
        }

        /// Game-thread look: loaded pieces near the pose, with their
        /// ZDO id and the pose they have right now. No zone creation,
        /// no writing.
        private static List<JobPlan.Candidate> Candidates(JobPlan.Pose pose, List<string> ids)
        {
            // With no local player the caller turns null into not_in_game.
            if (Player.m_localPlayer == null) return null;
            var pieces = new List<Piece>();
            // Collects pieces within CandidateRadius metres of the pose into pieces.
            Piece.GetAllPiecesInRadius(new Vector3((float)pose.X, (float)pose.Y, (float)pose.Z), CandidateRadius, pieces);
            var list = new List<JobPlan.Candidate>();
            ids.Clear();
            foreach (var piece in pieces)
            {
                // Pieces without a valid network view are skipped before either list grows, which
                // keeps list and ids aligned by index.
                if (piece == null) continue;
                var nv = piece.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                var p = piece.transform.position;
                // Yaw is the piece's current rotation around the vertical axis in degrees, as
                // Unity reports it, so the comparison is made against the live pose.
                list.Add(new JobPlan.Candidate
                {
                    Prefab = Utils.GetPrefabName(piece.gameObject),
                    X = p.x, Y = p.y, Z = p.z,
                    Yaw = piece.transform.rotation.eulerAngles.y
                });
                ids.Add(Containers.Id(nv.GetZDO()));
            }
            return list;
        }

        /// <summary>
        /// A delegating piece action's JSON to the local stop reason:
        /// null on success, else the worker's own error, or "error".
        /// </summary>
        private static string ItemError(string body, out string detail)
        {
            // detail is cleared first, so it is null on success and on an unparsable body.
            detail = null;
            var obj = MiniJson.Parse(body) as Dictionary<string, object>;
            if (obj == null) return "error";
            object okv;
            // ok must be a real boolean true; a missing or non-boolean ok counts as failure.
            bool ok = obj.TryGetValue("ok", out okv) && okv is bool && (bool)okv;
            if (ok) return null;
            object dt, er;
            detail = obj.TryGetValue("detail", out dt) ? dt as string : null;
            string err = obj.TryGetValue("error", out er) ? er as string : null;
            // An empty error string counts as none and falls back to error; for example ok false
            // with error blocked and detail x returns blocked with detail x.
            if (!string.IsNullOrEmpty(err)) return err;
            return "error";
        }

        /// Shared parse/validate for runner and dryRun: name, job file,
        /// state file.
        private static string Load(string name, out JobPlan.Job job, out JobPlan.State state)
        {
            job = null;
            state = null;
            if (string.IsNullOrEmpty(name))
                return "give 'name' (a job in " + JobsDir + ")";
            if (!JobPlan.NamePattern.IsMatch(name))
                return "bad job name '" + name + "' (letters, digits, _ - ., at most 64)";
            string path = JobPath(name);
            if (!File.Exists(path))
                return "no job file " + path;
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception e) { return "could not read " + path + ": " + e.Message; }
            // Plans referenced by the job are read from the blueprint plans folder through this
            // callback; a missing plan arrives as null.
            string err = JobPlan.Load(name, text, p => ReadOrNull(Path.Combine(Blueprint.PlansDir, p + ".json")), out job);
            if (err != null) return err;
            string warning;
            // A missing state file is passed as null. Any message LoadState returns through warning
            // is only logged, and loading still succeeds.
            state = JobPlan.LoadState(job, ReadOrNull(StatePath(name)), out warning);
            if (warning != null)
                Plugin.Log?.LogWarning("[ValheimMCP] job " + name + ": " + warning);
            return null;
        }

        /// <summary>
        /// Missing and unreadable files both give null, so callers cannot tell them apart.
        /// </summary>
        private static string ReadOrNull(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception) { return null; }
        }

        private static string JobPath(string name)
        {
            return Path.Combine(JobsDir, name + ".json");
        }

        private static string StatePath(string name)
        {
            return Path.Combine(JobsDir, name + ".state.json");
        }

        /// <summary>
        /// Write the state file (tmp then final), keeping stopped/updated
        /// current. 'stopped' is overwritten only when one is passed.
        /// </summary>
        private static void Save(JobPlan.Job job, JobPlan.State state, string stopped)
        {
            // Per-step saves pass null and leave the run-level reason as it was; Updated is
            // refreshed on every save.
            if (stopped != null) state.Stopped = stopped;
            state.Updated = Now();
            string path = StatePath(job.Name);
            try
            {
                Directory.CreateDirectory(JobsDir);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JobPlan.StateText(job, state));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("[ValheimMCP] could not write job state " + path + ": " + e.Message);
            }
        }

        private static string Now()
        {
            // UTC with second precision and a trailing Z.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes one step object. ss is null for a step never touched, which shows as done false,
        /// stopped null and the not_attempted row. The object always ends with a closing brace,
        /// which DryRun relies on when it reopens it.
        /// </summary>
        private static void StepJson(StringBuilder sb, JobPlan.Step s, JobPlan.State state)
        {
            JobPlan.StepState ss;
            state.Steps.TryGetValue(s.Id, out ss);
            sb.Append("{\"id\":").Append(Json.Str(s.Id))
                .Append(",\"kind\":").Append(Json.Str(s.Kind))
                .Append(",\"phase\":").Append(Containers.N(s.Phase))
                .Append(",\"title\":").Append(Json.Str(s.PhaseTitle))
                .Append(",\"done\":").Append(ss != null && ss.Done ? "true" : "false")
                .Append(",\"stopped\":").Append(Json.Str(ss != null ? ss.Stopped : null))
                .Append(ResultState.RowJson("run_job", StepReason(ss)));
            if (ss != null && ss.Detail != null)
                sb.Append(",\"detail\":").Append(Json.Str(ss.Detail));
            switch (s.Kind)
            {
                case "build_plan":
                    sb.Append(",\"plan\":").Append(Json.Str(s.Plan));
                    break;
                case "level_area":
                    sb.Append(",\"mode\":").Append(Json.Str(s.Mode)).Append(",\"y\":").Append(D(s.Y))
                        .Append(",\"area\":{\"x1\":").Append(D(s.X1)).Append(",\"z1\":").Append(D(s.Z1))
                        .Append(",\"x2\":").Append(D(s.X2)).Append(",\"z2\":").Append(D(s.Z2)).Append('}');
                    break;
            }
            // Only item-based steps report items; itemsDone counts the true flags, so flags
            // [true,false,true] give itemsDone 2.
            if (s.ItemCount > 0)
            {
                int done = 0;
                if (ss != null && ss.Items != null)
                    foreach (bool b in ss.Items) if (b) done++;
                sb.Append(",\"items\":").Append(Containers.N(s.ItemCount))
                    .Append(",\"itemsDone\":").Append(Containers.N(done));
            }
            sb.Append('}');
        }

        /// <summary>
        /// Done wins over any stored stop reason; a step with no state or no reason reports
        /// not_attempted.
        /// </summary>
        private static string StepReason(JobPlan.StepState ss)
        {
            if (ss != null && ss.Done) return "completed";
            var reason = ss != null ? ss.Stopped : null;
            return reason ?? "not_attempted";
        }

        private static string StatesJson(JobPlan.Job job, JobPlan.State state)
        {
            // Adds one per job step under the result state its reason maps to.
            var c = new ResultState.Counts();
            foreach (var s in job.Steps)
            {
                JobPlan.StepState ss;
                c.Add(ResultState.Row("run_job", StepReason(state.Steps.TryGetValue(s.Id, out ss) ? ss : null)).State, 1);
            }
            return c.Json();
        }

        /// <summary>
        /// Each overlap names both level_area steps and their modes.
        /// </summary>
        private static void OverlapsJson(StringBuilder sb, List<JobPlan.Overlap> overlaps)
        {
            sb.Append('[');
            for (int i = 0; i < overlaps.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var o = overlaps[i];
                sb.Append("{\"a\":").Append(Json.Str(o.A.Id)).Append(",\"aMode\":").Append(Json.Str(o.A.Mode))
                    .Append(",\"b\":").Append(Json.Str(o.B.Id)).Append(",\"bMode\":").Append(Json.Str(o.B.Mode)).Append('}');
            }
            sb.Append(']');
        }

        private static string PoseJson(JobPlan.Pose p)
        {
            return "{\"x\":" + D(p.X) + ",\"y\":" + D(p.Y) + ",\"z\":" + D(p.Z) + ",\"yaw\":" + D(p.Yaw)
                + ",\"source\":" + Json.Str(p.Source) + "}";
        }

        private static string D(double v)
        {
            // JSON has no NaN or infinity, so those print as null; other values keep at most three
            // decimals, so 1.23456 prints 1.235 and 2.0 prints 2.
            return double.IsNaN(v) || double.IsInfinity(v) ? "null" : v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Dry run: validate name, parse, hash and state and list the next
        /// steps, without starting a plan, without terrain and without
        /// writing the state file.
        /// </summary>
        private static string DryRun(JobPlan.Job job, JobPlan.State state, bool confirm, List<JobPlan.Overlap> overlaps, Stopwatch clock)
        {
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"job\":").Append(Json.Str(job.Name))
                .Append(",\"dryRun\":true,\"stopped\":\"dry_run\"")
                .Append(ResultState.StopJson("run_job", "dry_run"));
            // With an owner step first, the answer says which step a confirm call would mark done.
            var first = JobPlan.NextPending(job, state);
            if (first != null && first.Kind == "owner")
                sb.Append(",\"waitingOwner\":").Append(Json.Str(first.Message))
                    .Append(",\"confirmWouldMarkDone\":").Append(Json.Str(first.Id));
            sb.Append(",\"wouldRun\":[");
            bool any = false;
            foreach (var step in job.Steps)
            {
                // Done steps are skipped, and all remaining steps are listed, including those
                // after the next owner step.
                if (JobPlan.IsDone(state, step)) continue;
                if (any) sb.Append(',');
                any = true;
                StepJson(sb, step, state);
                // per remove_pieces step its exact poses, prefabs and undone-ness
                if (step.Kind == "remove_pieces")
                {
                    JobPlan.StepState ss;
                    var stepState = state.Steps.TryGetValue(step.Id, out ss) ? ss : null;
                    // Drops the closing brace StepJson just wrote so the poses array joins the
                    // same step object; the ]} below closes the array and the object again.
                    sb.Length--; // back inside the object
                    sb.Append(",\"poses\":[");
                    for (int i = 0; i < step.Removes.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        var rem = step.Removes[i];
                        // Same pose derivation as RunRemoves, so a dry run shows the poses a real
                        // run would search around.
                        var pose = JobPlan.RemovePose(rem, ReadOrNull(Path.Combine(Blueprint.PlansDir, rem.Plan + ".state.json")));
                        sb.Append("{\"plan\":").Append(Json.Str(rem.Plan))
                            .Append(",\"id\":").Append(Json.Str(rem.Id))
                            .Append(",\"prefab\":").Append(Json.Str(rem.Prefab))
                            .Append(",\"done\":").Append(stepState != null && stepState.Items != null && stepState.Items[i] ? "true" : "false")
                            .Append(",\"pose\":").Append(PoseJson(pose))
                            .Append('}');
                    }
                    sb.Append("]}");
                }
            }
            sb.Append("],\"overlaps\":");
            OverlapsJson(sb, overlaps);
            sb.Append(StatesJson(job, state));
            sb.Append(",\"done\":").Append(Containers.N(JobPlan.DoneCount(job, state)))
                .Append(",\"total\":").Append(Containers.N(job.Steps.Count))
                .Append(",\"stateFile\":").Append(Json.Str(StatePath(job.Name)))
                .Append(",\"elapsedMs\":").Append(clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
                .Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Read without terrain, without state writing: the loaded job,
        /// the runner state, jobsDir.
        /// </summary>
        public static string Status(string name)
        {
            string running = null;
            lock (Lock)
            {
                // A null name, or the active job's own name, picks the running job; asking for a
                // different job reports it as not running.
                if (_active != null && (name == null || name == _active.Name))
                {
                    name = _active.Name; // the active job reports itself without a 'name'
                    running = "\"running\":true,\"current\":"
                        + (_active.Step != null
                            ? "{\"id\":" + Json.Str(_active.Step.Id) + ",\"kind\":" + Json.Str(_active.Step.Kind)
                                + ",\"phase\":" + Containers.N(_active.Step.Phase) + "}"
                            : "null")
                        + ",\"ranThisCall\":" + Containers.N(_active.Ran)
                        + ",\"elapsedMs\":" + _active.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture);
                }
            }
            // Only reached with no name and no active job.
            if (name == null)
            {
                // list all jobs in jobsDir
                var sb = new StringBuilder();
                sb.Append("{\"ok\":true,\"running\":false,\"jobsDir\":").Append(Json.Str(JobsDir)).Append(",\"jobs\":[");
                bool any = false;
                if (Directory.Exists(JobsDir))
                {
                    var files = Directory.GetFiles(JobsDir, "*.json");
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (var f in files)
                    {
                        var n = Path.GetFileNameWithoutExtension(f);
                        // A state file name.state.json leaves name.state once the extension is
                        // stripped, so it is skipped here, as are names the pattern rejects.
                        if (n.EndsWith(".state", StringComparison.Ordinal)) continue;
                        if (!JobPlan.NamePattern.IsMatch(n)) continue;
                        if (any) sb.Append(',');
                        any = true;
                        JobPlan.Job j;
                        JobPlan.State s;
                        // Each listed job is fully loaded; a bad job shows its error in place of
                        // progress without stopping the listing.
                        var err = Load(n, out j, out s);
                        sb.Append("{\"name\":").Append(Json.Str(n));
                        if (err != null) sb.Append(",\"error\":").Append(Json.Str(err)).Append('}');
                        else sb.Append(",\"done\":").Append(Containers.N(JobPlan.DoneCount(j, s)))
                            .Append(",\"total\":").Append(Containers.N(j.Steps.Count))
                            .Append(",\"stopped\":").Append(Json.Str(s.Stopped)).Append('}');
                    }
                }
                sb.Append("]}");
                return sb.ToString();
            }
            JobPlan.Job job;
            JobPlan.State state;
            var err2 = Load(name, out job, out state);
            if (err2 != null) return Json.Error(err2);
            var sb2 = new StringBuilder();
            sb2.Append("{\"ok\":true,\"job\":").Append(Json.Str(job.Name)).Append(',')
                .Append(running ?? "\"running\":false")
                .Append(",\"blueprint\":").Append(Json.Str(job.Blueprint))
                .Append(",\"site\":{\"x\":").Append(D(job.SiteX)).Append(",\"y\":").Append(D(job.SiteY))
                .Append(",\"z\":").Append(D(job.SiteZ)).Append(",\"yaw\":").Append(D(job.SiteYaw)).Append('}')
                .Append(",\"jobHash\":").Append(Json.Str(job.Hash))
                .Append(",\"stopped\":").Append(Json.Str(state.Stopped))
                .Append(",\"updated\":").Append(Json.Str(state.Updated));
            if (job.Simulated != null)
                sb2.Append(",\"simulated\":{\"calls\":").Append(Containers.N(job.Simulated.Calls))
                    .Append(",\"reversals\":").Append(Containers.N(job.Simulated.Reversals))
                    .Append(",\"errors\":").Append(Containers.N(job.Simulated.Errors))
                    .Append(",\"pickaxe\":").Append(job.Simulated.Pickaxe ? "true" : "false")
                    .Append(",\"vertices\":").Append(Containers.N(job.Simulated.Vertices)).Append('}');
            // next is the step a run would start from; for an owner step the message to the owner
            // is included.
            var next = JobPlan.NextPending(job, state);
            sb2.Append(",\"next\":").Append(next != null ? Json.Str(next.Id) : "null");
            if (next != null && next.Kind == "owner")
                sb2.Append(",\"message\":").Append(Json.Str(next.Message));
            var overlaps = JobPlan.TerrainOverlaps(job, state);
            sb2.Append(",\"overlaps\":");
            OverlapsJson(sb2, overlaps);
            // overlapsAllowed is true when there are no overlaps or the job permits them, the same
            // condition RunJob checks before running.
            sb2.Append(",\"overlapsAllowed\":").Append(overlaps.Count == 0 || JobPlan.OverlapsAllowed(job) ? "true" : "false");
            sb2.Append(",\"steps\":[");
            for (int i = 0; i < job.Steps.Count; i++)
            {
                if (i > 0) sb2.Append(',');
                StepJson(sb2, job.Steps[i], state);
            }
            sb2.Append("],\"done\":").Append(Containers.N(JobPlan.DoneCount(job, state)))
                .Append(",\"total\":").Append(Containers.N(job.Steps.Count))
                .Append(",\"stateFile\":").Append(Json.Str(StatePath(job.Name)))
                .Append('}');
            return sb2.ToString();
        }
    }
}
