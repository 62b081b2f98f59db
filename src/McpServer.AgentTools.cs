/*
 * The agent's plain jobs: walking to a point, swinging, holding or pressing a control, moving items
 * between the player and containers, what the agent is doing now, and cancelling it. The jobs wait
 * for game ticks themselves, so they run on the request thread; the status reads the game on the
 * main thread, and cancel only sets a flag.
 */
using System;

namespace ValheimMCP
{
    internal static partial class McpServer
    {
        private const int MoveDefaultTimeoutMs = 60000;

        private static void AddAgentTools()
        {
            W("move_to", "Walks the player to x, z along a navmesh path; stops within stopDistance (default "
                + Actions.MoveDefaultStopDistance + " m). y is a height to arrive at, for a raised floor; run runs while stamina lasts; "
                + "timeoutMs default " + MoveDefaultTimeoutMs + ". Stops as arrived, stuck, blocked, path_end, timeout, human_input, cancelled or dead.",
                Schema("x*:number", "z*:number", "y:number", "stopDistance:number", "run:boolean", "timeoutMs:integer", "label:string"),
                a => Actions.MoveTo(Num(a, "x"), Num(a, "z"), Num(a, "stopDistance", Actions.MoveDefaultStopDistance), Bool(a, "run", false),
                    Math.Min(Int(a, "timeoutMs", MoveDefaultTimeoutMs), WorkMaxTimeoutMs), Str(a, "label"),
                    Maybe(Num(a, "y", float.NaN))));
            W("swing", "Swings the weapon in hand count times (default 1); secondary uses its secondary attack; yaw in degrees turns the player first. Answers once the last swing has started.",
                Schema("count:integer", "secondary:boolean", "yaw:number"),
                a => Actions.Swing(Int(a, "count", 1), Bool(a, "secondary", false), Num(a, "yaw", float.NaN)));
            W("control", "Holds attack, secondary or block for holdMs (default 500), or presses jump, crouch or dodge once; dir {x,z} is the dodge direction. Tells what the game was seen doing.",
                Schema("action*:string", "holdMs:integer", "dir:object"),
                a => Actions.Control(Str(a, "action", true), Int(a, "holdMs", 500), Point(a, "dir") ?? UnityEngine.Vector3.zero));
            W("transfer_items", "Moves items between \"player\" and a container id from get_containers, or between two containers. items lists the prefabs (default all; the player's equipped gear stays); amount caps the count (default all). Stops as completed or target_full.",
                Schema("from*:string", "to*:string", "items:string[]", "amount:integer"),
                a => Actions.TransferItems(Str(a, "from", true), Str(a, "to", true), Strings(a, "items"), Int(a, "amount", 0)));
            M("agent_status", "Whether the agent is running a job, and what it is doing.",
                Schema(), a => Actions.Status());
            W("cancel", "Stops the agent's running job, and a running level_area, build_plan or run_job; each ends as cancelled.",
                Schema(), a => "{\"ok\":true,\"cancelled\":" + (Cancel() ? "true" : "false") + "}");
        }
    }
}
