/*
 * Drives three jobs for the local player, each advanced by repeated Tick calls that take one step
 * at a time and end through Finish with a stop reason: planting through the game's placement
 * ghost, walking through a linked portal, and loading a station from nearby chests. Planting works
 * through shared state (_aim, _hasAim, _yaw, _anchorSnap, _noSnap, _pendingClick, _clickConsumed)
 * that the Harmony patches on Player and ZInput read under Gate while the game updates its ghost
 * and placement; ClearPlacementHooks resets all of it. Portal use and station loading hand walking,
 * item transfers and feeding to sub-jobs (MoveJob, TransferJob, StationJob). They tick these
 * themselves and read the outcome from each sub-job's Stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP {
  internal static partial class Actions {
    // -- Aimed placement -------------------------------------------------------------------------
    //
    // The game aims the placement ghost from the camera. While a plant target is set, PieceRayTest is
    // answered here from a short ray down through the aim point, UpdatePlacementGhost runs with the
    // requested yaw and snap point and gets the player's own back afterwards, and one "Attack" press
    // is handed to UpdatePlacement so the game places the piece through its own checks.
    // ---------------------------------------------------------------------------------------------

    /// <summary>
    /// Plants the plan's targets one at a time: walk into reach, aim, wait for the ghost, click, and read
    /// back from the tool's last-use time whether the game placed the piece.
    /// </summary>
    private static void TickPlant(PlantJob job) {
      var p = Player.m_localPlayer;
      // The first tick stores the player; if the local player later differs, for example after a
      // character change, the job ends as not_in_game rather than planting with another character.
      if (p == null || job.Player != null && job.Player != p) { Finish(job, "not_in_game"); return; }
      job.Player = p;
      if (p.IsDead()) { Finish(job, "dead"); return; }
      var now = job.Clock.ElapsedMilliseconds;
      // TimeoutMs is compared with the time since the job began, so it limits the whole plan, not
      // one step.
      if (now > job.TimeoutMs) { Finish(job, "timeout"); return; }

      switch (job.Step) {
        case PlantStep.Resolve:
          // Resolve fills job.Plan; a non-null return is the error message and ends the job before
          // anything is equipped.
          job.Error = Planting.Resolve(p, job.Request, out job.Plan);
          if (job.Error != null) { Finish(job, "error"); return; }
          if (!p.IsItemEquiped(job.Plan.Tool)) p.EquipItem(job.Plan.Tool, true);
          Enter(job, PlantStep.Equip);
          break;
        case PlantStep.Equip:
          // Equipping and entering place mode can take several frames, so this step polls, and
          // gives up 3000 ms after the step was entered.
          if (!p.IsItemEquiped(job.Plan.Tool) || !p.InPlaceMode()) {
            if (now - job.StepSinceMs > 3000) FinishWithError(job, "could not equip the planting tool");
            break;
          }
          if (!p.SetSelectedPiece(job.Plan.Piece)) {
            FinishWithError(job, "'" + job.Plan.Piece.gameObject.name + "' is not unlocked for this character");
            break;
          }
          Enter(job, PlantStep.Next);
          break;
        case PlantStep.Next: {
          // Targets are taken in order; one that already has a Result, whether planted or skipped,
          // is passed over, so coming back here after Skip or a success moves on to the next.
          if (job.Index >= job.Plan.Targets.Count) { Finish(job, "completed"); break; }
          var target = job.Plan.Targets[job.Index];
          if (target.Result != null) { job.Index++; break; }
          // A refusal from Check skips the target without walking; Check may also fill
          // target.Detail.
          var refusal = Planting.Check(job.Plan, target, out target.Detail);
          if (refusal != null) { Skip(job, refusal); break; }
          var at = new Vector3(target.X, target.Y, target.Z);
          // Reach decides: 0 means aim from here, 1 means walk toward the target and stop 2 m
          // short, -1 means back away from it.
          var reach = Reach(p, at);
          if (reach == 0) { Enter(job, PlantStep.Aim); break; }
          var pos = p.transform.position;
          Vector3 stand;
          float stop;
          if (reach > 0) {
            stand = at;
            stop = 2f;
          } else {
            // Too close: step back from the target, away from where we stand.
            var away = new Vector3(pos.x - target.X, 0f, pos.z - target.Z);
            // When the player stands right over the target the horizontal offset is near zero, so
            // the player backs off the way they face. Example: player at x 10, z 10 and target at
            // x 10.5, z 10 give away (-0.5, 0, 0), so the stand point is x 8.5, z 10.
            if (away.sqrMagnitude < 0.0001f) away = -p.transform.forward;
            stand = at + away.normalized * 2f;
            stop = 0.3f;
          }
          // Only the horizontal stand point goes to the walk; its height is set to 0.
          job.Walk = new MoveJob { Target = new Vector3(stand.x, 0f, stand.z), StopDistance = stop, Run = false, TimeoutMs = 15000, Distance = float.NaN };
          Enter(job, PlantStep.Walk);
          break;
        }
        case PlantStep.Walk: {
          TickMove(job.Walk);
          var why = job.Walk.Stopped;
          // Stopped stays null while the walk is still under way; any other value is the walk's
          // end reason.
          if (why == null) break;
          job.Walk = null;
          if (why == "dead" || why == "not_in_game") { Finish(job, why); break; }
          var target = job.Plan.Targets[job.Index];
          // Whatever reason the walk ended with, reach is checked again, and a target in reach is
          // still aimed at.
          if (Reach(p, new Vector3(target.X, target.Y, target.Z)) == 0) { Enter(job, PlantStep.Aim); break; }
          target.Detail = "walk " + why;
          Skip(job, "unreachable");
          // Skip does not reset Unreachable; only a planted target does, so three unreachable
          // targets since the last success end the whole job as stuck.
          if (++job.Unreachable >= 3) Finish(job, "stuck");
          break;
        }
        case PlantStep.Rest:
          // Resting waits until stamina is back to at least half of the maximum, for at most 20 s
          // from entering Rest.
          if (p.GetStamina() >= p.GetMaxStamina() * 0.5f) { Enter(job, PlantStep.Aim); break; }
          if (now - job.StepSinceMs > 20000) Finish(job, "no_stamina");
          break;
        case PlantStep.Aim: {
          var tool = job.Plan.Tool;
          if (!p.IsItemEquiped(tool) || !p.InPlaceMode()) { FinishWithError(job, "the planting tool was unequipped"); break; }
          // Checked again before every attempt, since durability, seeds and stamina all fall as
          // pieces are placed.
          if (tool.m_shared.m_useDurability && tool.m_durability <= 0f) { Finish(job, "tool_broken"); break; }
          if (!p.NoCostCheat() && !p.HaveRequirements(job.Plan.Piece, Player.RequirementMode.CanBuild)) {
            Finish(job, "out_of_seeds");
            break;
          }
          // Too little stamina for one tool use leads to resting rather than failing.
          if (!p.HaveStamina(tool.m_shared.m_attack.m_attackStamina)) { Enter(job, PlantStep.Rest); break; }
          var selected = p.GetSelectedPiece();
          // The selection is compared by object name and set again if anything changed it since
          // Equip.
          if (selected == null || selected.gameObject.name != job.Plan.Piece.gameObject.name) {
            p.SetSelectedPiece(job.Plan.Piece);
          }
          var target = job.Plan.Targets[job.Index];
          var at = new Vector3(target.X, target.Y, target.Z);
          // From here the PieceRayTest prefix computes the ghost from this point instead of from
          // the camera.
          _aim = at;
          _hasAim = true;
          LookToward(p, at, true);
          // The frame is recorded so AwaitGhost waits at least two frames before reading the
          // ghost.
          job.AimFrame = Time.frameCount;
          Enter(job, PlantStep.AwaitGhost);
          break;
        }
        case PlantStep.AwaitGhost: {
          // Give the ghost a couple of frames to follow the aim, and the tool its placement delay.
          if (Time.frameCount < job.AimFrame + 2) break;
          // The click must come after the tool's placement delay has passed, plus 0.05 s.
          if (Time.time - LastToolUseTimeRef.Invoke(p) <= p.m_placeDelay + 0.05f) break;
          var target = job.Plan.Targets[job.Index];
          var status = PlacementStatusRef.Invoke(p);
          // Any status but Valid skips the target, with the status turned into a result name.
          if (status != Player.PlacementStatus.Valid) { Skip(job, StatusName(status)); break; }
          var ghost = PlacementGhostRef.Invoke(p);
          if (ghost == null) { Skip(job, "no_ghost"); break; }
          var ghostPos = ghost.transform.position;
          // A ghost more than 0.25 m from the target on the ground plane was moved by snapping;
          // its x,z go into Detail. Example: a ghost 0.3 m east of the target is skipped.
          if (new Vector2(ghostPos.x - target.X, ghostPos.z - target.Z).magnitude > 0.25f) {
            target.Detail = Planting.N(ghostPos.x) + "," + Planting.N(ghostPos.z);
            Skip(job, "snapped_away");
            break;
          }
          // Confirm compares the tool's last-use time against this value to tell whether the click
          // placed anything.
          job.ToolUseBefore = LastToolUseTimeRef.Invoke(p);
          job.Attempts++;
          // The GetButtonDown postfix hands this press to the next UpdatePlacement and sets
          // _clickConsumed.
          _pendingClick = true;
          _clickConsumed = false;
          Enter(job, PlantStep.Confirm);
          break;
        }
        case PlantStep.Confirm: {
          var target = job.Plan.Targets[job.Index];
          // A placed piece uses the tool, which moves its last-use time forward.
          if (LastToolUseTimeRef.Invoke(p) > job.ToolUseBefore) {
            // Success resets both the retry count and the unreachable count.
            target.Result = "planted";
            job.Index++;
            job.Attempts = 0;
            job.Unreachable = 0;
            Enter(job, PlantStep.Next);
            break;
          }
          var waited = now - job.StepSinceMs;
          if (!_clickConsumed) {
            // If the game never asked for the press within 2 s, no later target would get one
            // either, so the whole job ends.
            if (waited > 2000) Finish(job, "input_blocked");
            break;
          }
          // After the press is taken, the last-use time gets 1.5 s to move. The first miss goes
          // back to AwaitGhost for a second try; after the second miss the target is skipped.
          if (waited <= 1500) break;
          if (job.Attempts < 2) { Enter(job, PlantStep.AwaitGhost); break; }
          Skip(job, "not_placed");
          // Skip has already moved Index on, but target still points to the same entry, so the
          // current placement status lands on it.
          target.Detail = StatusName(PlacementStatusRef.Invoke(p));
          break;
        }
      }
    }

    /// <summary>
    /// Every step's wait is measured from StepSinceMs, so each change of step starts its time limit
    /// again.
    /// </summary>
    private static void Enter(PlantJob job, PlantStep step) {
      job.Step = step;
      job.StepSinceMs = job.Clock.ElapsedMilliseconds;
    }

    /// <summary>
    /// Records the result on the current target and returns to Next; Unreachable is kept.
    /// </summary>
    private static void Skip(PlantJob job, string result) {
      job.Plan.Targets[job.Index].Result = result;
      job.Index++;
      job.Attempts = 0;
      Enter(job, PlantStep.Next);
    }

    private static void FinishWithError(PlantJob job, string error) {
      job.Error = error;
      Finish(job, "error");
    }

    /// <summary>-1 when standing on the target, 0 when it is within placing reach, 1 when too far.</summary>
    private static int Reach(Player p, Vector3 target) {
      var pos = p.transform.position;
      // Closer than PlantMinStandOff on the ground plane counts as standing on the target.
      if (new Vector2(pos.x - target.x, pos.z - target.z).magnitude < PlantMinStandOff) return -1;
      var eye = p.m_eye != null ? p.m_eye.position : pos;
      // Distance is measured from the eye, or the feet when there is no eye, with a 0.5 m margin:
      // with a max place distance of 8 the target must be under 7.5 m away.
      return Vector3.Distance(eye, target) < p.m_maxPlaceDistance - 0.5f ? 0 : 1;
    }

    /// <summary>
    /// Maps placement statuses to result names; any other status returns invalid_placement:
    /// followed by its enum name.
    /// </summary>
    private static string StatusName(Player.PlacementStatus s) {
      switch (s) {
        case Player.PlacementStatus.NeedCultivated: return "not_cultivated";
        case Player.PlacementStatus.MoreSpace: return "no_space";
        case Player.PlacementStatus.BlockedbyPlayer: return "blocked_by_player";
        case Player.PlacementStatus.PrivateZone: return "private_zone";
        case Player.PlacementStatus.NoBuildZone: return "no_build_zone";
        case Player.PlacementStatus.WrongBiome: return "wrong_biome";
        case Player.PlacementStatus.NoRayHits: return "out_of_reach";
        case Player.PlacementStatus.ExtensionMissingStation: return "missing_station";
        case Player.PlacementStatus.NeedDirt: return "needs_dirt";
        case Player.PlacementStatus.NotInDungeon: return "not_in_dungeon";
        case Player.PlacementStatus.NoTeleportArea: return "no_teleport_area";
        default: return "invalid_placement:" + s;
      }
    }

    /// <summary>
    /// A NaN yaw and an anchor of -1 mean no override, and the aim direction goes back to straight
    /// down. With _hasAim false, the patches let the game's own aiming and input through.
    /// </summary>
    private static void ClearPlacementHooks() {
      _hasAim = false;
      _noSnap = false;
      _yaw = float.NaN;
      _anchorSnap = -1;
      _hasSnapTarget = false;
      _snapTargetPiece = null;
      _aimDir = Vector3.down;
      _pendingClick = false;
      _clickConsumed = false;
    }

    /// <summary>While aiming, the ghost's ray test comes from the aim point instead of the camera.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    private static bool Player_PieceRayTest_Prefix(Player __instance, ref bool __result, out Vector3 point,
        out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water) {
      // Out parameters must be set before any return, including the return true that lets the
      // game's own test run.
      point = Vector3.zero;
      normal = Vector3.zero;
      piece = null;
      heightmap = null;
      waterSurface = null;
      Vector3 aim, dir, center;
      bool snap;
      Piece snapPiece;
      // Shared state is copied under Gate, and the rest works on the local copies.
      lock (Gate) {
        // The game's own ray test still runs for other players and whenever no aim is set.
        if (!_hasAim || __instance != Player.m_localPlayer) return true;
        aim = _aim;
        dir = _aimDir;
        snap = _hasSnapTarget;
        center = _snapTargetCenter;
        snapPiece = _snapTargetPiece;
      }
      // From here the game's method is skipped, and __result alone says whether a point was found.
      __result = false;
      var found = PlacementRay(aim, dir, snap, center, PlaceRayMask(__instance, water), null, out var hit);
      // A miss is accepted only when snapping to a known piece, which then stands in for the hit.
      if (!found && (!snap || snapPiece == null)) return false;
      // With a snap target the point is the aim point itself, not where the ray struck.
      var at = snap ? aim : hit.point;
      var reach = __instance.m_maxPlaceDistance;
      var ghost = PlacementGhostRef.Invoke(__instance);
      var ghostPiece = ghost != null ? ghost.GetComponent<Piece>() : null;
      // Reach grows by the ghost piece's extra placement distance; at or beyond it, no point is
      // reported.
      if (ghostPiece != null) reach += ghostPiece.m_extraPlacementDistance;
      if (Vector3.Distance(__instance.m_eye.position, at) >= reach) return false;
      point = at;
      if (!found) {
        // A snap with no hit reports the aim point, an upward normal and the snap piece.
        normal = Vector3.up;
        piece = snapPiece;
        __result = true;
        return false;
      }
      normal = hit.normal;
      piece = hit.collider.GetComponentInParent<Piece>();
      heightmap = hit.collider.GetComponent<Heightmap>();
      // waterSurface is set only when the struck collider is on the Water layer.
      waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? hit.collider : null;
      __result = true;
      return false;
    }

    /// <summary>
    /// Picks the game's water or land placement mask, read from the player.
    /// </summary>
    internal static int PlaceRayMask(Player p, bool water) =>
      water ? PlaceWaterRayMaskRef.Invoke(p) : PlaceRayMaskRef.Invoke(p);

    internal static bool PlacementRay(Vector3 aim, Vector3 dir, bool snapTarget, Vector3 center, int mask,
        GameObject exclude, out RaycastHit hit) {
      // Without a snap target, one ray starts MoveDefaultStopDistance back along dir and runs 3
      // units; hits on colliders with a rigidbody are refused.
      if (snapTarget) return SnapTargetRay(aim, dir, center, mask, exclude, out hit);
      return FirstHit(aim - dir * MoveDefaultStopDistance, dir, 3f, mask, exclude, out hit) &&
        hit.collider && !hit.collider.attachedRigidbody;
    }

    /// <summary>
    /// Uses one cast into the shared RayHits buffer, so the buffer's size caps the hits it sees. It
    /// keeps the hit nearest the aim point, not the one nearest the ray's start, and returns false
    /// when no hit qualifies.
    /// </summary>
    internal static bool NearestPlacementHit(Vector3 aim, Vector3 dir, int mask, GameObject exclude, out RaycastHit best) {
      best = default(RaycastHit);
      var bestDistance = float.MaxValue;
      var count = Physics.RaycastNonAlloc(aim - dir * MoveDefaultStopDistance, dir, RayHits, 3f, mask);
      for (var i = 0; i < count; i++) {
        var h = RayHits[i];
        if (h.collider == null || h.collider.attachedRigidbody) continue;
        if (exclude != null && h.collider.transform.IsChildOf(exclude.transform)) continue;
        var distance = Vector3.Distance(h.point, aim);
        if (distance >= bestDistance) continue;
        best = h;
        bestDistance = distance;
      }
      return bestDistance < float.MaxValue;
    }

    private static bool FirstHit(Vector3 from, Vector3 dir, float length, int mask, GameObject exclude, out RaycastHit hit) {
      // With nothing to exclude this is a plain raycast. Otherwise hits inside the excluded
      // object's hierarchy are dropped and the nearest of the rest, by ray distance, is kept.
      if (exclude == null) return Physics.Raycast(from, dir, out hit, length, mask);
      hit = default(RaycastHit);
      var found = false;
      var count = Physics.RaycastNonAlloc(from, dir, RayHits, length, mask);
      for (var i = 0; i < count; i++) {
        var h = RayHits[i];
        if (h.collider == null || h.collider.transform.IsChildOf(exclude.transform)) continue;
        if (found && h.distance >= hit.distance) continue;
        hit = h;
        found = true;
      }
      return found;
    }

    /// <summary>Casts down the aim and sideways toward the snap target; keeps the hit nearest the aim, within 0.5 m.</summary>
    private static bool SnapTargetRay(Vector3 aim, Vector3 dir, Vector3 center, int mask, GameObject exclude, out RaycastHit best) {
      best = default(RaycastHit);
      var bestDistance = float.MaxValue;
      // Only the horizontal offset to the snap target is used. When the aim is within 0.01 m of
      // the center, only the aim direction is cast.
      var toCenter = center - aim;
      toCenter.y = 0f;
      var dirs = toCenter.sqrMagnitude > 0.0001f ? new[] { dir, toCenter.normalized } : new[] { dir };
      foreach (var d in dirs) {
        if (!FirstHit(aim - d * MoveDefaultStopDistance, d, 3f, mask, exclude, out var h) ||
            !h.collider || h.collider.attachedRigidbody) continue;
        var distance = Vector3.Distance(h.point, aim);
        // Example: a sideways hit 0.3 m from the aim beats a downward hit 0.4 m away, while one
        // 0.6 m away is never kept.
        if (distance > 0.5f || distance >= bestDistance) continue;
        best = h;
        bestDistance = distance;
      }
      return bestDistance < float.MaxValue;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static void Player_UpdatePlacementGhost_Prefix(Player __instance) {
      // Both flags are cleared on every call, so the finalizer restores only what this call
      // overrode. _inPlacementGhost limits the AltPlace postfix to this update.
      _ghostYawSet = _ghostAnchorSet = false;
      _inPlacementGhost = __instance == Player.m_localPlayer;
      if (!_inPlacementGhost) return;
      float yaw;
      int anchor;
      lock (Gate) {
        if (!_hasAim) return;
        yaw = _yaw;
        anchor = _anchorSnap;
      }
      // The player's rotation fields are saved before they are overwritten, so the finalizer can
      // put them back.
      if (!float.IsNaN(yaw)) {
        _savedPlaceRotation = PlaceRotationRef.Invoke(__instance);
        _savedPlaceRotationDegrees = PlaceRotationDegreesRef.Invoke(__instance);
        PlaceRotationRef.Invoke(__instance) = 1;
        PlaceRotationDegreesRef.Invoke(__instance) = yaw;
        _ghostYawSet = true;
      }
      // A negative anchor leaves the manual snap point alone.
      if (anchor >= 0) {
        _savedManualSnapPoint = ManualSnapPointRef.Invoke(__instance);
        ManualSnapPointRef.Invoke(__instance) = anchor;
        _ghostAnchorSet = true;
      }
    }

    /// <summary>Gives the player back the rotation and snap point the prefix overrode.</summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static void Player_UpdatePlacementGhost_Finalizer(Player __instance) {
      // Harmony runs a finalizer even when the patched method throws, so the saved rotation and
      // snap point are restored either way.
      _inPlacementGhost = false;
      if (_ghostYawSet) {
        PlaceRotationRef.Invoke(__instance) = _savedPlaceRotation;
        PlaceRotationDegreesRef.Invoke(__instance) = _savedPlaceRotationDegrees;
      }
      if (_ghostAnchorSet) ManualSnapPointRef.Invoke(__instance) = _savedManualSnapPoint;
      _ghostYawSet = _ghostAnchorSet = false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    private static void Player_UpdatePlacement_Prefix(Player __instance) {
      // Limits the Attack press to the placement update of the local player.
      _inUpdatePlacement = __instance == Player.m_localPlayer;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    private static void Player_UpdatePlacement_Finalizer() {
      _inUpdatePlacement = false;
    }

    /// <summary>Holds "AltPlace" down inside the ghost update when snapping is turned off.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZInput), "GetButton")]
    private static void ZInput_GetButton_Postfix(string name, ref bool __result) {
      // Reports AltPlace as held only inside the local ghost update, and only while aiming with
      // snapping turned off.
      if (__result || !_inPlacementGhost || name != "AltPlace") return;
      lock (Gate) {
        if (!_hasAim || !_noSnap) return;
      }
      __result = true;
    }

    /// <summary>Hands one pending "Attack" press to the placement update.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
    private static void ZInput_GetButtonDown_Postfix(string name, ref bool __result) {
      // The press is handed out once: _pendingClick is cleared under Gate, so a second
      // GetButtonDown call in the same update reads false.
      if (!_inUpdatePlacement || name != "Attack") return;
      lock (Gate) {
        if (!_pendingClick) return;
        _pendingClick = false;
        _clickConsumed = true;
      }
      __result = true;
    }

    // -- Portals -------------------------------------------------------------------------------

    public static string UsePortal(string id, Vector3? point) {
      var job = new PortalJob { Id = id, Point = point };
      // Begin returns false while another job runs. Await then blocks for up to 120 s while the
      // game ticks the job.
      if (!Begin(job)) return Json.Error("busy");
      if (!Await(job, 120000)) return Json.Error("timed out waiting for the game to tick");
      if (job.Error != null) return job.Error;
      // The reply is built by hand; the arrival point is given only when the job stopped as
      // arrived.
      return "{\"ok\":true" +
        ",\"stopped\":" + Json.Str(job.Stopped) +
        ResultState.StopJson("use_portal", job.Stopped) +
        ",\"tag\":" + Json.Str(job.Tag) +
        ",\"from\":" + Containers.Vec(job.From) +
        ",\"to\":" + (job.Stopped == "arrived" ? Containers.Vec(job.To) : "null") +
        ",\"elapsedMs\":" + job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "}";
    }

    /// <summary>Walk onto a linked portal and stop arriving at its other end.</summary>
    private static void TickPortal(PortalJob job) {
      var p = Player.m_localPlayer;
      // There is no overall limit here; each waiting step has its own.
      if (p == null) { Finish(job, "not_in_game"); return; }
      if (p.IsDead()) { Finish(job, "dead"); return; }
      var now = job.Clock.ElapsedMilliseconds;

      switch (job.Step) {
        case PortalStep.Resolve: {
          // Resolve finds the portal by id or by point.
          job.Error = Interaction.Resolve<TeleportWorld>(p, job.Id, job.Point, out var go);
          var portal = go != null ? go.GetComponentInChildren<TeleportWorld>() : null;
          if (job.Error == null && portal == null) {
            job.Error = Interaction.Err("not_found", Interaction.PrefabOf(go) + " is not a portal");
          }
          // An unconnected portal has no paired portal to arrive at.
          if (job.Error == null && !(PortalTargetFound?.Invoke(portal, null) is bool found && found)) {
            job.Error = Interaction.Err("not_connected",
              "the portal has no linked portal with the same tag (or it is not loaded yet)");
          }
          // The game refuses the portal while the inventory holds items it does not let through.
          if (job.Error == null && !p.IsTeleportable(portal.m_allowAllItems)) {
            job.Error = Interaction.Err("not_teleportable",
              "the inventory holds items this portal does not let through (ore, metal bars, eggs...)");
          }
          if (job.Error == null &&
              Vector3.Distance(p.transform.position, portal.transform.position) > 60f) {
            job.Error = Interaction.Err("too_far", "the portal is more than 60 m away; walk closer first");
          }
          if (job.Error != null) { Finish(job, "error"); return; }

          job.Tag = portal.GetText();
          var trigger = portal.GetComponentInChildren<TeleportWorldTrigger>();
          var col = trigger != null ? trigger.GetComponent<Collider>() : null;
          // No trigger collider: aim for the portal's own position instead.
          job.Trigger = col != null ? col.bounds.center : portal.transform.position;
          // Stand outside the aperture, on the side it was approached from.
          var facing = portal.transform.forward;
          facing.y = 0f;
          facing.Normalize();
          // The sign picks the side the player is on: a non-negative dot product places the stand
          // point 2 m out along the portal's forward direction, otherwise 2 m behind it.
          var side = Vector3.Dot(p.transform.position - job.Trigger, facing) >= 0f ? 1f : -1f;
          job.Front = job.Trigger + facing * (side * 2f);
          job.From = p.transform.position;
          job.Walk = new MoveJob { Target = new Vector3(job.Front.x, 0f, job.Front.z), StopDistance = 0.5f, Run = false, TimeoutMs = LevelWalkTimeoutMs, Distance = float.NaN };
          EnterPortal(job, PortalStep.Approach);
          break;
        }
        case PortalStep.Approach:
        case PortalStep.Enter: {
          // Stepping into the trigger starts the teleport; keep walking until it does.
          if (p.IsTeleporting()) { job.Walk = null; EnterPortal(job, PortalStep.WaitEnd); break; }
          TickMove(job.Walk);
          var why = job.Walk.Stopped;
          if (why == null) break;
          if (why == "dead" || why == "not_in_game") { Finish(job, why); break; }
          if (job.Step == PortalStep.Approach && why == "arrived") {
            // Once in front of the portal, a second walk heads for the trigger's center, stopping
            // within 0.2 m and lasting at most 8 s.
            job.Walk = new MoveJob { Target = new Vector3(job.Trigger.x, 0f, job.Trigger.z), StopDistance = 0.2f, Run = false, TimeoutMs = 8000, Distance = float.NaN };
            EnterPortal(job, PortalStep.Enter);
            break;
          }
          job.Walk = null;
          // On the way into the trigger, a walk that stops as stuck is treated like an arrival and
          // followed by a wait for the teleport.
          if (job.Step == PortalStep.Enter && (why == "arrived" || why == "stuck")) {
            EnterPortal(job, PortalStep.WaitStart);
            break;
          }
          Finish(job, "walk_" + why);
          break;
        }
        case PortalStep.WaitStart:
          if (p.IsTeleporting()) { EnterPortal(job, PortalStep.WaitEnd); break; }
          // The teleport gets 4 s to start after the walk; loading the far side may then take up
          // to 90 s.
          if (now - job.StepSinceMs > 4000) Finish(job, "no_teleport");
          break;
        case PortalStep.WaitEnd:
          if (!p.IsTeleporting()) {
            // The arrival point is read once the teleport ends.
            job.To = p.transform.position;
            Finish(job, "arrived");
            break;
          }
          if (now - job.StepSinceMs > 90000) Finish(job, "load_timeout");
          break;
      }
    }

    private static void EnterPortal(PortalJob job, PortalStep step) {
      job.Step = step;
      job.StepSinceMs = job.Clock.ElapsedMilliseconds;
    }

    // -- Loading a station ----------------------------------------------------------------------

    public static string LoadStation(string item) {
      var job = new LoadJob { Item = item };
      if (!Begin(job)) return LoadError("busy", "Busy with another action");
      if (!Await(job, 60000)) return LoadError("not_in_game", "Game is not running", "the game did not tick");
      if (job.Error != null) return job.Error;
      // A job that ends with neither an error nor a body is reported as Cancelled.
      return job.Body ?? LoadJson(job, "Cancelled", null);
    }

    /// <summary>
    /// True when the transfer is the current job, or the pull inside the current load or craft job.
    /// </summary>
    private static bool IsLiveTransfer(TransferJob t) => ReferenceEquals(t, _current) ||
      _current is LoadJob l && ReferenceEquals(l.Transfer, t) ||
      _current is CraftJob c && ReferenceEquals(c.Transfer, t);

    private static void TickLoad(LoadJob job) {
      var p = Player.m_localPlayer;
      if (p == null) { job.Error = LoadError("not_in_game", "Not in game"); Finish(job, "not_in_game"); return; }
      // Resolved only once. A resolve error is JSON, and its "error" field becomes the stop
      // reason, or "error" when it cannot be read.
      if (!job.Resolved) {
        job.Resolved = true;
        job.Error = ResolveLoad(job, p);
        if (job.Error != null) {
          var parsed = MiniJson.Parse(job.Error) as Dictionary<string, object>;
          var stop = parsed != null ? parsed["error"] as string : null;
          Finish(job, stop ?? "error");
          return;
        }
      }
      // The 60 s limit covers the whole load, pulls and feeds together.
      if (job.Clock.ElapsedMilliseconds > 60000) { StopLoad(job, "timeout"); return; }

      // Only one sub-job runs at a time: a pending transfer is ticked to its end before anything
      // else, then a pending feed.
      if (job.Transfer != null) {
        var t = job.Transfer;
        TickTransferGuarded(t);
        if (t.Stopped == null) return;
        job.Transfer = null;
        EndPull(job, t);
        return;
      }

      if (job.Feed != null) {
        var f = job.Feed;
        TickStation(f);
        if (f.Stopped == null) return;
        job.Feed = null;
        // InventoryFull is cleared after each feed so pulling may be tried again; presses add up
        // in Loaded.
        job.InventoryFull = false;
        job.Loaded += f.Presses;
        // A feed error that mentions too_far ends the load as out_of_reach; any other error ends
        // it as refused.
        if (f.Error != null) { StopLoad(job, f.Error.Contains("\"too_far\"") ? "out_of_reach" : "refused"); return; }
        if (f.Stopped == "full") { StopLoad(job, job.Loaded > 0 ? "completed" : "full"); return; }
        // A partial fill only counts as progress if the feed actually moved items: a 0-press stop on a
        // container that filled during the pull would otherwise spin on "out_of_items" until the load cap.
        if (f.Presses > 0 && (f.Stopped == "completed" || f.Stopped == "out_of_items")) return;
        // Any other stop ends the load; a station that is gone counts as refused.
        StopLoad(job, f.Stopped == "gone" ? "refused" : f.Stopped);
        return;
      }

      // want is the room left in the station's input. Example: room for 10 with 4 carried pulls
      // min(6, what the chest holds).
      var want = InputRoom(job.Station, job.Zdo, job.Input);
      if (want <= 0) { StopLoad(job, job.Loaded > 0 ? "completed" : "full"); return; }
      var have = StationLoad.CountOf(p.GetInventory(), job.Item);
      if (have < want && !job.InventoryFull) {
        while (job.Source < job.Sources.Count && job.Sources[job.Source] == null) job.Source++;
        if (job.Source < job.Sources.Count) {
          var src = job.Sources[job.Source];
          var sn = Containers.NetView(src);
          var there = StationLoad.CountOf(src.GetInventory(), job.Item);
          if (sn == null || !sn.IsValid() || there <= 0) { job.Source++; return; }
          // Pulls only this item, matched case-insensitively, from the chest to the player, capped
          // by what is missing and by what the chest holds.
          job.Transfer = new TransferJob {
            FromId = Containers.Id(sn.GetZDO()),
            ToId = PlayerSideId,
            Items = new HashSet<string>(new[] { job.Item }, StringComparer.OrdinalIgnoreCase),
            Amount = Math.Min(want - have, there),
            Mode = "items",
            LimitDistance = true,
          };
          return;
        }
      }
      if (have > 0) {
        // Budget what is left of this load, so the feed does not start a fresh time limit of its own.
        var budget = (int)Math.Max(1000, 60000 - job.Clock.ElapsedMilliseconds);
        job.Feed = new StationJob { Id = job.StationId, Fuel = job.Input == "fuel",
          Item = job.Input == "ore" ? job.Item : null, Amount = Math.Min(want, have),
          TimeoutMs = budget };
        return;
      }
      // Nothing is carried and there is nothing left to pull: no_change if the inventory was full,
      // else out_of_items.
      StopLoad(job, job.InventoryFull ? "no_change" : "out_of_items");
    }
  }
}
