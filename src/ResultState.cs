/*
 * Turns the reason and stop strings that automated loops report into a fixed vocabulary: each row
 * reason becomes done, infeasible, blocked or pending, with a cause when blocked, and each stop
 * string becomes a stop kind. The static constructor splits Table into per-loop row and stop
 * lookups, merges in the shared groups listed in Uses and then derives a few extra entries. Every
 * public method reads only those finished lookups. Row, StopKind and PlanPiece classify; RowJson,
 * StopJson and Counts emit JSON fragments that begin with a comma, for splicing into an object
 * that is already open. LastPass keeps a plan's stuck reason current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValheimMCP
{
    // Maps each loop's reason strings to a row state and each stop string to
    // a stop kind.
    internal static class ResultState
    {
        // row state vocabulary. A reason outside the table reads as
        // blocked/unknown, never as a wrong definite answer.
        public const string Done = "done";
        public const string Infeasible = "infeasible";
        public const string Blocked = "blocked";
        public const string Pending = "pending";

        // stop kind vocabulary. `completed`/`blocked` coincide as words only.
        public const string Completed = "completed";
        /// <summary>
        /// Which strings map to each stop kind is set only by Table.
        /// </summary>
        public const string Owner = "owner";
        public const string Resource = "resource";
        public const string Budget = "budget";
        public const string Error = "error";

        /// <summary>
        /// Cause given to a blocked result whose key is unlisted or has no definite cause in Table.
        /// </summary>
        public const string Unknown = "unknown";

        /// <summary>
        /// Group names start with '#' and no loop name does, so a group's entries share the
        /// per-loop dictionaries without colliding with a loop. Groups never get a Rows or Stops
        /// entry of their own because they are not keys of Uses.
        /// </summary>
        private const string Placement = "#placement";
        private const string BuildTarget = "#build_target";
        private const string JobStops = "#job";

        /// <summary>
        /// Loop names serve as Table keys and as the loop argument that callers pass to Row,
        /// StopKind and the Listed checks.
        /// </summary>
        public const string Build = "build", Plant = "plant", Harvest = "harvest";
        public const string LevelArea = "level_area";
        public const string BuildPlan = "build_plan", RunJob = "run_job";
        /// <summary>
        /// A row-only loop read by PlanPiece; it has no shared groups and no stops.
        /// </summary>
        public const string BuildPlanStuck = "build_plan.stuck";

        public const string StoreItems = "store_items", FeedStation = "feed_station",
            CollectStation = "collect_station", LoadStation = "load_station",
            Craft = "craft", RepairItems = "repair_items";

        public const string MoveTo = "move_to", UsePortal = "use_portal";

        // shared groups each loop's rows and stops draw on
        private static readonly Dictionary<string, string[]> Uses =
            new Dictionary<string, string[]>
        {
            { Build, new[] { Placement, BuildTarget, JobStops } },
            { BuildPlan, new[] { Placement, BuildTarget, JobStops } },
            { Plant, new[] { Placement, JobStops } },
            { Harvest, new[] { JobStops } },
            { LevelArea, new[] { JobStops } },
            { RunJob, new[] { JobStops } },
            { StoreItems, new[] { JobStops } },
            { FeedStation, new[] { JobStops } },
            { CollectStation, new[] { JobStops } },
            { LoadStation, new[] { JobStops } },
            { Craft, new[] { JobStops } },
            { MoveTo, new[] { JobStops } },
            { UsePortal, new[] { JobStops } },
            { RepairItems, new string[0] },
            { BuildPlanStuck, new string[0] },
        };

        /// <summary>
        /// R and S differ only in the Stop flag. The cause is emitted by Row only for blocked
        /// results and for run_job stop words read as rows.
        /// </summary>
        private static Entry R(string loop, string key, string state, string cause = null) =>
            new Entry { Loop = loop, Key = key, Value = state, Cause = cause };
        private static Entry S(string loop, string key, string kind, string cause = null) =>
            new Entry { Loop = loop, Key = key, Value = kind, Cause = cause, Stop = true };

        /// <summary>
        /// Each entry is a loop or group name, a key, and a state or kind. A key may appear once
        /// per loop as a row and once as a stop; a second entry for the same pair throws in the
        /// static constructor.
        /// </summary>
        private static readonly Entry[] Table = new[]
        {
            // placement refusals
            R(Placement, "not_cultivated", Blocked, "not_cultivated"),
            R(Placement, "blocked_by_player", Blocked, "occupied"),
            R(Placement, "private_zone", Blocked, "ward"),
            R(Placement, "no_build_zone", Infeasible),
            R(Placement, "wrong_biome", Infeasible),
            R(Placement, "out_of_reach", Blocked, Unknown),
            R(Placement, "missing_station", Blocked, "station"),
            R(Placement, "needs_dirt", Blocked, Unknown),
            R(Placement, "not_in_dungeon", Infeasible),
            R(Placement, "no_teleport_area", Infeasible),
            R(Placement, "invalid_placement", Blocked, Unknown),
            R(Placement, "no_ghost", Blocked, Unknown),
            R(Placement, "snapped_away", Blocked, Unknown),
            R(Placement, "not_placed", Blocked, Unknown),
            R(Placement, "unreachable", Blocked, "unreachable"),

            // build_target
            R(BuildTarget, "placed", Done, null),
            R(BuildTarget, "ok", Pending, null),
            R(BuildTarget, "not_attempted", Pending, null),
            R(BuildTarget, "bad_anchor_snap", Infeasible, null),
            R(BuildTarget, "bad_target_snap", Infeasible, null),
            R(BuildTarget, "no_target_piece", Blocked, Unknown),
            R(BuildTarget, "no_ground", Blocked, "not_loaded"),
            R(BuildTarget, "target_snap_missed", Blocked, Unknown),
            R(BuildTarget, "no_space", Blocked, "occupied"),

            // plant rows
            R(Plant, "planted", Done, null),
            R(Plant, "ok", Pending, null),
            R(Plant, "not_attempted", Pending, null),
            R(Plant, "too_close_to_planned", Infeasible),
            R(Plant, "no_ground", Blocked, "not_loaded"),
            R(Plant, "too_hot", Blocked, "no_shield"),
            R(Plant, "too_cold", Blocked, "no_shield"),
            R(Plant, "no_sun", Blocked, Unknown),
            R(Plant, "no_space", Blocked, Unknown),
            R(Plant, "crowds_neighbor", Blocked, "occupied"),

            // level_area rows
            R(LevelArea, Pending, Pending),
            R(LevelArea, "open", Pending),
            R(LevelArea, "no_ground", Blocked, "not_loaded"),
            R(LevelArea, "clamp_8m", Infeasible),
            R(LevelArea, "fill_needs_raise", Blocked, "tool"),
            R(LevelArea, "fill_overshoot", Blocked, "terrain_shape"),
            R(LevelArea, "raise_reversal", Blocked, "terrain_shape"),
            R(LevelArea, "no_seed", Blocked, "terrain_shape"),
            R(LevelArea, "no_lower_ground", Blocked, "terrain_shape"),
            R(LevelArea, "cut_limit", Blocked, Unknown),
            R(LevelArea, "protected_nearby", Blocked, "protected"),
            R(LevelArea, "pickaxe_no_aim", Blocked, Unknown),
            R(LevelArea, "private_zone", Blocked, "ward"),
            R(LevelArea, "no_build_zone", Blocked, Unknown),

            // build_plan stuck blockers: why a piece cannot be placed now
            R(BuildPlanStuck, "no_support", Blocked, "support"),
            R(BuildPlanStuck, "waiting_for", Blocked, "target"),
            R(BuildPlanStuck, "no_target_piece", Blocked, "target"),
            R(BuildPlanStuck, "bad_target_snap", Blocked, Unknown),
            R(BuildPlanStuck, "no_ground", Blocked, "not_loaded"),
            R(BuildPlanStuck, "failed", Blocked, Unknown),
            R(BuildPlanStuck, "error", Blocked, Unknown),

            // harvest rows
            R(Harvest, "picked", Done),
            R(Harvest, "already_picked", Done),
            R(Harvest, "not_attempted", Pending),
            R(Harvest, "gone", Blocked, Unknown),
            R(Harvest, "unreachable", Blocked, "unreachable"),
            R(Harvest, "not_picked", Blocked, Unknown),
            R(Harvest, "not_found", Blocked, Unknown),
            R(Harvest, "not_pickable", Infeasible),

            // store_items rows
            R(StoreItems, "no_container", Blocked, "no_container"),
            R(StoreItems, "full", Blocked, "room"),
            R(StoreItems, "in_use", Blocked, "in_use"),
            R(StoreItems, "error", Blocked, Unknown),

            // run_job rows
            R(RunJob, Completed, Done),
            R(RunJob, "confirmed", Done),
            R(RunJob, "not_attempted", Pending),
            R(RunJob, "cannot_be_removed", Infeasible),
            R(RunJob, "too_long", Infeasible),
            R(RunJob, "unsupported", Infeasible),
            R(RunJob, "no_build_zone", Infeasible),

            // stops shared by every job loop
            S(JobStops, Completed, Completed),
            S(JobStops, "cancelled", Owner),
            S(JobStops, "human_input", Owner),
            S(JobStops, "timeout", Budget),
            S(JobStops, "dead", Blocked, "dead"),
            S(JobStops, "busy", Blocked, "busy"),
            S(JobStops, "not_in_game", Error),
            S(JobStops, "error", Error),

            // per-loop stops
            S(Build, "stuck", Blocked, "unreachable"),
            S(Build, "no_stamina", Resource, "stamina"),
            S(Build, "tool_broken", Resource, "durability"),
            S(Build, "out_of_materials", Resource, "materials"),
            S(Build, "input_blocked", Owner),
            S(Plant, "stuck", Blocked, "unreachable"),
            S(Plant, "no_stamina", Resource, "stamina"),
            S(Plant, "tool_broken", Resource, "durability"),
            S(Plant, "out_of_seeds", Resource, "seeds"),
            S(Plant, "input_blocked", Owner),
            S(Harvest, "stuck", Blocked, "unreachable"),
            S(LevelArea, "dry_run", Completed),
            S(LevelArea, "no_progress", Blocked, Unknown),
            S(LevelArea, "max_ops", Budget),
            S(LevelArea, "max_swings", Budget),
            S(LevelArea, "pickaxe_miss", Blocked, Unknown),
            S(LevelArea, "missing_station", Blocked, "station"),
            S(LevelArea, "stuck", Blocked, "unreachable"),
            S(LevelArea, "no_stamina", Resource, "stamina"),
            S(LevelArea, "tool_broken", Resource, "durability"),
            S(LevelArea, "out_of_materials", Resource, "materials"),
            S(LevelArea, "input_blocked", Owner),
            S(BuildPlan, "max_pieces", Budget),
            S(BuildPlan, "stuck_support", Blocked, "support"),
            S(BuildPlan, "failed_pieces", Blocked, Unknown),
            S(BuildPlan, "main_thread_timeout", Error),
            S(BuildPlan, "missing_station", Blocked, "station"),
            S(BuildPlan, "stuck", Blocked, "unreachable"),
            S(BuildPlan, "no_stamina", Resource, "stamina"),
            S(BuildPlan, "tool_broken", Resource, "durability"),
            S(BuildPlan, "out_of_materials", Resource, "materials"),
            S(BuildPlan, "input_blocked", Owner),
            S(RunJob, "waiting_owner", Owner),
            S(RunJob, "max_steps", Budget),
            S(RunJob, "dry_run", Completed),
            S(RunJob, "not_found", Blocked, Unknown),
            S(RunJob, "not_loaded", Blocked, "not_loaded"),
            S(RunJob, "too_far", Blocked, "too_far"),
            S(RunJob, "no_ownership", Blocked, "ward"),
            S(RunJob, "too_long", Error),
            S(RunJob, "no_tool", Blocked, "tool"),
            S(RunJob, "gone", Blocked, Unknown),
            S(RunJob, "unsupported", Error),
            S(RunJob, "no_stamina", Resource, "stamina"),
            S(RunJob, "wrong_tool", Blocked, "tool"),
            S(RunJob, "cannot_be_removed", Error),
            S(RunJob, "no_build_zone", Error),
            S(RunJob, "private_zone", Blocked, "ward"),
            S(RunJob, "missing_station", Blocked, "station"),
            S(RunJob, "cannot_remove_now", Blocked, Unknown),
            S(RunJob, "timed out waiting for the game to tick", Error),

            // store_items stops
            S(StoreItems, "nothing_to_store", Completed),
            S(StoreItems, "partial", Blocked, Unknown),

            // station stops
            S(FeedStation, "gone", Blocked, Unknown),
            S(FeedStation, "no_change", Blocked, Unknown),
            S(FeedStation, "out_of_reach", Blocked, "too_far"),
            S(FeedStation, "nothing_ready", Blocked, "nothing_ready"),
            S(FeedStation, "full", Resource, "room"),
            S(FeedStation, "item_ready", Blocked, "item_ready"),
            S(FeedStation, "out_of_items", Resource, "materials"),
            S(FeedStation, "refused", Blocked, Unknown),
            S(LoadStation, "full", Resource, "room"),
            S(LoadStation, "out_of_items", Resource, "materials"),
            S(LoadStation, "no_change", Blocked, Unknown),
            S(LoadStation, "refused", Blocked, Unknown),
            S(LoadStation, "out_of_reach", Blocked, "too_far"),

            // craft stops
            S(Craft, "gui_open", Owner),
            S(Craft, "station_unusable", Blocked, "station"),
            S(Craft, "requirements", Resource, "materials"),
            S(Craft, "not_crafted", Blocked, Unknown),

            // repair_items
            // click_limit is reached while work remains, so it is a budget stop.
            S(RepairItems, Completed, Completed),
            S(RepairItems, "click_limit", Budget),

            // navigation and teleport stops
            S(MoveTo, "arrived", Completed),
            S(MoveTo, "stuck", Blocked, "stuck"),
            S(MoveTo, Blocked, Blocked, "path_blocked"),
            S(MoveTo, "path_end", Blocked, Unknown),
            S(UsePortal, "arrived", Completed),
            S(UsePortal, "walk_timeout", Budget),
            S(UsePortal, "walk_stuck", Blocked, "stuck"),
            S(UsePortal, "no_teleport", Blocked, Unknown),
            S(UsePortal, "load_timeout", Budget),
        };

        /// <summary>
        /// Filled only by the static constructor, with one dictionary per key of Uses. A loop
        /// missing from Uses has no entry, so every lookup for it gives the unlisted answer, and
        /// its Table entries are never used.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Entry>> Rows =
            new Dictionary<string, Dictionary<string, Entry>>();
        /// <summary>
        /// Apart from the shared merge, Stops gets derived copies for collect_station and run_job
        /// that Rows does not.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Entry>> Stops =
            new Dictionary<string, Dictionary<string, Entry>>();

        /// <summary>
        /// A duplicate throws here, and the runtime then surfaces it as a
        /// TypeInitializationException on the first use of ResultState, so a bad table fails every
        /// caller rather than one.
        /// </summary>
        static ResultState()
        {
            // Rows and stops are separate projections, so duplicate detection
            // runs inside each rather than once across the table.
            var built = new Dictionary<string, Dictionary<string, Entry>>();
            var stopsBuilt = new Dictionary<string, Dictionary<string, Entry>>();
            foreach (Entry e in Table)
            {
                // Group names are filed as if they were loops, so each group's entries sit under
                // its '#' name for Merge to pull in.
                var of = e.Stop ? stopsBuilt : built;
                if (!of.TryGetValue(e.Loop, out var inner))
                    of[e.Loop] = inner = new Dictionary<string, Entry>(StringComparer.Ordinal);
                if (inner.ContainsKey(e.Key))
                    throw new InvalidOperationException(
                        "ResultState: duplicate entry " + e.Loop + " " + e.Key);
                inner[e.Key] = e;
            }
            // Merge must run first, because the steps below index Rows[Build], Stops[FeedStation],
            // Rows[LevelArea] and Stops[RunJob], which exist only because those loops are in Uses.
            // The collect_station copy overwrites by key, while the level_/raise_ and run_job
            // steps add only absent keys, so Table's own entries win there. Example: placement's
            // private_zone (blocked, ward) yields level_private_zone as blocked/ward, and
            // no_build_zone (infeasible) yields level_no_build_zone as blocked/unknown. run_job
            // keeps its own missing_station stop and gains max_ops and max_pieces as budget stops.
            foreach (var use in Uses)
            {
                Rows[use.Key] = Merge(built, use.Key, use.Value);
                Stops[use.Key] = Merge(stopsBuilt, use.Key, use.Value);
            }
            // collect_station shares feed_station's stops.
            foreach (Entry st in Stops[FeedStation].Values)
                Stops[CollectStation][st.Key] = st;
            // build refusals seen inside a levelling step, prefixed level_ or
            // raise_, read as blocked with the build cause when it is definite.
            foreach (Entry rw in Rows[Build].Values)
                if (rw.Value == Blocked || rw.Value == Infeasible)
                    foreach (string pre in new[] { "level_", "raise_" })
                        if (!Rows[LevelArea].ContainsKey(pre + rw.Key))
                            Rows[LevelArea][pre + rw.Key] = new Entry
                            {
                                Loop = LevelArea, Key = pre + rw.Key,
                                Value = Blocked, Cause = rw.Value == Blocked ? rw.Cause : Unknown
                            };
            // run_job inherits the stops of the level and plan loops it runs.
            foreach (string sub in new[] { LevelArea, BuildPlan })
                foreach (Entry st in Stops[sub].Values)
                    if (!Stops[RunJob].ContainsKey(st.Key))
                        Stops[RunJob][st.Key] = st;
        }

        // Holds the stuck reason of the last planned pass until a placement
        // after it makes that reason obsolete.
        public sealed class LastPass<T> where T : class
        {
            /// <summary>
            /// The reason from the latest Planned call; _placedSince hides it once a later Placed
            /// call reports at least one piece.
            /// </summary>
            private T _stuck;
            private bool _placedSince;
            /// <summary>
            /// Planned clears the placement flag, so a new pass shows its own stuck reason even
            /// after earlier placements.
            /// </summary>
            public void Planned(T stuck) { _stuck = stuck; _placedSince = false; }
            /// <summary>
            /// Placed(0) leaves the flag as it is. Example: Planned(x) then Placed(2) makes Current
            /// null, and a later Planned(y) makes it y.
            /// </summary>
            public void Placed(int count) { if (count > 0) _placedSince = true; }
            public T Current => _placedSince ? null : _stuck;
        }

        /// <summary>
        /// Own entries go in first and group entries only fill absent keys, so a loop overrides its
        /// groups and an earlier group overrides a later one. The result is always a new
        /// dictionary, empty when neither the loop nor its groups have entries, so later edits to
        /// it leave the built lookups untouched.
        /// </summary>
        private static Dictionary<string, Entry> Merge(
            Dictionary<string, Dictionary<string, Entry>> of, string loop, string[] groups)
        {
            var keys = new Dictionary<string, Entry>(StringComparer.Ordinal);
            if (of.TryGetValue(loop, out var own))
                foreach (Entry e in own.Values) keys[e.Key] = e;
            foreach (string group in groups)
                if (of.TryGetValue(group, out var shared))
                    foreach (Entry e in shared.Values)
                        if (!keys.ContainsKey(e.Key)) keys[e.Key] = e;
            return keys;
        }

        // A reason builder appends `:` plus detail that may itself contain
        // colons; the key is the text before the first one.
        public static string Key(string reason)
        {
            if (reason == null) return null;
            int i = reason.IndexOf(':');
            // Example: "no_ground: x=1:y" gives "no_ground", and "full :3" gives "full" because of
            // TrimEnd. Text with no colon is returned whole, as with run_job's tick-timeout stop.
            return i < 0 ? reason : reason.Substring(0, i).TrimEnd();
        }

        // Whether the reason is in the loop's row vocabulary.
        public static bool RowListed(string loop, string reason)
        {
            string key = Key(reason);
            // Null reasons and loops without a row lookup are never listed.
            if (key == null || !Rows.TryGetValue(loop, out var keys)) return false;
            // run_job's per-item reasons can be a stop's word for an
            // unfinished item, so its full vocabulary is listable
            return keys.ContainsKey(key)
                || (loop == RunJob && Stops[RunJob].ContainsKey(key));
        }

        // Whether the stop string is in the loop's stop vocabulary.
        public static bool StopListed(string loop, string stopped)
        {
            string key = Key(stopped);
            // Applies the same key rule, so detail after a colon never affects listing.
            return key != null && Stops.TryGetValue(loop, out var keys) && keys.ContainsKey(key);
        }

        /// <summary>
        /// Cause is null unless State is blocked.
        /// </summary>
        public struct RowState { public string State; public string Cause; }

        // Outside the vocabulary reads as blocked/unknown, the same answer as
        // no reason at all.
        public static RowState Row(string loop, string reason)
        {
            string key = Key(reason);
            if (key != null && Rows.TryGetValue(loop, out var keys))
            {
                // Only blocked rows keep a cause, defaulting to unknown; done, pending and
                // infeasible rows never carry one.
                if (keys.TryGetValue(key, out Entry e))
                    return new RowState
                    {
                        State = e.Value,
                        Cause = e.Value == Blocked ? (e.Cause ?? Unknown) : null
                    };
                // a run_job stop's word read as a row: completed is done,
                // owner and budget stops are pending, the rest blocked.
                if (loop == RunJob && Stops[RunJob].TryGetValue(key, out Entry st))
                    switch (st.Value)
                    {
                        case Completed: return new RowState { State = Done };
                        case Owner: return new RowState { State = Pending };
                        // Budget stops such as timeout from the shared job stops, or max_ops
                        // inherited from level_area, read as pending.
                        case Budget: return new RowState { State = Pending };
                        // Errors give blocked/unknown whatever cause the entry has.
                        case Error: return new RowState { State = Blocked, Cause = Unknown };
                        // Blocked and resource stops land here and keep their cause: too_far gives
                        // blocked/too_far and no_stamina gives blocked/stamina.
                        default: return new RowState { State = Blocked, Cause = st.Cause ?? Unknown };
                    }
            }
            // A null reason, an unknown loop and an unlisted key all end here, with nothing to
            // tell them apart.
            return new RowState { State = Blocked, Cause = Unknown };
        }

        // Unlisted stops read as blocked.
        public static string StopKind(string loop, string stopped)
        {
            string key = Key(stopped);
            // A null stop, an unknown loop and an unlisted key all give blocked. Example: build
            // with "no_stamina: 0" gives resource.
            if (key == null || !Stops.TryGetValue(loop, out var keys)
                || !keys.TryGetValue(key, out Entry e)) return Blocked;
            return e.Value;
        }

        // The state fragment for one row: blocked carries its cause,
        // infeasible a finite limit when one is given.
        public static string RowJson(string loop, string reason,
            float limit = float.NaN, Counts counts = null)
        {
            RowState r = Row(loop, reason);
            // The tally uses the classified state before formatting, so the count and the emitted
            // fragment always agree.
            counts?.Add(r.State);
            return RowJson(r, limit);
        }

        // The same fragment for a row already classified.
        public static string RowJson(RowState r, float limit = float.NaN)
        {
            // State and cause are written unescaped. When r comes from Row or PlanPiece, both are
            // vocabulary constants or Table causes, never text from the reason.
            string j = ",\"state\":\"" + r.State + "\"";
            if (r.Cause != null) j += ",\"cause\":\"" + r.Cause + "\"";
            // The limit is written only for infeasible rows with a finite value, with at most
            // three decimals in invariant culture: 8 gives "8", 2.5 gives "2.5" and 1.23456 gives
            // "1.235".
            if (r.State == Infeasible && !float.IsNaN(limit) && !float.IsInfinity(limit))
                j += ",\"limit\":" + limit.ToString("0.###", CultureInfo.InvariantCulture);
            return j;
        }

        // One plan piece. Precedence: done, else the per-key failure reason,
        // else the stuck blocker, else pending.
        public static RowState PlanPiece(bool done, string failureReason, string stuckBlocker)
        {
            // Example: a piece that is not done, with no failure reason and the stuck blocker
            // "waiting_for: x", gives blocked/target.
            if (done) return new RowState { State = Done };
            // Failure reasons are read against build_plan's rows, which are the placement and
            // build_target groups merged, so an unlisted one becomes blocked/unknown.
            if (failureReason != null) return Row(BuildPlan, failureReason);
            // Stuck blockers use their own lookup, which has no shared groups.
            if (stuckBlocker != null) return Row(BuildPlanStuck, stuckBlocker);
            return new RowState { State = Pending };
        }

        // The stop fragment; empty when the loop did not stop.
        public static string StopJson(string loop, string stopped)
            => stopped == null ? "" : KindJson(StopKind(loop, stopped));

        /// <summary>
        /// The kind is written unescaped; StopJson passes only StopKind results, which are Table
        /// kinds or blocked.
        /// </summary>
        public static string KindJson(string kind) => ",\"stopKind\":\"" + kind + "\"";

        /// <summary>
        /// Value holds a row state when Stop is false and a stop kind when it is true; Loop is
        /// either a loop or a '#' group name.
        /// </summary>
        private sealed class Entry
        {
            public string Loop, Key, Value, Cause;
            public bool Stop;
        }

        // One loop run's tally of row states.
        public sealed class Counts
        {
            /// <summary>
            /// The fields share names with the outer constants, so the case labels below must
            /// qualify them with ResultState to mean the strings rather than these ints.
            /// </summary>
            public int Done, Infeasible, Blocked, Pending;
            public void Add(string state, int n = 1)
            {
                switch (state)
                {
                    case ResultState.Done: Done += n; break;
                    case ResultState.Infeasible: Infeasible += n; break;
                    case ResultState.Pending: Pending += n; break;
                    // Any other string, including null and unknown, counts as blocked, matching
                    // Row's fallback.
                    default: Blocked += n; break;
                }
            }
            /// <summary>
            /// Emits a fragment with a leading comma, like RowJson, holding all four counts even
            /// when they are zero.
            /// </summary>
            public string Json() => ",\"states\":{\"done\":"
                + Done.ToString(CultureInfo.InvariantCulture) + ",\"infeasible\":"
                + Infeasible.ToString(CultureInfo.InvariantCulture) + ",\"blocked\":"
                + Blocked.ToString(CultureInfo.InvariantCulture) + ",\"pending\":"
                + Pending.ToString(CultureInfo.InvariantCulture) + '}';
        }
    }
}
