/*
 * Turns a job file's JSON into an ordered list of steps, each with a fingerprint, and keeps
 * per-step progress in a separate state text. Load validates the document and calls ParseStep for
 * each step. Both read fields through Str, Num and Int and hash canonical JSON built by Canon,
 * Write and Q. LoadState and StateText read and write progress keyed by step id, and keep a record
 * only while its stored hash equals the step's current one. For creates records lazily and
 * NextPending picks where to resume. TerrainOverlaps, RemovePose, MatchPiece and DecideRemove are
 * side-effect-free checks the caller runs against the loaded job and state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimMCP
{
    /// <summary>
    /// Multi-phase job orchestration: a job file names its site and phases of steps; this module
    /// turns that into the step list, hashes, resumable state text and the planner's pure
    /// decisions, with no Unity dependency.
    ///
    /// Each step is hashed from its canonical form (a build_plan step together with its plan
    /// file's text), so editing a step resets exactly that step and leaves the rest valid. A state
    /// entry whose hash no longer matches its step is ignored, never trusted.
    /// </summary>
    internal static class JobPlan
    {
        /// <summary>
        /// Must equal the document's 'format' field exactly; Load rejects any other value,
        /// including a missing one.
        /// </summary>
        public const string Format = "valheimmcp-job/1";
        /// <summary>
        /// Kind of the synthetic owner-transfer steps and the prefix of their ids ("owner:" plus
        /// the phase number); ParseStep refuses ordinary ids with that prefix, so the two can never
        /// collide in ById.
        /// </summary>
        public const string OwnerKind = "owner";
        public const int SignTextLimit = 50;    // Valheim's sign character limit.
        public const float LevelMaxSide = 32f;  // The level_area side limit.
        public const float TerrainSpill = 3f;   // A modification footprint's limit around the area.
        public const float MatchDistance = 0.1f;   // Remove-piece drift matching.
        /// <summary>
        /// Compared against the shortest signed angle between two yaws, so 359° and 0.5° differ by
        /// 1.5° and fail, while 359.5° and 0.2° differ by 0.7° and pass.
        /// </summary>
        public const float MatchYawDegrees = 1f;

        /// <summary>
        /// One to 64 characters from letters, digits, '_', '-' and '.', where the first may not be
        /// '.'; for example 'wall-2.v1' passes and '.hidden' fails. Used for job names, plan names
        /// and the plan field of remove items.
        /// </summary>
        public static readonly Regex NamePattern = new Regex(@"^[A-Za-z0-9_-][A-Za-z0-9_.-]{0,63}$", RegexOptions.Compiled);

        // ===== The job =====

        internal sealed class Simulated
        {
            /// <summary>
            /// Copied from the job's optional 'simulated' block; only Reversals must be present,
            /// and the others stay 0 when absent or not whole numbers.
            /// </summary>
            public int Calls, Reversals, Errors, Vertices;
            /// <summary>
            /// True only when 'pickaxe' is a JSON boolean true; any other value counts as false.
            /// </summary>
            public bool Pickaxe;
        }

        /// <summary>
        /// One sign to place; Text has already been checked against SignTextLimit.
        /// </summary>
        internal sealed class SignItem { public double X, Y, Z; public string Text; }

        /// <summary>
        /// One piece to remove: Id keys the lookup in the plan state's 'done' record in RemovePose,
        /// Prefab filters candidates case-insensitively, and X, Y, Z, Yaw are the job's own
        /// fallback pose.
        /// </summary>
        internal sealed class RemoveItem
        {
            public string Plan, Id, Prefab;
            public double X, Y, Z, Yaw;
        }

        /// <summary>
        /// One executable unit; Kind selects which of the optional field groups below ParseStep
        /// filled, and Hash is the fingerprint LoadState compares against saved progress.
        /// </summary>
        internal sealed class Step
        {
            public string Id, Kind, PhaseTitle, Hash;
            public int Phase;      // The phase number this step belongs to.
            // level_area: the given bounds normalised.
            public Dictionary<string, object> Args;   // The job-file arguments.
            /// <summary>
            /// Sorted so that X1 &lt;= X2 and Z1 &lt;= Z2 whatever corner order the file used; the
            /// interval test in TerrainOverlaps relies on this.
            /// </summary>
            public double X1, Z1, X2, Z2, Y;
            public string Mode;
            // build_plan
            public string Plan;
            // owner transfer
            public string Message;
            // set_signs / remove_pieces
            public List<SignItem> Signs;
            public List<RemoveItem> Removes;

            /// <summary>
            /// Number of per-item progress flags: the sign count when Signs is set, otherwise the
            /// removal count, otherwise 0 for level_area, build_plan and owner steps.
            /// </summary>
            public int ItemCount { get { return Signs == null ? (Removes == null ? 0 : Removes.Count) : Signs.Count; } }
        }

        internal sealed class Job
        {
            /// <summary>
            /// Hash covers the whole raw job text, so any edit to the file changes it and makes
            /// LoadState drop the job-wide 'stopped' and 'updated' fields.
            /// </summary>
            public string Name, Blueprint, Hash;
            public double SiteX, SiteY, SiteZ, SiteYaw;
            public Simulated Simulated;   // Declared simulated terrain work, for OverlapsAllowed.
            /// <summary>
            /// Steps in execution order: ascending phase number, each phase's owner step first,
            /// then its steps in file order; ById indexes the same objects.
            /// </summary>
            public readonly List<Step> Steps = new List<Step>();
            public readonly Dictionary<string, Step> ById = new Dictionary<string, Step>(StringComparer.Ordinal);
        }

        internal sealed class Overlap
        {
            /// <summary>
            /// A is always earlier in Steps than B, since TerrainOverlaps only pairs an index with
            /// a later one.
            /// </summary>
            public Step A;
            public Step B;
        }

        /// <summary>Load and validate a job document: format and name, site shape, the optional
        /// simulated block, phase numbers and step ids, the level_area side limit, the sign
        /// limit of 50 and the remove-piece fields. <paramref name="planText"/> reads the named plan
        /// file; hashing the plan in with the build_plan step fingerprints exactly the build it will
        /// build. Returns an error text, or null on success.</summary>
        public static string Load(string name, string text, Func<string, string> planText, out Job job)
        {
            // job stays null on every error path and is assigned only after the whole document has
            // passed.
            job = null;
            if (!NamePattern.IsMatch(name ?? "")) return "bad job name '" + name + "' (letters, digits, _ - ., at most 64)";
            Dictionary<string, object> root;
            // A parse failure becomes a returned message rather than an exception, so callers only
            // need to test for a non-null result.
            try { root = MiniJson.Parse(text) as Dictionary<string, object>; }
            catch (Exception e) { return "job " + name + " is not valid JSON: " + e.Message; }
            if (root == null) return "job " + name + " must be a JSON object";
            // Str returns null for a missing or non-string field, so a missing 'format' or 'name'
            // also fails these equality checks.
            if (Str(root, "format") != Format) return "job " + name + ": 'format' must be \"" + Format + "\"";
            if (Str(root, "name") != name) return "job " + name + ": 'name' (" + Str(root, "name") + ") differs from the file name";

            // The job hash is taken over the raw text, not the canonical form, so even whitespace
            // changes alter it.
            var j = new Job { Name = name, Blueprint = Str(root, "blueprint"), Hash = Hash(text) };
            object sv;
            if (!root.TryGetValue("site", out sv) || !(sv is Dictionary<string, object>) ||
                !Num((Dictionary<string, object>)sv, "x", out j.SiteX) || !Num((Dictionary<string, object>)sv, "z", out j.SiteZ) ||
                !Num((Dictionary<string, object>)sv, "y", out j.SiteY))
                return "job " + name + ": 'site' needs numeric x, y, z";
            // Yaw is optional; Num leaves SiteYaw at 0 when it is missing or not a finite number.
            Num((Dictionary<string, object>)sv, "yaw", out j.SiteYaw);
            object simv;
            // An explicit JSON null is treated like an absent block, leaving Simulated null so
            // OverlapsAllowed returns false.
            if (root.TryGetValue("simulated", out simv) && simv != null)
            {
                var sim = simv as Dictionary<string, object>;
                int reversals;
                if (sim == null || !Int(sim, "reversals", out reversals)) return "job " + name + ": 'simulated' needs an integer 'reversals'";
                int calls, errors, vertices;
                // Return values are ignored here: a missing or non-integer field leaves the out
                // value at 0.
                Int(sim, "calls", out calls);
                Int(sim, "errors", out errors);
                Int(sim, "vertices", out vertices);
                object pickaxe;
                j.Simulated = new Simulated { Calls = calls, Reversals = reversals, Errors = errors, Vertices = vertices,
                                              Pickaxe = sim.TryGetValue("pickaxe", out pickaxe) && pickaxe is bool && (bool)pickaxe };
            }
            object phv;
            if (!root.TryGetValue("phases", out phv) || !(phv is List<object>) || ((List<object>)phv).Count == 0)
                return "job " + name + ": 'phases' must be a non-empty array";
            var phaseList = new List<KeyValuePair<int, Dictionary<string, object>>>();
            var phaseIds = new HashSet<int>();
            var phases = (List<object>)phv;
            // Phases are collected first, so a repeated 'n' is found before any step is built.
            for (int pi = 0; pi < phases.Count; pi++)
            {
                var phd = phases[pi] as Dictionary<string, object>;
                int phase;
                if (phd == null || !Int(phd, "n", out phase)) return "job " + name + ": phases[" + pi + "] needs an integer 'n'";
                if (!phaseIds.Add(phase)) return "job " + name + ": phase " + phase + " appears twice";
                phaseList.Add(new KeyValuePair<int, Dictionary<string, object>>(phase, phd));
            }
            // Sorting by 'n' makes step order independent of the order phases appear in the file;
            // phases written as 3, 1, 2 yield steps for phase 1, then 2, then 3.
            phaseList.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var ph in phaseList)
            {
                int phase = ph.Key;
                Dictionary<string, object> phd = ph.Value;
                string title = Str(phd, "title");
                object bObj;
                // An owner_before value becomes its own step ahead of the phase's steps, hashed
                // only from its message, so edits to the title or other steps leave it done.
                if (phd.TryGetValue("owner_before", out bObj) && bObj != null)
                {
                    var msg = bObj as string;
                    if (msg == null || msg.Trim().Length == 0)
                        return "job " + name + ": phase " + phase + " 'owner_before' must be a non-empty string";
                    var ownerStep = new Step { Id = OwnerId(phase), Kind = OwnerKind, Phase = phase, PhaseTitle = title, Message = msg,
                                        Hash = Hash(Canon(new Dictionary<string, object> { { "owner_before", msg } })) };
                    j.Steps.Add(ownerStep); j.ById[ownerStep.Id] = ownerStep;
                }
                object stepsv;
                var steps = phd.TryGetValue("steps", out stepsv) ? stepsv as List<object> : null;
                // A phase with owner_before but no steps array still fails here; the partly built
                // local job is discarded because job stays null.
                if (steps == null) return "job " + name + ": phase " + phase + " needs a 'steps' array";
                for (int i = 0; i < steps.Count; i++)
                {
                    string prefix = "job " + name + ": phase " + phase + " steps[" + i + "]";
                    var s = steps[i] as Dictionary<string, object>;
                    if (s == null) return prefix + " must be an object";
                    Step step;
                    // ParseStep returns a partly filled step with its error, so the message can
                    // name the step's id when one was read.
                    string err = ParseStep(s, phase, title, planText, out step);
                    if (err != null) return prefix + (step != null && step.Id != null ? " (" + step.Id + ")" : "") + ": " + err;
                    // Ids must be unique across all phases, since ById and the state file key
                    // progress by id alone.
                    if (j.ById.ContainsKey(step.Id)) return prefix + ": step id '" + step.Id + "' appears twice";
                    j.Steps.Add(step); j.ById[step.Id] = step;
                }
            }
            job = j;
            return null;
        }

        /// <summary>
        /// For phase 2 this gives "owner:2", formatted invariantly so the id is the same under any
        /// culture.
        /// </summary>
        public static string OwnerId(int n) { return OwnerKind + ":" + n.ToString(CultureInfo.InvariantCulture); }

        private static string ParseStep(Dictionary<string, object> s, int phase, string title,
                                        Func<string, string> planText, out Step step)
        {
            // The step is created before validation so Load can quote its id in an error message.
            step = new Step { Id = Str(s, "id"), Kind = Str(s, "kind"), Phase = phase, PhaseTitle = title };
            if (string.IsNullOrEmpty(step.Id) || step.Id.StartsWith(OwnerKind + ":", StringComparison.Ordinal))
                return "needs an 'id' (not starting with " + OwnerKind + ":)";
            // Canonical text is taken once from the whole step object, id and kind included, so
            // renaming a step or changing any of its fields changes its hash.
            string canon = Canon(s);   // The whole step object is hashed.
            switch (step.Kind)
            {
                case "level_area":
                    object av;
                    var a = s.TryGetValue("args", out av) ? av as Dictionary<string, object> : null;
                    if (a == null) return "needs 'args'";
                    double ax, az, ax2, az2, ay;
                    if (!Num(a, "x1", out ax) || !Num(a, "z1", out az) || !Num(a, "x2", out ax2) || !Num(a, "z2", out az2) || !Num(a, "y", out ay))
                        return "args need numeric x1, z1, x2, z2 and y";
                    step.Args = a;
                    // Corners may come in either order; with x1 = 10 and x2 = -20 the area runs
                    // from -20 to 10, a 30 m side that passes the 32 m limit.
                    step.X1 = Math.Min(ax, ax2); step.X2 = Math.Max(ax, ax2);
                    step.Z1 = Math.Min(az, az2); step.Z2 = Math.Max(az, az2); step.Y = ay;
                    if (step.X2 - step.X1 > LevelMaxSide || step.Z2 - step.Z1 > LevelMaxSide)
                        return "the area's sides are limited to " + LevelMaxSide + " m";
                    object mv;
                    // A missing mode defaults to level; a mode present but not a string becomes
                    // null and fails the check below.
                    step.Mode = a.TryGetValue("mode", out mv) ? mv as string : "level";
                    if (step.Mode != "level" && step.Mode != "raiseOnly" && step.Mode != "lowerOnly")
                        return "'mode' must be level, raiseOnly or lowerOnly";
                    step.Hash = Hash(canon);
                    return null;
                case "build_plan":
                    step.Plan = Str(s, "plan");
                    if (!NamePattern.IsMatch(step.Plan ?? "")) return "'plan' must be a plan name (letters, digits, _ - ., at most 64)";
                    // planText returns null when the plan file is absent, and that is reported as
                    // an error instead of yielding a step without a plan.
                    string ptext = planText(step.Plan);
                    if (ptext == null) return "no plan file " + step.Plan + ".json";
                    step.Hash = Hash(canon + "\n" + Hash(ptext));  // The step also rebuilds on a changed plan text.
                    return null;
                case "set_signs":
                    object signv;
                    var arr = s.TryGetValue("signs", out signv) ? signv as List<object> : null;
                    // An empty array is rejected, so every set_signs step has at least one item
                    // flag.
                    if (arr == null || arr.Count == 0) return "'signs' must be a non-empty array";
                    step.Signs = new List<SignItem>();
                    for (int i = 0; i < arr.Count; i++)
                    {
                        var it = new SignItem();
                        object tv;
                        var d = arr[i] as Dictionary<string, object>;
                        string txt;
                        // Each sign needs finite numeric coordinates and a string text; the first
                        // failing entry stops parsing, and its index is reported.
                        if (d == null || !Num(d, "x", out it.X) || !Num(d, "y", out it.Y) || !Num(d, "z", out it.Z) ||
                            !d.TryGetValue("text", out tv) || (txt = tv as string) == null)
                            return "signs[" + i + "] needs numeric x, y, z and a string 'text'";
                        // Length counts UTF-16 chars, so a text of exactly 50 passes and one of 51
                        // fails.
                        if (txt.Length > SignTextLimit) return "signs[" + i + "] text has " + txt.Length + " characters (limit " + SignTextLimit + ")";
                        it.Text = txt;
                        step.Signs.Add(it);
                    }
                    step.Hash = Hash(canon);
                    return null;
                case "remove_pieces":
                    object piecev;
                    var pieces = s.TryGetValue("pieces", out piecev) ? piecev as List<object> : null;
                    if (pieces == null || pieces.Count == 0) return "'pieces' must be a non-empty array";
                    step.Removes = new List<RemoveItem>();
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var it = new RemoveItem();
                        var d = pieces[i] as Dictionary<string, object>;
                        // Yaw is required here, unlike the site yaw, because MatchPiece compares
                        // rotations.
                        if (d == null || !Num(d, "x", out it.X) || !Num(d, "y", out it.Y) || !Num(d, "z", out it.Z) ||
                            !Num(d, "yaw", out it.Yaw))
                            return "pieces[" + i + "] needs numeric x, y, z and yaw";
                        it.Plan = Str(d, "plan");
                        it.Id = Str(d, "id");
                        it.Prefab = Str(d, "prefab");
                        // Only the plan field must satisfy NamePattern; the item's id and prefab
                        // just need to be non-empty.
                        if (!NamePattern.IsMatch(it.Plan ?? "") || string.IsNullOrEmpty(it.Id) || string.IsNullOrEmpty(it.Prefab))
                            return "pieces[" + i + "] needs 'plan' (a plan name), 'id' and 'prefab'";
                        step.Removes.Add(it);
                    }
                    step.Hash = Hash(canon);
                    return null;
                default:
                    // An unknown kind leaves Hash unset, but Load never keeps such a step because
                    // the error is returned.
                    return "unknown kind '" + step.Kind + "' (level_area, build_plan, set_signs, remove_pieces)";
            }
        }

        // ===== The state file =====

        internal sealed class StepState
        {
            /// <summary>
            /// Hash records the step fingerprint this progress belongs to; StateText writes it back
            /// so the next LoadState can check it.
            /// </summary>
            public string Hash, Stopped, Detail;
            public bool Done;
            public bool[] Items;   // Per sign ('set' flags) or per piece ('removed' flags).
        }

        internal sealed class State
        {
            /// <summary>
            /// JobHash is always the current job's hash; Stopped and Updated carry over only from a
            /// state written for identical job text.
            /// </summary>
            public string JobHash, Updated, Stopped;
            /// <summary>
            /// Holds only steps that have a record; a step absent here counts as not done.
            /// </summary>
            public readonly Dictionary<string, StepState> Steps = new Dictionary<string, StepState>(StringComparer.Ordinal);
        }

        /// <summary>Read the job's state file, keeping only the steps whose hash still matches —
        /// an edited step's state is ignored, never trusted. The job-wide fields are kept only
        /// when the state belongs to this exact job text.</summary>
        public static State LoadState(Job job, string text, out string warning)
        {
            warning = null;
            // Every exit returns a usable state: an empty, unreadable or non-object text means no
            // progress, and only a parse failure sets warning.
            var state = new State { JobHash = job.Hash };
            if (string.IsNullOrEmpty(text)) return state;
            Dictionary<string, object> root;
            try { root = MiniJson.Parse(text) as Dictionary<string, object>; }
            catch (Exception e) { warning = "ignoring an unreadable job state: " + e.Message; return state; }
            if (root == null) return state;
            if (Str(root, "jobHash") == job.Hash)
            {
                state.Stopped = Str(root, "stopped");
                state.Updated = Str(root, "updated");
            }
            object stepsObj;
            var steps = root.TryGetValue("steps", out stepsObj) ? stepsObj as Dictionary<string, object> : null;
            if (steps == null) return state;
            foreach (var kv in steps)
            {
                Step step;
                if (!job.ById.TryGetValue(kv.Key, out step)) continue;            // A step the job no longer has (e.g. owner_before removed).
                var d = kv.Value as Dictionary<string, object>;
                if (d == null || Str(d, "hash") != step.Hash) continue;           // Edited since: its state is void.
                object doneObj;
                // Done is true only for a JSON boolean true, so a string "true" or a number counts
                // as not done.
                var st = new StepState { Hash = step.Hash, Done = d.TryGetValue("done", out doneObj) && doneObj is bool && (bool)doneObj,
                                         Stopped = Str(d, "stopped"), Detail = Str(d, "detail") };
                int n = step.ItemCount;
                if (n > 0)
                {
                    st.Items = new bool[n];
                    object itemsObj;
                    List<object> items;
                    // Flags are restored only when the saved array has exactly ItemCount entries;
                    // otherwise all flags start false and the step restarts from its first item.
                    if (d.TryGetValue("items", out itemsObj) && (items = itemsObj as List<object>) != null && items.Count == n)
                        for (int i = 0; i < n; i++) st.Items[i] = items[i] is bool && (bool)items[i];
                }
                // Keyed by the state file's key, which equals step.Id because the ById lookup
                // succeeded.
                state.Steps[kv.Key] = st;
            }
            return state;
        }

        public static StepState For(State state, Step step)
        {
            StepState st;
            // Creates and registers the record on first use, so changes the caller makes to the
            // returned object appear in StateText without another call.
            if (!state.Steps.TryGetValue(step.Id, out st))
            {
                st = new StepState { Hash = step.Hash };
                // The flag array is sized to ItemCount, matching the length LoadState demands when
                // restoring it.
                if (step.ItemCount > 0) st.Items = new bool[step.ItemCount];
                state.Steps[step.Id] = st;
            }
            return st;
        }

        public static bool IsDone(State state, Step step)
        {
            StepState st;
            // A step without a record, including one whose hash LoadState rejected, is not done.
            return state.Steps.TryGetValue(step.Id, out st) && st.Done;
        }

        /// <summary>The job list's first step that is not done — owner transfers and plan steps
        /// alike.</summary>
        public static Step NextPending(Job job, State state)
        {
            // Returns null once every step is done; since Steps is in phase order, resuming always
            // continues at the earliest unfinished step even when a later one is already done.
            foreach (var step in job.Steps) if (!IsDone(state, step)) return step;
            return null;
        }

        public static int DoneCount(Job job, State state)
        {
            int n = 0;
            // Counts done steps of the current job only; records for steps the job no longer has
            // are never counted.
            foreach (var step in job.Steps) if (IsDone(state, step)) n++;
            return n;
        }

        public static string StateText(Job job, State state)
        {
            var sb = new StringBuilder();
            // Q writes null as the bare literal null, so an unset Updated or Stopped appears as
            // JSON null rather than an empty string.
            sb.Append("{\n  \"name\":").Append(Q(job.Name)).Append(",\n  \"jobHash\":").Append(Q(job.Hash))
              .Append(",\n  \"updated\":").Append(Q(state.Updated)).Append(",\n  \"stopped\":").Append(Q(state.Stopped))
              .Append(",\n  \"steps\":{");
            bool first = true;
            // Walking job.Steps rather than state.Steps writes records in job order and leaves out
            // any record not keyed by a current step id.
            foreach (var step in job.Steps)
            {
                StepState st;
                if (!state.Steps.TryGetValue(step.Id, out st)) continue;          // Nothing done yet.
                sb.Append(first ? "\n    " : ",\n    "); first = false;
                sb.Append(Q(step.Id)).Append(":{\"hash\":").Append(Q(step.Hash))
                  .Append(",\"done\":").Append(st.Done ? "true" : "false")
                  .Append(",\"stopped\":").Append(Q(st.Stopped))
                  .Append(",\"detail\":").Append(Q(st.Detail));
                // Items is null for steps with no items, and then the key is left out; LoadState
                // leaves Items null for such steps as well.
                if (st.Items != null)
                {
                    sb.Append(",\"items\":[");
                    for (int i = 0; i < st.Items.Length; i++) sb.Append(i > 0 ? "," : "").Append(st.Items[i] ? "true" : "false");
                    sb.Append(']');
                }
                sb.Append('}');
            }
            // With no records the output reads "steps":{} on one line; otherwise the closing brace
            // goes on its own indented line.
            sb.Append(first ? "}" : "\n  }").Append("\n}\n");
            return sb.ToString();
        }

        // ===== The phased planner's pure decisions =====

        /// <summary>Pairs of level_area steps whose footprints (widened by 3 m each) overlap and
        /// whose modes pull the surface in opposite directions; a pair where both steps are done is
        /// skipped. Two raises or two lowers are not a conflict, and two levels conflict only when
        /// their target heights differ.</summary>
        public static List<Overlap> TerrainOverlaps(Job job, State state)
        {
            // Only level_area steps carry bounds and a mode; all other kinds are left out of the
            // pairing.
            var levels = job.Steps.FindAll(s => s.Kind == "level_area");
            var result = new List<Overlap>();
            for (int i = 0; i < levels.Count; i++)
                for (int k = i + 1; k < levels.Count; k++)
                {
                    var a = levels[i]; var b = levels[k];
                    if (IsDone(state, a) && IsDone(state, b)) continue;           // Both applied already.
                    if (!Opposite(a, b)) continue;
                    // Each footprint is widened by 3 m on every side, so a pair is skipped only
                    // when the rectangles are more than 6 m apart on x or z; on x, [0,10] and
                    // [15,20] are 5 m apart and still count, while [0,10] and [17,20] do not.
                    if (a.X1 - TerrainSpill > b.X2 + TerrainSpill || b.X1 - TerrainSpill > a.X2 + TerrainSpill || a.Z1 - TerrainSpill > b.Z2 + TerrainSpill || b.Z1 - TerrainSpill > a.Z2 + TerrainSpill) continue;
                    result.Add(new Overlap { A = a, B = b });
                }
            return result;
        }

        private static bool Opposite(Step a, Step b)
        {
            // These helpers split a mode into the directions it can move the ground: level both
            // ways, raiseOnly up only, lowerOnly down only.
            bool Lowers(Step s) { return s.Mode != "raiseOnly"; }   // level or lowerOnly
            bool Raises(Step s) { return s.Mode != "lowerOnly"; }   // level or raiseOnly
            // The comparison is exact, so targets of 10 and 10.001 still conflict.
            if (a.Mode == "level" && b.Mode == "level") return a.Y != b.Y;  // Equal level targets agree.
            // Thus level against raiseOnly or lowerOnly always conflicts, raiseOnly against
            // lowerOnly conflicts, and two raiseOnly or two lowerOnly steps never do.
            return (Lowers(a) && Raises(b)) || (Raises(a) && Lowers(b));
        }

        /// <summary>True when the job declares its simulated terrain work: then overlapping
        /// opposite modifications are allowed.</summary>
        public static bool OverlapsAllowed(Job job) { return job.Simulated != null; }

        /// <summary>Where the pose came from: the job file itself ("job") or the plan's retained
        /// record ("plan_state").</summary>
        internal struct Pose { public double X, Y, Z, Yaw; public string Source; }

        /// <summary>Expected pose of a remove item: the plan state's record for the item when one
        /// with numeric x, y, z exists, else the job's position.</summary>
        public static Pose RemovePose(RemoveItem it, string planStateText)
        {
            // The job's own pose is the result for every case that lacks a usable record.
            var fallback = new Pose { X = it.X, Y = it.Y, Z = it.Z, Yaw = it.Yaw, Source = "job" };
            if (string.IsNullOrEmpty(planStateText)) return fallback;
            try
            {
                var ps = MiniJson.Parse(planStateText) as Dictionary<string, object>;
                object donev;
                // The record is looked up under 'done' by the item's Id; a missing 'done' object
                // or entry falls through to the job pose.
                var done = ps != null && ps.TryGetValue("done", out donev) ? donev as Dictionary<string, object> : null;
                object rec;
                if (done != null && done.TryGetValue(it.Id, out rec))
                {
                    var r = rec as Dictionary<string, object>;
                    double x, y, z, yaw;
                    if (r != null && Num(r, "x", out x) && Num(r, "y", out y) && Num(r, "z", out z))
                    {
                        // Yaw is optional in the record; when absent it becomes 0 rather than the
                        // job's yaw, while the position still comes from the record.
                        Num(r, "yaw", out yaw);
                        return new Pose { X = x, Y = y, Z = z, Yaw = yaw, Source = "plan_state" };
                    }
                }
            }
            catch (FormatException) { }   // An unreadable record falls back to the job's position.
            return fallback;
        }

        internal struct Candidate { public string Prefab; public double X, Y, Z, Yaw; }

        /// <summary>The nearest candidate with the item's prefab, within 1° of the pose's yaw and
        /// 0.1 m of its position; -1 when there is none.</summary>
        public static int MatchPiece(RemoveItem it, Pose pose, IList<Candidate> candidates)
        {
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                // Prefab names match ignoring case; a piece with another prefab is never chosen,
                // however close it is.
                if (!string.Equals(c.Prefab, it.Prefab, StringComparison.OrdinalIgnoreCase)) continue;
                if (Math.Abs(DeltaAngle(c.Yaw, pose.Yaw)) > MatchYawDegrees) continue;
                double d = Math.Sqrt((c.X - pose.X) * (c.X - pose.X) + (c.Y - pose.Y) * (c.Y - pose.Y) + (c.Z - pose.Z) * (c.Z - pose.Z));
                // Both limits are inclusive, and the strict < keeps the earlier index on an exact
                // tie; among matching candidates 0.08 m and 0.05 m away the 0.05 m one wins, and
                // one 0.12 m away is rejected.
                if (d <= MatchDistance && d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        internal enum RemoveAction { Skip, Remove, NotFound }

        public static RemoveAction DecideRemove(RemoveItem it, bool itemDone, Pose pose, IList<Candidate> candidates, out int index)
        {
            index = -1;
            // A done item is skipped without searching, and index stays -1 for both Skip and
            // NotFound, so it is only meaningful after Remove.
            if (itemDone) return RemoveAction.Skip;
            index = MatchPiece(it, pose, candidates);
            return index < 0 ? RemoveAction.NotFound : RemoveAction.Remove;
        }

        private static double DeltaAngle(double a, double b)
        {
            // C# % keeps the dividend's sign, so d lies in (-360, 360) before folding into [-180,
            // 180]; for a = 350 and b = 10 it is -340, which becomes 20.
            double d = (b - a) % 360.0;
            if (d > 180) d -= 360;
            if (d < -180) d += 360;
            return d;
        }

        // ===== Canonicalisation and hashing =====

        /// <summary>FNV-1a over the string's chars, rendered as a 16-hex-digit string.</summary>
        public static string Hash(string text)
        {
            // The 64-bit FNV-1a offset basis and prime; ulong multiplication wraps modulo 2^64 in
            // the default unchecked context.
            ulong h = 14695981039346656037UL;
            // Each UTF-16 char is mixed in whole rather than byte by byte, so for non-ASCII text
            // the result differs from a byte-wise FNV-1a over UTF-8.
            foreach (char c in text) { h ^= c; h *= 1099511628211UL; }
            // x16 pads to exactly 16 lowercase hex digits, so hashes compare as fixed-length
            // strings.
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>Compact JSON of a parsed tree: dictionary keys in the dictionary's order, numbers
        /// round-trippable — any change to the document changes the hash.</summary>
        public static string Canon(object o)
        {
            var sb = new StringBuilder();
            Write(sb, o);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            var s = o as string;
            if (s != null) { sb.Append(Q(s)); return; }
            // Booleans are tested before numbers; doubles use the round-trip format, so 0.1 and
            // 0.10000000000000002 give different text and different hashes.
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            if (o is double) { sb.Append(((double)o).ToString("R", CultureInfo.InvariantCulture)); return; }
            var list = o as List<object>;
            if (list != null)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); Write(sb, list[i]); }
                sb.Append(']');
                return;
            }
            var dict = o as Dictionary<string, object>;
            if (dict != null)
            {
                sb.Append('{'); bool first = true;
                // Keys are written in the dictionary's enumeration order without sorting, so the
                // hash depends on that order as well as on the content.
                foreach (var kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Q(kv.Key)).Append(':');   // The same escaping Q gives every other string.
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            // Any other value type is written as its quoted ToString(), so it hashes like a string
            // with the same text.
            sb.Append(Q(o.ToString()));
        }

        public static string Q(string s)
        {
            // A null string becomes the unquoted literal null, which is how StateText emits unset
            // fields.
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        // Remaining control characters below 0x20 become backslash-u escapes with
                        // four lowercase hex digits; characters from 0x20 up, non-ASCII included,
                        // are copied unchanged.
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        // ===== Typed field readers =====

        internal static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Returns null both for a missing key and for a value that is not a string, so callers
            // cannot tell the two apart.
            return d.TryGetValue(key, out v) ? v as string : null;
        }

        internal static bool Num(Dictionary<string, object> d, string key, out double v)
        {
            v = 0; object o;
            // Only values held as double are accepted, NaN and infinities are rejected, and v is 0
            // whenever the result is false.
            if (!d.TryGetValue(key, out o) || !(o is double) || double.IsNaN((double)o) || double.IsInfinity((double)o)) return false;
            v = (double)o; return true;
        }

        internal static bool Int(Dictionary<string, object> d, string key, out int v)
        {
            v = 0; double x;
            // Accepts whole-valued doubles within int range: 3.0 gives 3, while 3.5 or 3e10 fail
            // and leave v at 0.
            if (!Num(d, key, out x) || x != Math.Floor(x) || Math.Abs(x) > int.MaxValue) return false;
            v = (int)x; return true;
        }
    }
}
