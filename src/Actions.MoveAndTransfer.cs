/*
 * The plain movement jobs and item transfer. MoveTo queues a walk that TickMove steers each frame:
 * it plans a path on the navmesh, follows its waypoints, replans when the player stops making
 * progress or the partial path runs out, and jumps when stuck. The walking itself goes through the
 * game's own controls: the prefix on the local player's SetControls notes whether the human gave
 * any input, then either injects a control job's keys or points the move direction at the walk's
 * steer point. Swing starts attacks one after another. TransferItems moves items between the
 * player's inventory and a container, or two containers: the first tick checks both sides, a
 * container another peer owns is asked of its owner and waited for, each container is held in use
 * once this session owns it, the next tick moves the stacks, and the end lets the holds go.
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
        #region Walking

        /// <summary>Moving less than this on the ground plane does not count as progress.</summary>
        const float ProgressStep = 0.5f;
        /// <summary>Without progress for this long the walk counts as stuck; it jumps, then replans.</summary>
        const long StuckMs = 1500;
        const int MaxReplans = 3;
        /// <summary>A waypoint closer than this on the ground plane is passed.</summary>
        const float WaypointReached = 0.5f;

        /// <summary>
        /// Walks the player to x, z. A given y is the height to arrive at, for a walk onto a raised
        /// floor; without it the walk ends by flat distance alone.
        /// </summary>
        public static string MoveTo(float x, float z, float stopDistance, bool run, int timeoutMs, string label, float? y)
        {
            MoveJob job = new MoveJob
            {
                Target = new Vector3(x, y ?? 0f, z), Label = label, StopDistance = stopDistance, Run = run,
                TimeoutMs = timeoutMs, Distance = 0f, Levels = y.HasValue, JumpWhenStuck = true,
            };
            if (!Begin(job)) return Json.Error("busy");
            if (!Await(job, timeoutMs)) return Json.Error("timed out waiting for the game to tick");
            return "{\"ok\":true,\"stopped\":" + Json.Str(job.Stopped) + ResultState.StopJson(ResultState.MoveTo, job.Stopped)
                + ",\"target\":" + Containers.Vec(job.Target) + ",\"distance\":" + N(job.Distance)
                + ",\"replans\":" + job.Replans + ",\"jumps\":" + job.Jumps
                + ",\"blocker\":" + (job.Stopped == "blocked" ? Navigation.BlockerJson(job.Path.Blocker) : "null")
                + ",\"elapsedMs\":" + job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// One frame of a walk, top-level or nested. The steering happens in the SetControls prefix;
        /// this decides where to steer and when the walk is over.
        /// </summary>
        static void TickMove(MoveJob job)
        {
            Player p = Player.m_localPlayer;
            if (p == null || (job.Player != null && job.Player != p)) { Finish(job, "not_in_game"); return; }
            job.Player = p;
            if (p.IsDead()) { Finish(job, "dead"); return; }
            long now = job.Clock.ElapsedMilliseconds;
            Vector3 pos = p.transform.position;
            if (!job.Started)
            {
                job.Started = true;
                job.LastProgressPos = pos;
                // A walk that came with its own route keeps it.
                if (job.Waypoints == null) Plan(job, pos, now);
                // The time spent planning is not standing still.
                job.LastProgressMs = job.Clock.ElapsedMilliseconds;
            }
            float d = DistanceXZ(pos, job.Target);
            // Nested walks keep NaN, which the status leaves out.
            if (!float.IsNaN(job.Distance)) job.Distance = d;
            if (job.AtTarget(pos, d)) { Finish(job, "arrived"); return; }
            if (now > job.TimeoutMs) { Finish(job, "timeout"); return; }

            // Running stops when stamina runs out and starts again once half of it is back.
            if (job.Run)
            {
                if (p.GetStamina() <= 0.5f) job.Winded = true;
                else if (job.Winded && p.GetStamina() >= p.GetMaxStamina() * 0.5f) job.Winded = false;
            }
            if (job.Waypoints != null)
                while (job.Waypoint < job.Waypoints.Count && DistanceXZ(pos, job.Waypoints[job.Waypoint]) < WaypointReached)
                    job.Waypoint++;

            if (DistanceXZ(pos, job.LastProgressPos) > ProgressStep)
            {
                job.LastProgressPos = pos;
                job.LastProgressMs = now;
                job.ReplanReason = null;
            }
            // The end of a partial path is not the target: a new path may reach further.
            if (job.Path != null && !job.Path.Full && job.Waypoint >= job.Waypoints.Count)
            {
                if (!Replan(job, pos, now, "path_end")) Finish(job, job.Path.Blocker != null ? "blocked" : "path_end");
                return;
            }
            long still = now - job.LastProgressMs;
            if (still <= StuckMs) return;
            if (job.JumpWhenStuck && now - job.LastJumpMs > StuckMs)
            {
                job.PendingJump = true;
                job.Jumps++;
                job.LastJumpMs = now;
            }
            if (still > 2 * StuckMs && !Replan(job, pos, now, "stuck")) Finish(job, "stuck");
        }

        /// <summary>
        /// A path from here to the target. Without a navmesh the walk heads straight for the target.
        /// </summary>
        static void Plan(MoveJob job, Vector3 pos, long now)
        {
            job.ReplanQueryMs = now;
            if (Navigation.Query(job.Target.x, job.Levels ? job.Target.y : (float?)null, job.Target.z,
                    Pathfinding.AgentType.Humanoid, out Navigation.PathResult r) != null) return;
            job.Path = r;
            job.Waypoints = r.Waypoints;
            job.Waypoint = 0;
            // The far end of a partial path is how close this route gets.
            if (!r.Full && r.Waypoints.Count > 0) job.ReplanDistance = DistanceXZ(r.Waypoints[r.Waypoints.Count - 1], job.Target);
        }

        /// <summary>
        /// Asks for a new path, at most once a second and MaxReplans times in all. False when no
        /// replan is left, or the new path gets no closer than the last one did.
        /// </summary>
        static bool Replan(MoveJob job, Vector3 pos, long now, string reason)
        {
            if (job.ReplanReason == null) job.ReplanSinceMs = now;
            job.ReplanReason = reason;
            if (now - job.ReplanQueryMs < 1000) return true;
            if (job.Replans >= MaxReplans) return false;
            job.Replans++;
            float before = job.ReplanDistance;
            Plan(job, pos, now);
            job.LastProgressPos = pos;
            job.LastProgressMs = job.Clock.ElapsedMilliseconds;
            return job.Path == null || job.Path.Full || job.ReplanDistance < before - ProgressStep;
        }

        #endregion Walking

        #region Swinging

        /// <summary>
        /// Swings the weapon in hand count times, the secondary attack when asked. A yaw in degrees
        /// turns the player first; NaN keeps the facing. It answers once the last swing has started.
        /// </summary>
        public static string Swing(int count, bool secondary, float yaw)
        {
            SwingJob job = new SwingJob { Requested = Math.Max(1, count), Secondary = secondary, AimYaw = yaw };
            job.TimeoutMs = 5000 + 3000 * job.Requested;
            if (!Begin(job)) return Json.Error("busy");
            if (!Await(job, job.TimeoutMs)) return Json.Error("timed out waiting for the game to tick");
            return "{\"ok\":true,\"stopped\":" + Json.Str(job.Stopped) + ",\"requested\":" + job.Requested
                + ",\"started\":" + job.Started + ",\"stamina\":" + N(job.Stamina)
                + ",\"elapsedMs\":" + job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "}";
        }

        static void TickSwing(SwingJob job)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Finish(job, "not_in_game"); return; }
            if (p.IsDead()) { Finish(job, "dead"); return; }
            // Every reply tells the stamina, the ones that stop before a swing too.
            job.Stamina = p.GetStamina();
            if (job.Clock.ElapsedMilliseconds > job.TimeoutMs) { Finish(job, "timeout"); return; }
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (weapon == null || !(job.Secondary ? weapon.HaveSecondaryAttack() : weapon.HavePrimaryAttack()))
            {
                Finish(job, "no_weapon");
                return;
            }
            if (!float.IsNaN(job.AimYaw)) LookToward(p, p.transform.position + Quaternion.Euler(0f, job.AimYaw, 0f) * Vector3.forward);
            // The swing under way plays out before the next one starts.
            if (p.InAttack()) return;
            if (job.Started >= job.Requested) { Finish(job, "completed"); return; }
            // A refused start, for want of stamina say, is tried again next frame until the timeout.
            if (p.StartAttack(null, job.Secondary)) job.Started++;
            job.Stamina = p.GetStamina();
            if (job.Started >= job.Requested) Finish(job, "completed");
        }

        #endregion Swinging

        #region Control input

        /// <summary>
        /// Holds attack, secondary or block for holdMs, or presses jump, crouch or dodge once;
        /// moveDir is the dodge's direction. The reply tells what the game was seen doing.
        /// </summary>
        public static string Control(string action, int holdMs, Vector3 moveDir)
        {
            switch (action)
            {
                case "attack": case "secondary": case "block": case "jump": case "crouch": case "dodge": break;
                default: return Json.Error("unknown action '" + action + "' (attack, secondary, block, jump, crouch, dodge)");
            }
            ControlJob job = new ControlJob { Action = action, HoldMs = Math.Max(0, holdMs), MoveDir = moveDir };
            if (!Begin(job)) return Json.Error("busy");
            if (!Await(job, job.HoldMs + 2500)) return Json.Error("timed out waiting for the game to tick");
            return "{\"ok\":true,\"action\":" + Json.Str(action) + ",\"stopped\":" + Json.Str(job.Stopped)
                + ",\"sawAttack\":" + B(job.SawAttack) + ",\"sawDodge\":" + B(job.SawDodge)
                + ",\"sawBlock\":" + B(job.SawBlock) + ",\"sawJump\":" + B(job.SawJump)
                + ",\"stamina\":" + N(job.Stamina) + ",\"crouching\":" + B(job.Crouching) + ",\"frames\":" + job.Frames
                + ",\"elapsedMs\":" + job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// The game hands the local player's controls over here each frame. What arrives is the
        /// human's own input, noted before anything is changed so a job's injected keys never read
        /// as the human's. A control job then writes its keys, and a running walk takes the move
        /// direction, run and jump.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void Player_SetControls_Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer) return;
            Job job;
            lock (Gate)
            {
                if (movedir.sqrMagnitude > 0.01f || attack || attackHold || secondaryAttack || secondaryAttackHold
                    || block || blockHold || jump || crouch || autoRun || dodge)
                    _humanInput = true;
                job = _current;
            }
            if (job is ControlJob cj)
            {
                InjectControl(cj, ref movedir, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold,
                    ref block, ref blockHold, ref jump, ref crouch, ref dodge);
                return;
            }
            MoveJob walk = job as MoveJob ?? job?.NestedWalk;
            if (walk == null || !walk.Started || walk.Stopped != null) return;
            Vector3 to = walk.SteerPoint - __instance.transform.position;
            to.y = 0f;
            movedir = to.sqrMagnitude > 1e-4f ? to.normalized : Vector3.zero;
            run = walk.Run && !walk.Winded;
            if (walk.PendingJump)
            {
                jump = true;
                walk.PendingJump = false;
            }
        }

        #endregion Control input

        #region Item transfer

        /// <summary>How long a transfer waits for a container owner's answer to its open request.</summary>
        const long OpenAnswerMs = 5000;

        /// <summary>
        /// Moves items from one side to the other: "player" or a container id from get_containers.
        /// items names the prefabs to move (all when null), amount caps how many (0 is all of them).
        /// </summary>
        public static string TransferItems(string fromId, string toId, ICollection<string> items, int amount)
        {
            TransferJob job = new TransferJob
            {
                FromId = fromId, ToId = toId, Amount = Math.Max(0, amount), Mode = "items", LimitDistance = true,
                Items = items != null ? new HashSet<string>(items, StringComparer.OrdinalIgnoreCase) : null,
            };
            if (fromId == toId) return Json.Error("from and to are the same side: " + fromId);
            if (!Begin(job)) return Json.Error("busy");
            if (!Await(job, 10000)) return Json.Error("timed out waiting for the game to tick");
            return job.Body ?? Interaction.Err(job.Error ?? job.Stopped, job.Detail);
        }

        /// <summary>
        /// One frame of a transfer. Anything it throws ends the transfer as error rather than the
        /// parent job, and every stop lets go of the containers it held.
        /// </summary>
        static void TickTransferGuarded(TransferJob t)
        {
            try { TickTransfer(t); }
            catch (Exception e) { FailTransfer(t, "error", e.Message); }
            if (t.Stopped != null) ReleaseHeld();
        }

        static void TickTransfer(TransferJob t)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Game.instance == null) { FailTransfer(t, "not_in_game", null); return; }
            if (p.IsTeleporting()) { FailTransfer(t, "teleporting", "the player is teleporting"); return; }
            if (!t.Validated)
            {
                t.PlayerId = Game.instance.GetPlayerProfile().GetPlayerID();
                string error = Side(t, t.FromId, p, out t.From) ?? Side(t, t.ToId, p, out t.To);
                if (error != null) { FailTransfer(t, error, t.Detail); return; }
                t.Validated = true;
            }
            // The stacks move a tick after this session owns and holds both sides.
            if (!Owned(t, t.From) || !Owned(t, t.To)) return;
            // What the last owner saved may reach the contents after the hand-over: contents that
            // changed since ownership was taken are noted again, and move once they hold still.
            foreach (TransferSide s in new[] { t.From, t.To })
            {
                if (s.IsPlayer || Revision(s.Container) == s.RevisionAtOwned) continue;
                if (t.Clock.ElapsedMilliseconds - s.OwnedAtMs > OpenAnswerMs) { FailTransfer(t, "in_use", s.Id + " kept changing"); return; }
                s.RevisionAtOwned = Revision(s.Container);
                return;
            }
            // Stacks move in the source's inventory order until the amount is reached.
            var moved = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            bool full = false;
            int left = t.Amount > 0 ? t.Amount : int.MaxValue;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(t.From.Inventory.GetAllItems()))
            {
                if (left <= 0) break;
                string prefab = Containers.ItemPrefab(item);
                // The player's equipped gear stays on the player.
                if ((t.Items != null && !t.Items.Contains(prefab)) || (t.From.IsPlayer && item.m_equipped)) continue;
                int before = item.m_stack, want = Math.Min(left, before);
                t.To.Inventory.MoveItemToThis(t.From.Inventory, item, want, -1, -1);
                // A stack that went whole is no longer in the source; what stays of one that did not
                // tells how much moved.
                int n = t.From.Inventory.ContainsItem(item) ? before - item.m_stack : before;
                if (n < want) full = true;
                if (n <= 0) continue;
                left -= n;
                if (!moved.ContainsKey(prefab)) { moved[prefab] = 0; order.Add(prefab); }
                moved[prefab] += n;
            }
            t.Stopped = full ? "target_full" : "completed";
            var sb = new StringBuilder("{\"ok\":true,\"from\":").Append(Json.Str(t.FromId)).Append(",\"to\":").Append(Json.Str(t.ToId))
                .Append(",\"moved\":[");
            for (int i = 0; i < order.Count; i++)
                sb.Append(i > 0 ? "," : "").Append("{\"item\":").Append(Json.Str(order[i]))
                    .Append(",\"amount\":").Append(Containers.N(moved[order[i]])).Append('}');
            t.Body = sb.Append("],\"stopped\":").Append(Json.Str(t.Stopped))
                .Append(",\"elapsedMs\":").Append(t.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)).Append('}').ToString();
            Finish(t, t.Stopped);
        }

        /// <summary>
        /// One side of a transfer by its id. The error is a bare code, with t.Detail saying more.
        /// </summary>
        static string Side(TransferJob t, string id, Player p, out TransferSide side)
        {
            side = null;
            if (id == PlayerSideId)
            {
                side = new TransferSide { IsPlayer = true, Id = id, Inventory = p.GetInventory() };
                return null;
            }
            Container c = Containers.FindLoaded(id);
            if (c == null) { t.Detail = "no loaded container with id " + id + " (ids come from get_containers)"; return "not_loaded"; }
            ZNetView view = Containers.NetView(c);
            float distance = Vector3.Distance(p.transform.position, c.transform.position);
            if (t.LimitDistance && distance > Containers.MaxTransferDistance)
            {
                t.Detail = id + " is " + N(distance) + " m away (max " + N(Containers.MaxTransferDistance) + ")";
                return "too_far";
            }
            if (!Containers.HasAccess(c, t.PlayerId))
            {
                t.Detail = id + " is private, or inside a ward this player has no access to";
                return "no_ownership";
            }
            // In use by someone else: the player's own open window, or our own hold, does not count.
            // Whether another peer's container is open is its owner's to answer.
            InventoryGui gui = InventoryGui.instance;
            bool ours = gui != null && GuiCurrentContainerField != null && ReferenceEquals(GuiCurrentContainerField.GetValue(gui), c);
            if (view.IsOwner() && Containers.InUse(c, view) && !ours && !TransferHeld.Contains(c))
            {
                t.Detail = id + " is open";
                return "in_use";
            }
            side = new TransferSide { Id = id, Container = c, View = view, Inventory = c.GetInventory(), WasOwner = view.IsOwner() };
            return null;
        }

        /// <summary>
        /// Whether the side is this session's to change, from the tick after ownership was taken. A
        /// container another peer owns is asked of its owner once, and the side waits for the
        /// answer; a refusal, or no ownership within OpenAnswerMs, ends the transfer as in_use where
        /// the owner has it open and as no_ownership otherwise. Once owned, the container is held in
        /// use until the move is done, so no one opens it meanwhile.
        /// </summary>
        static bool Owned(TransferJob t, TransferSide s)
        {
            if (s.IsPlayer || s.OwnedAtMs >= 0) return true;
            long now = t.Clock.ElapsedMilliseconds;
            if (s.WasOwner || (s.Granted && s.View.IsOwner()))
            {
                s.OwnedAtMs = now;
                s.RevisionAtOwned = Revision(s.Container);
                if (!s.Container.IsInUse())
                {
                    s.Container.SetInUse(true);
                    s.Held = true;
                    lock (Gate) TransferHeld.Add(s.Container);
                }
                return false;
            }
            if (!s.Requested)
            {
                s.Requested = true;
                s.RequestedAtMs = now;
                var request = new OpenRequest { Job = t, Side = s, Peer = s.View.GetZDO().GetOwner(), SentAt = Time.time };
                lock (Gate)
                {
                    if (!PendingOpens.TryGetValue(s.Container, out List<OpenRequest> pending)) PendingOpens[s.Container] = pending = new List<OpenRequest>();
                    // A retired request whose answer never came is no longer kept for it.
                    pending.RemoveAll(o => o.Retired && Time.time - o.SentAt > OpenAnswerMs / 1000f);
                    pending.Add(request);
                }
                s.Container.RequestOpen();
                return false;
            }
            if (!s.Refused && now - s.RequestedAtMs <= OpenAnswerMs) return false;
            // An answer that comes after this is no longer awaited.
            lock (Gate)
            {
                if (PendingOpens.TryGetValue(s.Container, out List<OpenRequest> pending))
                    foreach (OpenRequest o in pending)
                        if (o.Side == s) o.Retired = true;
            }
            bool open = Containers.InUse(s.Container, s.View);
            FailTransfer(t, open ? "in_use" : "no_ownership",
                s.Id + (open ? " is open" : s.Refused ? ": its owner refused to open it" : ": its owner did not hand it over in time"));
            return false;
        }

        /// <summary>The ZDO revision the container's contents were last saved at.</summary>
        static uint Revision(Container c) => ContainerLastRevisionField?.GetValue(c) is uint r ? r : 0u;

        /// <summary>
        /// The owner's answer to an open request. One a transfer sent is matched to its request
        /// through PendingOpens by container and peer, and kept from the game, which would open the
        /// window; a request whose transfer is no longer live is retired and its answer dropped. Any
        /// other answer is the player's own and goes on to the game.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "OpenResponse")]
        private static bool Container_OpenResponse_Prefix(Container __instance, long sender, bool granted)
        {
            lock (Gate)
            {
                if (!PendingOpens.TryGetValue(__instance, out List<OpenRequest> pending)) return true;
                OpenRequest r = pending.Find(o => o.Peer == sender);
                if (r == null) return true;
                pending.Remove(r);
                if (pending.Count == 0) PendingOpens.Remove(__instance);
                if (!IsLiveTransfer(r.Job) && !IsStoreTransfer(r.Job)) r.Retired = true;
                if (!r.Retired)
                {
                    r.Side.Granted = granted;
                    r.Side.Refused = !granted;
                }
            }
            return false;
        }

        static void FailTransfer(TransferJob t, string error, string detail)
        {
            t.Error = error;
            t.Detail = detail;
            Finish(t, error);
        }

        /// <summary>Lets go of every container a transfer held in use.</summary>
        static void ReleaseHeld()
        {
            lock (Gate)
            {
                foreach (Container c in TransferHeld)
                    if (c != null) c.SetInUse(false);
                TransferHeld.Clear();
            }
        }

        #endregion Item transfer
    }
}
