/*
 * Turns the agent's current job into status and end text in the player's language, and drives a
 * build job frame by frame. Build hands a BuildJob to Begin and waits in Await, while each game
 * tick runs TickBuild, which moves job.Step through resolving, equipping, walking or resting,
 * aiming, checking the ghost and confirming the click. Each target gets a Result, and job.Index
 * moves on. Aiming writes shared static fields and requests a click. The Harmony prefixes on the
 * game's ghost update, snap search and PlacePiece write the pre-snap position and the final pose
 * back into shared fields, which the ghost check and the confirm step then read. FinishBuild
 * stores the stop reason and JSON body before Finish ends the job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    [HarmonyPatch]
    internal static partial class Actions
    {
        // What the current job is doing, in the player's language. Single
        // source for status and end messages so the two can use the same words.
        private static string Doing(Job job)
        {
            // A move that is replanning reports that first, ahead of the running or walking
            // wording; the distance is left off while it is NaN, which is how StartBuildWalk
            // creates its walks.
            if (job is MoveJob m)
            {
                if (m.ReplanReason != null)
                    return Lang.T("finding a new path to ", "buscando un nuevo camino a ") + MoveLabel(m);
                return (m.Player != null && m.Player.IsRunning() ? Lang.T("running to ", "corriendo hacia ") : Lang.T("walking to ", "caminando hacia "))
                    + MoveLabel(m) + (float.IsNaN(m.Distance) ? "" : ", " + I(m.Distance) + " m");
            }
            // Started plus one is the swing in progress, capped at Requested: with Requested 3,
            // Started 0 reads "1 of 3" and Started 3 stays at "3 of 3".
            if (job is SwingJob sw)
                return Lang.T("swinging ", "golpeando ") + Math.Min(sw.Started + 1, sw.Requested) + Of + sw.Requested;
            if (job is PlantJob pj)
            {
                // Until the plan exists there is no piece or target count to show.
                if (pj.Plan == null) return Lang.T("getting ready to plant", "preparándose para plantar");
                // Shown by the piece's localized name, falling back to the
                // plan's piece name when no localization is loaded.
                string what = Localization.instance != null ? Localization.instance.Localize(pj.Plan.Piece.m_name) : pj.Plan.PieceName;
                // The index is capped at the target count the same way, so a finished plan of 4
                // reads "4 of 4", not "5 of 4".
                int total = pj.Plan.Targets.Count;
                return Lang.T("planting ", "plantando ") + Math.Min(pj.Index + 1, total) + Of + total + " " + what;
            }
            if (job is TransferJob)
                return Lang.T("moving items between containers", "moviendo objetos entre contenedores");
            // Collecting shows no count; feeding shows presses done against the amount asked.
            if (job is StationJob st)
                return (st.Collect ? Lang.T("collecting from ", "recogiendo de ") : Lang.T("feeding ", "alimentando "))
                    + (st.Root != null ? Interaction.PrefabOf(st.Root) : Lang.T("a station", "una estación"))
                    + (st.Collect ? "" : ", " + st.Presses + Of + st.Amount);
            // The display name is preferred over the raw item; while a transfer is set it says the
            // item comes from a chest instead of giving the loaded count.
            if (job is LoadJob ld)
                return Lang.T("loading ", "cargando ") + (ld.ItemName ?? ld.Item)
                    + (ld.StationName != null ? Lang.T(" into the ", " en ") + ld.StationName + " " + ld.Input : "")
                    + (ld.Transfer != null ? Lang.T(", taking it from a chest", ", sacándolo de un cofre") : ", " + ld.Loaded + Lang.T(" loaded", " cargados"));
            // An index past the last plan, or no plans at all, falls back to the generic wording;
            // the "n of m" part appears only when there is more than one plan.
            if (job is StoreJob sj)
                return sj.Plans != null && sj.Index < sj.Plans.Count
                    ? Lang.T("storing ", "guardando ") + sj.Plans[sj.Index].Name + (sj.Plans.Count > 1 ? ", " + (sj.Index + 1) + Of + sj.Plans.Count : "")
                    : Lang.T("storing items", "guardando objetos");
            if (job is PieceJob pc)
                return (pc.Repair ? Lang.T("repairing ", "reparando ") : Lang.T("removing ", "quitando "))
                    + (pc.Root != null ? Interaction.PrefabOf(pc.Root) : Lang.T("a piece", "una pieza"));
            if (job is CraftJob cr)
                return (cr.Upgrade ? Lang.T("upgrading ", "mejorando ") : Lang.T("crafting ", "fabricando "))
                    + (cr.Recipe != null ? cr.Recipe.m_item.name : cr.Item)
                    + (cr.Upgrade ? "" : ", " + Math.Min(cr.Crafted + 1, cr.Count) + Of + cr.Count);
            // A dry run is worded as checking; with 5 targets and Index 5 it reads "5 of 5".
            if (job is BuildJob bj)
                return (bj.Request.DryRun ? Lang.T("checking ", "revisando ") : Lang.T("building ", "construyendo "))
                    + bj.Request.Piece + " " + Math.Min(bj.Index + 1, bj.Request.Targets.Count) + Of + bj.Request.Targets.Count;
            // Steps ordered before WaitStart count as still walking in, so this comparison depends
            // on the enum's order.
            if (job is PortalJob pt)
                return (pt.Step < PortalStep.WaitStart ? Lang.T("walking into portal ", "entrando al portal ") : Lang.T("travelling through portal ", "viajando por el portal ")) + pt.Tag;
            if (job is ControlJob cj)
            {
                // Primary and secondary attack share one wording; any action other than those and
                // block is returned as its raw action string, untranslated.
                if (cj.Action == "attack" || cj.Action == "secondary")
                    return Lang.T("holding the attack", "manteniendo el ataque");
                if (cj.Action == "block")
                    return Lang.T("blocking", "bloqueando");
                return cj.Action;
            }
            // An empty target list means the search has not found anything yet.
            if (job is HarvestJob hv)
                return hv.Targets.Count == 0
                    ? Lang.T("looking for things to harvest", "buscando qué cosechar")
                    : Lang.T("harvesting ", "cosechando ") + Math.Min(hv.Index + 1, hv.Targets.Count) + Of + hv.Targets.Count;
            // Any job type not matched above.
            return Lang.T("busy", "ocupado");
        }

        // Why the last job stopped, in the player's language.
        private static string Ended(Job job)
        {
            string why;
            // Known stop codes get fixed wording; any other non-null code goes through
            // Lang.Reason, and a null code reads as plain "stopped".
            switch (job.Stopped)
            {
                case "human_input": why = Lang.T("cancelled by you", "cancelado por ti"); break;
                case "cancelled": why = Lang.T("cancelled by the agent", "cancelado por el agente"); break;
                case "timeout": why = Lang.T("timed out", "se acabó el tiempo"); break;
                case "path_end": why = Lang.T("path ended short of the target", "el camino terminó antes del destino"); break;
                // The blocker name comes only from a MoveJob's path; for any other job the
                // expression is null, and string concatenation treats null as empty, so the text
                // ends after "blocked by ".
                case "blocked": why = Lang.T("blocked by ", "bloqueado por ") + ((job as MoveJob)?.Path?.Blocker?.Name); break;
                // Only a PlantJob's Error is read here; every other job type shows the unknown
                // wording.
                case "error": why = "error: " + ((job as PlantJob)?.Error ?? Lang.T("unknown", "desconocido")); break;
                default: why = job.Stopped != null ? Lang.Reason(job.Stopped) : Lang.T("stopped", "detenido"); break;
            }
            if (job is PlantJob p && p.Plan != null)
            {
                // Only targets whose Result is exactly "planted" count, so skipped or failed ones
                // lower the number.
                int ok = p.Plan.Targets.FindAll(x => x.Result == "planted").Count;
                why += ", " + ok + Of + p.Plan.Targets.Count + Lang.T(" planted", " plantadas");
            }
            return Lang.T("Agent: ", "Agente: ") + why;
        }

        private static string MoveLabel(MoveJob job)
        {
            // Without a label the target is shown as its rounded x and z; height is left out.
            return job.Label ?? (I(job.Target.x) + ", " + I(job.Target.z));
        }

        /// <summary>
        /// Whole-number text in the invariant culture, so 12.6 prints as "13" whatever the player's
        /// locale.
        /// </summary>
        private static string I(float v) => v.ToString("0", CultureInfo.InvariantCulture);

        // ------------------------------------------------------------ building --

        public static string Build(BuildRequest req)
        {
            // The request is kept whole on the job; TickBuild writes each target's Result and
            // detail back into its Targets list.
            BuildJob job = new BuildJob { Request = req };
            // A false from Begin means this job was not started and is reported as busy.
            if (!Begin(job)) return Json.Error("busy");
            // Await is given the same timeout the job measures itself against.
            if (!Await(job, req.TimeoutMs)) return Json.Error("timed out waiting for the game to tick");
            // No piece means ResolveBuild failed; an error at Index 0 means nothing was attempted,
            // so only the error is returned. An error after some targets falls through to the body
            // with the partial results.
            if (job.Piece == null || (job.Error != null && job.Index == 0)) return Json.Error(job.Error ?? job.Stopped);
            // FinishBuild stores the body whenever a piece was resolved; otherwise it is built
            // here.
            return job.Body ?? BuildJson(job, false);
        }

        /// <summary>
        /// One step of building. Every frame's work is one branch of a switch,
        /// so the vanilla placement state is touched in exactly one frame and
        /// another target cannot be picked up between its parts.
        /// </summary>
        private static void TickBuild(BuildJob job)
        {
            // The local player is read again every tick; once job.Player is pinned, a different
            // character ends the job.
            Player player = Player.m_localPlayer;
            if (player == null || (job.Player != null && job.Player != player))
            {
                FinishBuild(job, "not_in_game");
                return;
            }
            job.Player = player;
            if (player.IsDead())
            {
                FinishBuild(job, "dead");
                return;
            }
            // The job's own clock is compared directly with the request's timeout, so the limit
            // counts from when that clock started.
            long now = job.Clock.ElapsedMilliseconds;
            if (now > job.Request.TimeoutMs)
            {
                FinishBuild(job, "timeout");
                return;
            }
            List<BuildTarget> targets = job.Request.Targets;

            // Each case does one frame's work and then returns to wait for the next tick.
            switch (job.Step)
            {
                case PlantStep.Resolve:
                    // On success ResolveBuild has set job.Tool and job.Piece. On failure Finish is
                    // called directly instead of FinishBuild, so no body is stored and Build
                    // returns the error.
                    job.Error = ResolveBuild(job.Request.Piece, player, out job.Tool, out job.Piece);
                    if (job.Error != null)
                    {
                        Finish(job, "error");
                        return;
                    }
                    // Equipping is requested only when needed; the next step waits for the game to
                    // carry it out.
                    if (!player.IsItemEquiped(job.Tool)) player.EquipItem(job.Tool);
                    EnterBuild(job, PlantStep.Equip);
                    break;

                case PlantStep.Equip:
                    // The game may answer an equip request late, so it is
                    // given a few seconds before it counts as failed.
                    if (!player.IsItemEquiped(job.Tool) || !player.InPlaceMode())
                    {
                        // StepSinceMs was stamped by EnterBuild when this step began, so the 3000
                        // ms count from the equip request.
                        if (now - job.StepSinceMs > 3000)
                            FailBuild(job, "could not equip " + Consume.PrefabName(job.Tool));
                        break;
                    }
                    // A false from SetSelectedPiece is reported as the piece not being unlocked.
                    if (!player.SetSelectedPiece(job.Piece))
                    {
                        FailBuild(job, "'" + job.Piece.gameObject.name + "' is not unlocked for this character");
                        break;
                    }
                    EnterBuild(job, PlantStep.Next);
                    break;

                case PlantStep.Next:
                    // Every target has a Result once Index reaches the end of the list.
                    if (job.Index >= targets.Count)
                    {
                        FinishBuild(job, "completed");
                        break;
                    }
                    BuildTarget t0 = targets[job.Index];
                    // A negative AnchorSnap means no anchor was asked for; otherwise it must be a
                    // valid index, so a piece with 4 snap points allows 0 to 3.
                    if (t0.AnchorSnap >= 0)
                    {
                        int points = SnapPointCount(job.Piece);
                        if (t0.AnchorSnap >= points)
                        {
                            t0.Detail = job.Piece.gameObject.name + " has " + points + " snap points";
                            SkipBuild(job, "bad_anchor_snap");
                            break;
                        }
                    }
                    // Connecting to an existing piece: resolved only now, not
                    // when the cast was planned, because the piece can move
                    // between planning and its turn.
                    if (t0.TargetPiece.HasValue && !t0.TargetSnapPos.HasValue)
                    {
                        // Resolution sets TargetSnapPos and overwrites X, Y and Z with the snap
                        // point, so it runs once per target and the ground lookup below is then
                        // skipped.
                        string refusal = ResolveTargetSnap(t0);
                        if (refusal != null)
                        {
                            SkipBuild(job, refusal);
                            break;
                        }
                    }
                    // NaN Y means the target gave no height.
                    if (float.IsNaN(t0.Y))
                    {
                        // The ground height at the target, written back so a
                        // target that has to wait still places exactly where it
                        // was described.
                        if (!ZoneSystem.instance.GetGroundHeight(new Vector3(t0.X, 0f, t0.Z), out float ground))
                        {
                            SkipBuild(job, "no_ground");
                            break;
                        }
                        t0.Y = ground;
                    }
                    Vector3 point0 = new Vector3(t0.X, t0.Y, t0.Z);
                    // A Reach of zero means the point can be placed from here. A negative value on
                    // a dry run still goes to Aim, where the placement status reports it; every
                    // other case walks or, on a dry run, is skipped.
                    int reach0 = Reach(player, point0);
                    if (reach0 == 0 || (reach0 < 0 && job.Request.DryRun))
                    {
                        // dryRun never walks: a target out of reach is reported as
                        // such by the same placement-status query the real click
                        // would fail on, without moving the player.
                        EnterBuild(job, PlantStep.Aim);
                        break;
                    }
                    // Only a positive Reach gets here on a dry run, because a negative one was
                    // sent to Aim above.
                    if (job.Request.DryRun)
                    {
                        t0.Detail = "dryRun does not walk; out of placement reach from where the player stands";
                        SkipBuild(job, "out_of_reach");
                        break;
                    }
                    // The raised-floor height, or NaN, decides whether the walk may follow a full
                    // path onto that level.
                    StartBuildWalk(job, player, t0, point0, ElevatedFloorY(player, point0), now);
                    break;

                case PlantStep.Walk:
                    // The nested MoveJob is driven inside this job's tick; a null Stopped means it
                    // is still walking.
                    TickMove(job.Walk);
                    string walkStop = job.Walk.Stopped;
                    if (walkStop == null) break;
                    // Cleared first so that a retry below can start a new walk.
                    job.Walk = null;
                    // Only these two stops end the whole build; any other stop is judged by
                    // whether the player ended up in reach.
                    if (walkStop == "dead" || walkStop == "not_in_game")
                    {
                        FinishBuild(job, walkStop);
                        break;
                    }
                    BuildTarget tw = targets[job.Index];
                    Vector3 pointw = new Vector3(tw.X, tw.Y, tw.Z);
                    // Reach is checked again whatever the walk's stop reason, so a walk that timed
                    // out but ended within reach still goes on to aim.
                    if (Reach(player, pointw) == 0)
                    {
                        EnterBuild(job, PlantStep.Aim);
                        break;
                    }
                    // A walk to a raised floor that ended out of reach is tried
                    // once more as a plain walk.
                    if (job.LevelWalk)
                    {
                        // StartBuildWalk sets LevelWalk only when it is given a floor height, and
                        // NaN is passed here, so this retry happens at most once per target.
                        StartBuildWalk(job, player, tw, pointw, float.NaN, now);
                        break;
                    }
                    // The walk's stop code is kept as the detail of the unreachable result.
                    tw.Detail = "walk " + walkStop;
                    SkipBuild(job, "unreachable");
                    // After three unreachable targets in a row the build stops.
                    if (++job.Unreachable >= 3) FinishBuild(job, "stuck");
                    break;

                case PlantStep.Rest:
                    // Time in Rest is added up from RestTickMs, which Aim seeds with the moment
                    // Rest began.
                    job.StaminaWaitedMs += now - job.RestTickMs;
                    job.RestTickMs = now;
                    // This is the same stamina threshold Aim checks, so leaving Rest never bounces
                    // straight back into it.
                    if (player.HaveStamina(job.Tool.m_shared.m_attack.m_attackStamina))
                    {
                        EnterBuild(job, PlantStep.Aim);
                        break;
                    }
                    // Stamina that has not risen for fifteen seconds is not
                    // going to refill by waiting longer.
                    if (player.GetStamina() > job.RestStamina + 0.001f)
                    {
                        job.RestStamina = player.GetStamina();
                        job.RestRiseMs = now;
                    }
                    else if (now - job.RestRiseMs > 15000)
                    {
                        FinishBuild(job, "no_stamina");
                    }
                    break;

                case PlantStep.Aim:
                    {
                        ItemDrop.ItemData tool = job.Tool;
                        // If the tool was unequipped or place mode was left between targets, the
                        // build ends with an error instead of equipping again.
                        if (!player.IsItemEquiped(tool) || !player.InPlaceMode())
                        {
                            FailBuild(job, "the build tool was unequipped");
                            break;
                        }
                        // Checked on every target, against the equipped tool,
                        // since a broken tool never places anything.
                        if (tool.m_shared.m_useDurability && tool.m_durability <= 0)
                        {
                            FinishBuild(job, "tool_broken");
                            break;
                        }
                        // A dry run skips the material and stamina checks because it never clicks;
                        // the no-cost cheat also skips the material check.
                        if (!job.Request.DryRun && !player.NoCostCheat()
                            && !player.HaveRequirements(job.Piece, Player.RequirementMode.CanBuild))
                        {
                            FinishBuild(job, "out_of_materials");
                            break;
                        }
                        // Each placement costs the tool's attack stamina.
                        if (!job.Request.DryRun && !player.HaveStamina(tool.m_shared.m_attack.m_attackStamina))
                        {
                            EnterBuild(job, PlantStep.Rest);
                            // Both clocks start at the moment Rest began, so the 15-second stall
                            // window counts from there.
                            job.RestTickMs = job.RestRiseMs = job.StepSinceMs;
                            job.RestStamina = player.GetStamina();
                            break;
                        }
                        // The piece is selected again if the game now has a different one
                        // selected, compared by object name.
                        if (player.GetSelectedPiece() == null ||
                            player.GetSelectedPiece().gameObject.name != job.Piece.gameObject.name)
                            player.SetSelectedPiece(job.Piece);
                        BuildTarget t = targets[job.Index];

                        // Rotation is an index of steps of the game's rotation
                        // angle, wrapped to 16 values.
                        float degrees = PlaceRotationDegreesRef.Invoke(player);
                        // With 22.5-degree steps, 100 degrees gives 4.44 and rounds to step 4; -45
                        // degrees gives -2, and (-2 % 16 + 16) % 16 gives 14, so negative angles
                        // wrap into 0 to 15.
                        PlaceRotationRef.Invoke(player) =
                            ((int)Math.Round(t.Rotation / degrees) % 16 + 16) % 16;
                        Vector3 aim = new Vector3(t.X, t.Y, t.Z);
                        // These static fields carry the target to the hooks that run inside the
                        // game's placement update; the PlacePiece prefix records a pose only while
                        // _hasAim is set.
                        _aim = aim;
                        // Straight down unless the target names a facing.
                        _aimDir = float.IsNaN(t.Face) ? Vector3.down : Quaternion.Euler(0f, t.Face, 0f) * Vector3.forward;
                        _hasAim = true;
                        _noSnap = job.Request.NoSnap;
                        _yaw = t.Yaw;
                        _anchorSnap = t.AnchorSnap;
                        _hasSnapTarget = t.TargetSnapPos.HasValue;
                        // The snap centre is the target piece's position when one was named,
                        // otherwise the aim point; the piece reference is passed only once its
                        // snap point has been resolved.
                        _snapTargetCenter = t.TargetPiece ?? aim;
                        _snapTargetPiece = t.TargetSnapPos.HasValue ? t.TargetPieceRef : null;

                        // The frame is recorded so AwaitGhost can wait for the ghost to follow the
                        // new aim.
                        LookToward(player, aim, true);
                        job.AimFrame = Time.frameCount;
                        EnterBuild(job, PlantStep.AwaitGhost);
                        break;
                    }

                case PlantStep.AwaitGhost:
                    // Two frames give the game's ghost update time to run with the new aim.
                    if (Time.frameCount < job.AimFrame + 2) break;
                    // A real click also waits until the player's m_placeDelay plus 0.05 s has
                    // passed since the last tool use; a dry run never clicks, so it does not wait.
                    if (!job.Request.DryRun && Time.time - LastToolUseTimeRef.Invoke(player) <= player.m_placeDelay + 0.05f) break;
                    BuildTarget t1 = targets[job.Index];
                    GameObject ghost = PlacementGhostRef.Invoke(player);
                    if (ghost != null)
                    {
                        // The ghost pose is recorded for the report even when the target is
                        // skipped below.
                        t1.Ghost = ghost.transform.position;
                        t1.GhostYaw = ghost.transform.rotation.eulerAngles.y;
                    }
                    // An invalid placement is reported by its status name before the missing-ghost
                    // case is checked.
                    Player.PlacementStatus status = PlacementStatusRef.Invoke(player);
                    if (status != Player.PlacementStatus.Valid)
                    {
                        SkipBuild(job, StatusName(status));
                        break;
                    }
                    if (ghost == null)
                    {
                        SkipBuild(job, "no_ghost");
                        break;
                    }
                    // Where the ghost stands now, after the game's snapping.
                    Vector3 ghostPos = ghost.transform.position;
                    // How far the game's snapping moved the ghost, with a small
                    // relative floor so float rounding does not count as a move.
                    float moved = _preSnapSet ? Vector3.Distance(ghostPos, _preSnap) : 0f;
                    // With the ghost at x = 5000 this allows about 0.0024 m; near the origin the
                    // 1e-4 m minimum applies.
                    float rounding = Mathf.Max(1e-4f, 4.7683716e-07f * Mathf.Max(Mathf.Abs(ghostPos.x),
                        Mathf.Max(Mathf.Abs(ghostPos.y), Mathf.Abs(ghostPos.z))));
                    // With an anchor, the named snap point of the ghost is measured instead of its
                    // origin; an index past the list leaves the origin in place.
                    if (t1.AnchorSnap >= 0)
                    {
                        // The named snap point of the ghost, as it stands now.
                        List<Transform> snaps = new List<Transform>();
                        ghost.GetComponent<Piece>().GetSnapPoints(snaps);
                        if (t1.AnchorSnap < snaps.Count) ghostPos = snaps[t1.AnchorSnap].position;
                        t1.Anchor = ghostPos;
                    }
                    if (t1.TargetSnapPos.HasValue)
                    {
                        // The distance is three-dimensional, measured to the offset aim point when
                        // there is one and otherwise to the target snap point itself.
                        float off = Vector3.Distance(ghostPos, t1.TargetPoint ?? t1.TargetSnapPos.Value);
                        if (off > TargetSnapTolerance)
                        {
                            t1.Detail = "anchor " + off.ToString("0.###", CultureInfo.InvariantCulture) + " m from the target snap point";
                            SkipBuild(job, "target_snap_missed");
                            break;
                        }
                    }
                    else
                    {
                        // Only horizontal distance counts here: with the target at (10, 0, 10) and
                        // the ghost at (10.3, 2, 10), the off-distance is 0.3 m.
                        if (new Vector2(ghostPos.x - t1.X, ghostPos.z - t1.Z).magnitude > job.Request.SnapTolerance)
                        {
                            SkipBuild(job, "snapped_away");
                            break;
                        }
                        // moved stays 0 when no pre-snap position was recorded that frame, so this
                        // test only applies when the game's snapping actually ran.
                        if (moved > job.Request.SnapTolerance + rounding)
                        {
                            t1.Detail = "the game's snapping moved the ghost " + moved.ToString("0.###", CultureInfo.InvariantCulture) + " m";
                            SkipBuild(job, "snapped_away");
                            break;
                        }
                    }
                    // A dry run records "ok" for a target that would place, without clicking.
                    if (job.Request.DryRun)
                    {
                        SkipBuild(job, "ok");
                        break;
                    }
                    // The baseline tool-use time; Confirm treats a later value as proof that the
                    // piece was placed.
                    job.ToolUseBefore = LastToolUseTimeRef.Invoke(player);
                    job.Attempts++;
                    // _pendingClick requests a click. Confirm reads _clickConsumed to tell whether
                    // the click was taken up, and the PlacePiece prefix records a pose only once
                    // it has been.
                    _placedSet = false;
                    _pendingClick = true;
                    _clickConsumed = false;
                    EnterBuild(job, PlantStep.Confirm);
                    break;

                case PlantStep.Confirm:
                    BuildTarget tw2 = targets[job.Index];
                    // The use happened: the piece exists and the tool animates.
                    if (LastToolUseTimeRef.Invoke(player) > job.ToolUseBefore)
                    {
                        tw2.Result = "placed";
                        // Recorded by the PlacePiece Prefix, so the placed pose
                        // is the one the game used, snapping included.
                        if (_placedSet)
                        {
                            tw2.Placed = _placedPos;
                            tw2.PlacedYaw = _placedRot.eulerAngles.y;
                        }
                        // On success the next target starts with fresh attempt and unreachable
                        // counts.
                        job.Index++;
                        job.Attempts = 0;
                        job.Unreachable = 0;
                        EnterBuild(job, PlantStep.Next);
                        break;
                    }
                    // Measured from entering Confirm, or from re-entering it after a retry.
                    long waited = now - job.StepSinceMs;
                    if (!_clickConsumed)
                    {
                        // The click was never taken up by the game.
                        if (waited > 2000)
                            FinishBuild(job, "input_blocked");
                        break;
                    }
                    // Once the click was taken, the piece has 1.5 s to appear. Attempts counts
                    // clicks, so the first miss (Attempts 1) goes back to AwaitGhost and the
                    // second (Attempts 2) is skipped.
                    if (waited <= 1500) break;
                    if (job.Attempts < 2)
                    {
                        EnterBuild(job, PlantStep.AwaitGhost);
                        break;
                    }
                    // The current placement status is kept as the reason the click did not place.
                    tw2.Detail = StatusName(PlacementStatusRef.Invoke(player));
                    SkipBuild(job, "not_placed");
                    break;
            }
        }

        /// <summary>
        /// Resolves the tool and the piece by prefab name from every carried
        /// item that has build pieces, preferring an equipped tool. On failure
        /// lists what the carried tools offer, so one casing miss does not end
        /// a session. Planting.Resolve finds its seed piece the same way.
        /// </summary>
        internal static string ResolveBuild(string want, Player p, out ItemDrop.ItemData found, out Piece foundPiece)
        {
            // The requested name is matched to prefab names without regard to case.
            found = null;
            foundPiece = null;
            // Ordinal sorting removes names that appear on more than one tool and keeps the
            // suggestion lists in a stable order.
            SortedSet<string> carried = new SortedSet<string>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData tool in p.GetInventory().GetAllItems())
            {
                PieceTable table = tool.m_shared.m_buildPieces;
                if (table == null) continue;
                foreach (GameObject go in table.m_pieces)
                {
                    if (go == null) continue;
                    carried.Add(go.name);
                    if (!string.Equals(go.name, want, StringComparison.OrdinalIgnoreCase)) continue;
                    Piece piece = go.GetComponent<Piece>();
                    if (piece == null) continue;
                    // The first match is kept unless a later one is on an equipped tool; once an
                    // equipped match is held, later unequipped matches do not replace it.
                    if (found == null || p.IsItemEquiped(tool))
                    {
                        found = tool;
                        foundPiece = piece;
                    }
                }
            }
            if (foundPiece != null) return null;
            // An empty set means no carried item has a piece table.
            if (carried.Count == 0)
                return "no carried tool builds anything (carry a hammer, hoe or cultivator)";
            List<string> match = new List<string>();
            // Suggestions are the carried names that contain the request as a substring, at most
            // 60 of them.
            foreach (string name in carried)
                if (name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0 && match.Count < 60) match.Add(name);
            // With no substring match, the first 40 names in sorted order are listed as examples.
            return match.Count > 0
                ? "unknown piece '" + want + "'; did you mean: " + string.Join(", ", match)
                : "unknown piece '" + want + "' (" + carried.Count + " pieces on the carried tools, e.g. "
                  + string.Join(", ", new List<string>(carried).GetRange(0, Math.Min(40, carried.Count))) + ")";
        }

        /// <summary>
        /// How many snap points the piece about to be placed has: the set a
        /// pick can ask for by index.
        /// </summary>
        private static int SnapPointCount(Piece piece)
        {
            // The snap points are collected into a new list each time, and only the count is kept.
            List<Transform> points = new List<Transform>();
            piece.GetSnapPoints(points);
            return points.Count;
        }

        /// <summary>
        /// The world position of the snap point a pick asked to connect to, on
        /// the piece named by id or else the piece closest to where it was
        /// aimed. Resolved when the target's turn comes, so the piece is where
        /// it is now. Returns null on success, otherwise the refusal, with
        /// Detail describing it.
        /// </summary>
        private static string ResolveTargetSnap(BuildTarget t)
        {
            Piece target = null;
            // An id must be two integers joined by one colon, for example "12345:67", which
            // becomes ZDOID(12345, 67).
            if (t.TargetId != null)
            {
                // Named by id: the same string an inspection returned.
                string[] v = t.TargetId.Split(':');
                if (v.Length != 2 || !long.TryParse(v[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                    || !uint.TryParse(v[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint local))
                {
                    t.Detail = t.TargetId + " is not a piece id (\"<userID>:<id>\", as inspect_pieces returns)";
                    return "no_target_piece";
                }
                // With no ZNetScene, or no instance for that id, the target is reported as
                // missing.
                GameObject o = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(new ZDOID(user, local)) : null;
                target = o != null ? o.GetComponent<Piece>() : null;
                if (target == null)
                {
                    t.Detail = "no loaded piece with id " + t.TargetId;
                    return "no_target_piece";
                }
            }
            else
            {
                // Without an id, the piece whose origin lies closest to the given position, within
                // 0.3 m, is used.
                List<Piece> near = new List<Piece>();
                Piece.GetAllPiecesInRadius(t.TargetPiece.Value, 0.3f, near);
                float best = float.MaxValue;
                foreach (Piece p in near)
                {
                    if (p == null) continue;
                    float d = Vector3.Distance(p.transform.position, t.TargetPiece.Value);
                    if (d < best) { best = d; target = p; }
                }
                if (target == null)
                {
                    t.Detail = "no piece within " + N(0.3f) + " m of the targetSnap position";
                    return "no_target_piece";
                }
            }
            // The resolved piece is recorded, and TargetPiece is overwritten with its current
            // position, so later steps use where it stands now.
            t.TargetPieceRef = target;
            t.TargetPieceId = Interaction.IdOf(target.gameObject);
            t.TargetPieceName = Utils.GetPrefabName(target.gameObject);
            t.TargetPiece = target.transform.position;
            List<Transform> points = new List<Transform>();
            target.GetSnapPoints(points);
            // The requested snap index must be below the piece's snap point count.
            if (t.TargetSnap >= points.Count)
            {
                t.Detail = t.TargetPieceName + " has " + points.Count + " snap points";
                return "bad_target_snap";
            }
            Transform snap = points[t.TargetSnap];
            t.TargetSnapName = snap.name;
            t.TargetSnapPos = snap.position;
            // The point the cast lands on is the target snap point shifted by
            // the requested offset, if any.
            Vector3 aimed = snap.position + (t.TargetOffset ?? Vector3.zero);
            // Overwriting X, Y and Z means Next skips the ground lookup, since Y is no longer NaN,
            // and reach and walking both work from the snap point.
            t.TargetPoint = aimed;
            t.X = aimed.x; t.Y = aimed.y; t.Z = aimed.z;
            return null;
        }

        /// <summary>
        /// The height of a piece floor found below the target that stands more
        /// than a metre above the terrain, or NaN when the spot is ordinary
        /// ground or the player is indoors.
        /// </summary>
        internal static float ElevatedFloorY(Player p, Vector3 target)
        {
            // Indoors never counts as a raised floor.
            if (p.InInterior()) return float.NaN;
            if (!ZoneSystem.instance.GetGroundHeight(target, out float ground)) return float.NaN;
            const float castDepth = 6.5f;
            // The ray starts half a metre above the target and searches 6.5 m down on the piece
            // layer, ignoring triggers. With ground at 30, a hit at 33 returns 33, while a hit at
            // 30.5 is too low and gives NaN.
            if (Physics.Raycast(target + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, castDepth,
                    LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)
                && hit.point.y > ground + 1f)
                return hit.point.y;
            return float.NaN;
        }

        /// <summary>
        /// Starts the walk toward a target: straight to it when reach says it
        /// is too close, otherwise to a spot two metres short of it on the
        /// player's side. When the target sits on a raised floor and the
        /// budget allows, the walk follows a full path onto that level.
        /// </summary>
        private static void StartBuildWalk(BuildJob job, Player p, BuildTarget t, Vector3 target, float floorY, long now)
        {
            // The time left, minus 3 s and the 15 s plain-walk timeout: with a 60000 ms timeout at
            // 20000 ms elapsed, the budget is 22000 ms.
            long budget = job.Request.TimeoutMs - now - 3000 - 15000;
            Vector3 here = p.transform.position;
            Vector3 spot;
            float tolerance;
            if (Reach(p, target) > 0)
            {
                spot = target;
                tolerance = 2f;
            }
            else
            {
                // Flat direction from the target toward the player, so the stop spot lies on the
                // player's side.
                Vector3 outward = new Vector3(here.x - t.X, 0, here.z - t.Z);
                // When the player stands on the target, the spot is placed behind the player's
                // facing instead.
                if (outward.sqrMagnitude < 1e-4f) outward = -p.transform.forward;
                spot = target + outward.normalized * 2f;
                tolerance = 0.3f;
            }
            // Only x and z are set on the walk target, and the walk never runs.
            job.Walk = new MoveJob
            {
                Target = new Vector3(spot.x, 0, spot.z),
                StopDistance = tolerance,
                Run = false,
                TimeoutMs = 15000,
                Distance = float.NaN,
            };
            job.LevelWalk = false;
            // A level walk needs a floor height, at least 5 s of budget, and a Query that returns
            // null with a Full path. Its timeout is the budget capped at 30 s, so the example
            // budget of 22000 ms gives a 22000 ms walk.
            if (!float.IsNaN(floorY) && budget >= 5000
                && Navigation.Query(spot.x, floorY, spot.z, Pathfinding.AgentType.Humanoid, out Navigation.PathResult lp, true) == null
                && lp.Full)
            {
                job.Walk.Waypoints = lp.Waypoints;
                job.Walk.Path = lp;
                job.Walk.Levels = true;
                job.Walk.TimeoutMs = (int)Math.Min(LevelWalkTimeoutMs, budget);
                job.LevelWalk = true;
            }
            // Stamping the step start gives the walk its own start time in the job's timers.
            EnterBuild(job, PlantStep.Walk);
        }

        // Each ghost update starts with no pre-snap position recorded.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void Player_UpdatePlacementGhost_SnapPrefix()
        {
            // If the snap search does not run during an update, the flag stays clear and
            // AwaitGhost reads the movement as zero.
            _preSnapSet = false;
        }

        // Where the ghost stood right before the game's snapping ran.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
        private static void Player_FindClosestSnapPoints_Prefix(Player __instance, Transform ghost)
        {
            // Only the local player's ghost is recorded.
            if (__instance != Player.m_localPlayer || ghost == null) return;
            _preSnap = ghost.position;
            _preSnapSet = true;
        }

        // The pose the game places the piece at, for a click this interface made.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static void Player_PlacePiece_Prefix(Player __instance, Vector3 pos, Quaternion rot)
        {
            // The pose is recorded only during the game's placement update, for the local player,
            // and is read under the Gate lock.
            if (!_inUpdatePlacement || __instance != Player.m_localPlayer) return;
            lock (Gate)
            {
                // A pose is kept only while an aim is active and this interface's click has been
                // taken up, so other placements leave _placedSet false.
                if (!_hasAim || !_clickConsumed) return;
                _placedPos = pos;
                _placedRot = rot;
                _placedSet = true;
            }
        }

        /// <summary>
        /// Every step timer, including the equip wait, the rest window and the confirm wait,
        /// measures from the StepSinceMs stamped here.
        /// </summary>
        private static void EnterBuild(BuildJob job, PlantStep step)
        {
            job.Step = step;
            job.StepSinceMs = job.Clock.ElapsedMilliseconds;
        }

        /// <summary>
        /// The current target gets the result and the job moves on; the unreachable counter is left
        /// as it is.
        /// </summary>
        private static void SkipBuild(BuildJob job, string result)
        {
            job.Request.Targets[job.Index].Result = result;
            job.Index++;
            job.Attempts = 0;
            EnterBuild(job, PlantStep.Next);
        }

        /// <summary>
        /// The error text stays on the job, where Build returns it alone when nothing was
        /// attempted.
        /// </summary>
        private static void FailBuild(BuildJob job, string error)
        {
            job.Error = error;
            FinishBuild(job, "error");
        }

        /// <summary>
        /// The body is built before Finish, and only when a piece was resolved, so Build can return
        /// the per-target results after any stop.
        /// </summary>
        private static void FinishBuild(BuildJob job, string reason)
        {
            job.Stopped = reason;
            if (job.Piece != null)
                job.Body = BuildJson(job, true);
            Finish(job, reason);
        }
    }
}
