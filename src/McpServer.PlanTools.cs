/*
 * Plans and saved jobs: building a plan file's pieces, showing a plan as see-through ghosts and
 * clearing them, running a saved job file step by step and reading its progress. Building, the
 * previews and jobs wait for game ticks themselves (or step across frames), so they run on the
 * request thread; job_status reads files only and runs there too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMCP
{
    internal static partial class McpServer
    {
        /// <summary>
        /// Default for build_plan's maxDistance in metres; the same constant is spliced into the
        /// tool's description, so the stated default and the applied one stay equal.
        /// </summary>
        internal const int PlanMaxDistance = 30;

        /// <summary>
        /// Registers the five plan and job tools; each lambda only maps the argument dictionary
        /// onto one call into Blueprint, PlanPreview or Jobs, with the defaults filled in here.
        /// </summary>
        private static void AddPlanTools()
        {
            // name and plan are both optional and either may be null; timeoutMs is clamped with
            // Math.Min, so its default is the cap itself and a larger request drops to
            // Jobs.MaxTimeoutMs, while snapTolerance shares BuildSnapTolerance with the build
            // tool.
            W("build_plan", "Builds a plan's pieces with a carried build tool: the plan file name (in " + Blueprint.PlansDir + ") or the plan itself as plan. "
                + "Places the pieces that can go now, then those snapped to them, and keeps their placed poses in the plan's state file, so a later call goes on where this one stopped. "
                + "dryRun checks without placing and lists the pieces that would be placed as wouldPlace; maxPieces caps the pieces placed (0: no cap); support (default true) holds back a piece that would not stand; "
                + "maxDistance (default " + PlanMaxDistance + " m) refuses pieces farther from the player; timeoutMs default " + Jobs.MaxTimeoutMs + ". One plan runs at a time.",
                Schema("name:string", "plan:object", "dryRun:boolean", "maxPieces:integer", "support:boolean", "maxDistance:number",
                    "snapTolerance:number", "timeoutMs:integer"),
                a => Blueprint.BuildPlan(Str(a, "name"), Obj(a, "plan"), Bool(a, "dryRun", false), Int(a, "maxPieces", 0), Bool(a, "support", true),
                    Num(a, "maxDistance", PlanMaxDistance), Num(a, "snapTolerance", BuildSnapTolerance),
                    Math.Min(Int(a, "timeoutMs", Jobs.MaxTimeoutMs), Jobs.MaxTimeoutMs)));
            W("preview_plan", "Shows a plan (name, or the plan itself as plan) as see-through ghosts where its pieces would stand, tinted by whether each would stand; "
                + "onlyRemaining leaves out pieces placed or already standing. color: \"#RRGGBB\", a colour name or \"none\", or {ready, unsupported}. Replaces any preview shown.",
                Schema("name:string", "plan:object", "onlyRemaining:boolean", "color:string"),
                a =>
                {
                    Color? ready, unsupported;
                    // The raw color value is handed over unparsed, so a string or a {ready,
                    // unsupported} object both reach ParseColors, and an absent key passes null.
                    string err = PlanPreview.ParseColors(a.TryGetValue("color", out object c) ? c : null, out ready, out unsupported);
                    // Colours are parsed before Preview is called, so bad colour text returns a
                    // JSON error without ever reaching the preview.
                    if (err != null) return Json.Error(err);
                    return PlanPreview.Preview(Str(a, "name"), Obj(a, "plan"), Bool(a, "onlyRemaining", false), ready, unsupported);
                });
            W("clear_preview", "Removes the preview ghosts; kind \"plan\" or \"sow\" removes only a preview of that kind.",
                Schema("kind:string"), a => PlanPreview.Clear(Str(a, "kind")));
            // name is the one required argument, and confirm defaults to false, so a call that
            // does not set it stops at the first owner step.
            W("run_job", "Runs a saved job (name, a file in " + Jobs.JobsDir + ") from where its state file says: levelling, plan building, sign and removal steps in phase order. "
                + "Halts at an owner step until a call with confirm; maxSteps caps the steps run (0: no cap); dryRun lists what would run; timeoutMs default " + Jobs.MaxTimeoutMs + ". One job runs at a time.",
                Schema("name*:string", "confirm:boolean", "maxSteps:integer", "dryRun:boolean", "timeoutMs:integer"),
                a => Jobs.RunJob(Str(a, "name", true), Bool(a, "confirm", false), Int(a, "maxSteps", 0), Bool(a, "dryRun", false),
                    Int(a, "timeoutMs", Jobs.MaxTimeoutMs)));
            // With name absent, Str yields null, and Jobs.Status takes that as the request for the
            // saved job list.
            W("job_status", "A job's steps and progress (name), the running job, or without a name the saved jobs.",
                Schema("name:string"), a => Jobs.Status(Str(a, "name")));
        }

        /// <summary>
        /// Reads an optional JSON object argument: an absent key or a null value gives null, so
        /// callers can treat it as not given.
        /// </summary>
        private static Dictionary<string, object> Obj(Dictionary<string, object> a, string key)
        {
            if (!a.TryGetValue(key, out object v) || v == null) return null;
            // Any other value, such as a string or an array, throws with the key in the message,
            // e.g. "plan must be an object".
            return v as Dictionary<string, object> ?? throw new ArgumentException(key + " must be an object");
        }
    }
}
