/*
 * The job core every action shares. Begin hands a job to the game thread when none is running,
 * Await waits for it a little past its own limit and lets go of a job that outlived that, and
 * Finish ends a job: it sets Stopped, clears the current job only for the top-level one, and sets
 * Done last so the waiter reads a finished job. Tick runs once per frame after the main-thread
 * queue: a pending cancel first, then the human's own input for a job that watches it, then the
 * job's own tick by its type. StatusLine gives the HUD the running job's wording and, once, the
 * line that tells why it ended. Also here: the constants and text helpers the job files read, the
 * build report, the repair loop and the station status words. The job, aim and snap state they all
 * share is declared with the other shared statics in Actions.StoreAndShared.cs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    internal static partial class Actions
    {
        #region Constants and helpers

        const string GuiOpenDetail = "close the inventory window first";
        const string NotLoadable = "This station is not loaded by load_station";
        /// <summary>The longest a level walk may take; the walk toward a portal takes it too.</summary>
        const int LevelWalkTimeoutMs = 30000;
        /// <summary>
        /// How close move_to stops when not told, and how far back along the aim the placement ray
        /// starts, so the ray's 3 m run is centred on the aim point.
        /// </summary>
        internal const float MoveDefaultStopDistance = 1.5f;
        /// <summary>Closer than this on the ground plane counts as standing on the target.</summary>
        const float PlantMinStandOff = 1f;
        /// <summary>The player's side of a transfer; it has no colon, so it never reads as a container id.</summary>
        const string PlayerSideId = "player";
        /// <summary>How far a ghost's anchor may sit from the target snap point, in metres.</summary>
        const float TargetSnapTolerance = 0.1f;
        /// <summary>
        /// Await waits this much past the job's own limit, so a job that times out on its own clock
        /// reports that itself instead of losing the race to the waiter.
        /// </summary>
        const int AwaitGraceMs = 2000;
        /// <summary>The most repair clicks one repair_items call makes.</summary>
        const int RepairClickLimit = 50;

        static bool _cancelPending;
        static bool _humanInput;
        static string _endLine;

        static string Of => Lang.T(" of ", " de ");
        static string N(float v) => Containers.N(v);
        static string B(bool v) => v ? "true" : "false";
        static float DistanceXZ(Vector3 a, Vector3 b) => Utils.DistanceXZ(a, b);
        static string V(Vector3? v) => v.HasValue ? Containers.Vec(v.Value) : "null";

        #endregion Constants and helpers

        #region Lifecycle

        /// <summary>
        /// Makes the job the current one, unless another is running. A cancel or human input left
        /// over from before this job is dropped here.
        /// </summary>
        static bool Begin(Job job)
        {
            lock (Gate)
            {
                if (_current != null) return false;
                _current = job;
                _cancelPending = false;
                _humanInput = false;
                if (job.UsesPlacementHooks) ClearPlacementHooks();
            }
            return true;
        }

        /// <summary>
        /// Waits for the job on a request thread, never the game thread, which has to tick it. A job
        /// still running after the wait is let go, so the next call is not answered busy forever.
        /// </summary>
        static bool Await(Job job, int timeoutMs)
        {
            if (job.Done.Wait(timeoutMs + AwaitGraceMs)) return true;
            lock (Gate)
            {
                if (ReferenceEquals(_current, job))
                {
                    if (job.Stopped == null) job.Stopped = "timeout";
                    _current = null;
                    if (job.UsesPlacementHooks) ClearPlacementHooks();
                }
            }
            return false;
        }

        /// <summary>
        /// Ends a job. Nested walks, transfers and feeds pass through here too, and for them only
        /// Stopped and Done change. Done is set last, after the end line is stored.
        /// </summary>
        static void Finish(Job job, string reason)
        {
            job.Stopped = reason;
            lock (Gate)
            {
                if (ReferenceEquals(job, _current))
                {
                    _current = null;
                    _endLine = Ended(job);
                    if (job.UsesPlacementHooks) ClearPlacementHooks();
                    ReleaseHeld();
                }
            }
            job.Done.Set();
        }

        /// <summary>Asks the running job to stop as "cancelled" on the next tick; false when none runs.</summary>
        internal static bool Cancel()
        {
            lock (Gate)
            {
                if (_current == null) return false;
                _cancelPending = true;
                return true;
            }
        }

        /// <summary>
        /// Once per frame on the game thread, after the main-thread queue. A tick that throws ends
        /// its job as error, so no waiter hangs on a broken job.
        /// </summary>
        internal static void Tick()
        {
            Job job;
            bool cancel, human;
            lock (Gate)
            {
                job = _current;
                cancel = _cancelPending;
                human = _humanInput;
                _cancelPending = _humanInput = false;
            }
            if (job == null) return;
            try
            {
                if (cancel) { Finish(job, "cancelled"); return; }
                if (human && job.WatchesInput) { Finish(job, "human_input"); return; }
                switch (job)
                {
                    case BuildJob b: TickBuild(b); break;
                    case ControlJob c: TickControl(c); break;
                    case CraftJob c: TickCraft(c); break;
                    case HarvestJob h: TickHarvest(h); break;
                    case PieceJob pc: TickPiece(pc); break;
                    case PlantJob pl: TickPlant(pl); break;
                    case PortalJob pt: TickPortal(pt); break;
                    case LoadJob l: TickLoad(l); break;
                    case StationJob s: TickStation(s); break;
                    case StoreJob s: TickStore(s); break;
                    case MoveJob m: TickMove(m); break;
                    case SwingJob s: TickSwing(s); break;
                    case TransferJob t: TickTransferGuarded(t); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("agent job " + job.GetType().Name + " failed: " + e);
                Finish(job, "error");
            }
        }

        /// <summary>
        /// The running job's wording, or null when none runs; end is the line telling why the last
        /// job stopped, handed out once. While a nested walk runs, the walk's wording is shown.
        /// </summary>
        public static string StatusLine(out string end)
        {
            Job job;
            lock (Gate)
            {
                end = _endLine;
                _endLine = null;
                job = _current;
            }
            return job == null ? null : Lang.T("Agent: ", "Agente: ") + Doing(Showing(job));
        }

        /// <summary>The agent_status reply: whether a job runs and what it is doing.</summary>
        internal static string Status()
        {
            Job job;
            lock (Gate) job = _current;
            return "{\"ok\":true,\"busy\":" + B(job != null) + ",\"doing\":" + Json.Str(job != null ? Doing(Showing(job)) : null)
                + ",\"elapsedMs\":" + (job != null ? job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) : "null") + "}";
        }

        static Job Showing(Job job)
        {
            MoveJob walk = job.NestedWalk;
            return walk != null && walk.Stopped == null ? walk : job;
        }

        #endregion Lifecycle

        #region Helpers

        /// <summary>
        /// Turns the player toward a point: on the ground plane, or with pitch straight from the eye
        /// so a placement aim looks at the spot itself.
        /// </summary>
        static void LookToward(Player p, Vector3 at, bool pitch = false)
        {
            Vector3 dir = at - (pitch ? p.GetEyePoint() : p.transform.position);
            if (!pitch) dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) return;
            p.SetLookDir(dir.normalized);
            p.FaceLookDirection();
        }

        /// <summary>
        /// The build reply. Without live it runs on the request thread and reads only the request and
        /// the job's own numbers. An error is written into stopped as "error: " and the text, the
        /// form TerrainLevel reads back.
        /// </summary>
        static string BuildJson(BuildJob job, bool live)
        {
            var counts = new ResultState.Counts();
            var rows = new StringBuilder();
            List<BuildTarget> targets = job.Request.Targets;
            for (int i = 0; i < targets.Count; i++)
            {
                BuildTarget t = targets[i];
                string result = t.Result ?? "not_attempted";
                if (i > 0) rows.Append(',');
                rows.Append("{\"x\":").Append(N(t.X)).Append(",\"y\":").Append(N(t.Y)).Append(",\"z\":").Append(N(t.Z))
                    .Append(",\"rotation\":").Append(N(t.Rotation)).Append(",\"yaw\":").Append(N(t.Yaw))
                    .Append(",\"result\":").Append(Json.Str(result)).Append(ResultState.RowJson(ResultState.Build, result, float.NaN, counts))
                    .Append(",\"detail\":").Append(Json.Str(t.Detail))
                    .Append(",\"ghost\":").Append(V(t.Ghost)).Append(",\"ghostYaw\":").Append(N(t.GhostYaw))
                    .Append(",\"anchor\":").Append(V(t.Anchor))
                    .Append(",\"placed\":").Append(V(t.Placed)).Append(",\"placedYaw\":").Append(N(t.PlacedYaw))
                    .Append(",\"targetPieceId\":").Append(Json.Str(t.TargetPieceId))
                    .Append(",\"targetPieceName\":").Append(Json.Str(t.TargetPieceName))
                    .Append(",\"targetSnapName\":").Append(Json.Str(t.TargetSnapName))
                    .Append(",\"targetPoint\":").Append(V(t.TargetPoint)).Append('}');
            }
            string stopped = job.Error != null ? "error: " + job.Error : job.Stopped;
            return "{\"ok\":true,\"piece\":" + Json.Str(live && job.Piece != null ? job.Piece.gameObject.name : job.Request.Piece)
                + ",\"dryRun\":" + B(job.Request.DryRun) + ",\"stopped\":" + Json.Str(stopped)
                + ResultState.StopJson(ResultState.Build, stopped) + counts.Json() + ",\"targets\":[" + rows + "]"
                + ",\"elapsedMs\":" + job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                + ",\"staminaWaitedMs\":" + job.StaminaWaitedMs.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// One repair_items run: clicks the window's repair once per worn item, with the station
        /// swapped in by the caller, and keeps what the game said. It stops at RepairClickLimit so a
        /// repair that never takes cannot loop for ever.
        /// </summary>
        sealed class RepairJob
        {
            public InventoryGui Gui;
            public List<string> Messages;
            public int Clicks;
            public bool Limited;

            public void Run()
            {
                while (GuiHaveRepairableItems.Invoke(Gui, null) is bool more && more)
                {
                    if (Clicks >= RepairClickLimit) { Limited = true; return; }
                    Interaction.BeginCapture();
                    try { GuiRepairOneItem.Invoke(Gui, null); }
                    finally { Messages.AddRange(MiniJsonStrings(Interaction.EndCapture())); }
                    Clicks++;
                }
            }
        }

        #endregion Helpers

        #region Station status words
        // The Blocked checks of a station job read these words; "Full" comes from the room InputRoom
        // reckons, the smelter's other words from its fuel and what the player carries, the fermenter's
        // word from its own status.

        static class SmelterAdd
        {
            // An ore queue that is full and has no fuel to burn will not go down: it needs more fuel. The ore
            // input misses its requirements when the player carries nothing the smelter takes as ore. StatusOf
            // is not told which item the job feeds, so that is all the state tells: beside ore it takes, a wrong
            // item is still pressed (and refused with $msg_wrongitem), and with none, ore the player lacks reads
            // as missing requirements rather than out_of_items.
            internal static string StatusOf(Smelter smelter, ZDO zdo, bool fuel)
            {
                if (InputRoom(smelter, zdo, fuel ? "fuel" : "ore") <= 0)
                    return !fuel && smelter.m_fuelItem != null && zdo.GetFloat(ZDOVars.s_fuel, 0f) <= 0f ? "Need more fuel" : "Full";
                if (fuel) return null;
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                    if (TakesAsOre(smelter, Consume.PrefabName(item))) return null;
                return "Missing requirements";
            }
        }

        static class FermenterStation
        {
            internal static string StatusOf(Fermenter fermenter, ZDO zdo) =>
                FermenterGetStatus?.Invoke(fermenter, null)?.ToString();
        }

        static class CookingFuel
        {
            internal static string StatusOf(CookingStation station, ZDO zdo, bool fuel) =>
                InputRoom(station, zdo, "fuel") <= 0 ? "Full" : null;
        }

        static class FireFuel
        {
            internal static string StatusOf(Fireplace fire, ZDO zdo, bool fuel) =>
                InputRoom(fire, zdo, "fuel") <= 0 ? "Full" : null;
        }

        #endregion Station status words
    }
}
