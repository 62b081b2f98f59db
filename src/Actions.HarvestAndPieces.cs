/*
 * Runs player work as jobs that are advanced once per game tick: harvesting wild pickables,
 * repairing or removing one built piece with a hammer, and planting. The public entry points build
 * a job, register it with Begin, and block in Await until it finishes or a wall-clock limit runs
 * out. They then return the job's Error, its Body, or an error made from its stop word. Each tick
 * method reads the live local player, applies its guards and advances a step value, so every step
 * must leave the job in a state the next tick can resume from. Finished jobs carry a JSON body
 * built by hand, with one row per target or per drop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ValheimMCP
{
    internal static partial class Actions
    {
#region harvest

        /// <summary>
        /// Steps a harvest: walks to each target pickable in turn, picks it through its own interaction, and
        /// waits for the picked state to land before moving on.
        /// </summary>
        private static void TickHarvest(HarvestJob job)
        {
            // The local player is read again every tick. Once a harvest has bound a player
            // instance, a different instance ends the job as not_in_game, just as a missing player
            // does.
            Player p = Player.m_localPlayer;
            if (p == null || job.Player != null && job.Player != p) { FinishHarvest(job, "not_in_game"); return; }
            job.Player = p;
            if (p.IsDead()) { FinishHarvest(job, "dead"); return; }
            // The request's TimeoutMs is measured on the job's own clock and caps the whole
            // harvest, including every walk inside it.
            long now = job.Clock.ElapsedMilliseconds;
            if (now > job.Request.TimeoutMs) { FinishHarvest(job, "timeout"); return; }

            switch (job.Step)
            {
                // Resolve runs only on the first tick. Resolved is set afterwards so that
                // FinishHarvest writes a result body only once a target list exists.
                case HarvestStep.Resolve:
                    ResolveHarvest(job, p);
                    job.Resolved = true;
                    Enter(job, HarvestStep.Next);
                    return;

                case HarvestStep.Next:
                    // Every later step either advances Index or changes Step, so reaching the end
                    // of the list is the normal way the job completes.
                    if (job.Index >= job.Targets.Count) { FinishHarvest(job, "completed"); return; }
                    HarvestTarget target = job.Targets[job.Index];
                    if (target.Result != null) { job.Index++; return; }   // an id that did not resolve already carries its result
                    // The pickable is looked up again here, by its ZDO id, because it may have
                    // been unloaded or picked since the plan was made.
                    Pickable pickable = FindPickable(target);
                    if (pickable == null) { SkipHarvest(job, "gone"); return; }
                    if (pickable.GetPicked()) { SkipHarvest(job, "already_picked"); return; }
                    // If the pickable is already within interaction reach, the walk is skipped and
                    // the next tick picks it.
                    if (InteractReach.InRange(p, pickable.gameObject, out _, out _)) Enter(job, HarvestStep.Pick);
                    else
                    {
                        // walk up to the pickable; the reach is measured again on arrival
                        job.Walk = new MoveJob
                        {
                            Target = new Vector3(target.Pos.x, 0f, target.Pos.z),
                            StopDistance = 1.2f, Run = false, TimeoutMs = 15000, Distance = float.NaN,
                        };
                        Enter(job, HarvestStep.Walk);
                    }
                    return;

                case HarvestStep.Walk:
                    // The nested walk job is stepped inside the harvest's own tick, and its
                    // Stopped value stays null while it is still moving.
                    TickMove(job.Walk);
                    if (job.Walk.Stopped == null) return;
                    string wstop = job.Walk.Stopped; job.Walk = null;
                    // Only a dead or missing player ends the whole harvest. Any other walk stop,
                    // including the walk's own 15000 ms timeout, still gets a reach check, so a
                    // walk that timed out next to the pickable still picks it.
                    if (wstop == "dead" || wstop == "not_in_game") { FinishHarvest(job, wstop); return; }
                    Pickable arrived = FindPickable(job.Targets[job.Index]);
                    if (arrived != null && InteractReach.InRange(p, arrived.gameObject, out _, out _))
                    {
                        Enter(job, HarvestStep.Pick);
                    }
                    else
                    {
                        SkipHarvest(job, "unreachable");
                        // Unreachable counts misses since the last confirmed pick, because Confirm
                        // resets it. Three unreachable targets without a pick in between end the
                        // job as stuck, and the third one keeps its unreachable result.
                        if (++job.Unreachable >= 3) FinishHarvest(job, "stuck");
                    }
                    return;

                case HarvestStep.Pick:
                    // no pick while a swing or roll plays, and picks are kept at least a quarter second apart
                    if (p.InAttack() || p.InDodge() || Time.time - job.LastPickTime < 0.25f) return;
                    Pickable current = FindPickable(job.Targets[job.Index]);
                    if (current == null) { SkipHarvest(job, "gone"); return; }
                    // The player turns toward the pickable before using it.
                    LookToward(p, current.transform.position);
                    job.LastPickTime = Time.time;
                    Interaction.Use(p, current, false, false);
                    Enter(job, HarvestStep.Confirm);
                    return;

                case HarvestStep.Confirm:
                    // the picked state lands a few frames later, so it is sampled until it shows or 1.5 s pass
                    HarvestTarget picking = job.Targets[job.Index];
                    Pickable after = FindPickable(picking);
                    // A pickable that has vanished after being used also counts as picked.
                    if (after == null || after.GetPicked())
                    {
                        picking.Result = "picked";
                        job.Index++; job.Unreachable = 0;
                        Enter(job, HarvestStep.Next);
                        return;
                    }
                    // StepSinceMs was stamped when Pick entered Confirm, so the 1500 ms are
                    // counted from the Use call. A not_picked skip does not reset Unreachable.
                    if (now - job.StepSinceMs > 1500) SkipHarvest(job, "not_picked");
                    return;
            }
        }

        /// <summary>
        /// Turns the request into an ordered walk plan. Explicit ids are those objects, in the order asked;
        /// otherwise the candidates are the loaded Pickables within the radius, chosen nearest first from the
        /// player's own position, each leg measured from the pickable the run is standing by.
        /// </summary>
        private static void ResolveHarvest(HarvestJob job, Player p)
        {
            HarvestRequest req = job.Request;
            List<HarvestTarget> found = new List<HarvestTarget>();
            // Ids that fail to resolve go straight into job.Targets with their result, ahead of
            // every resolved target. They also count toward Max, so with Max 2 and two bad ids, no
            // resolved target is planned.
            if (req.Ids != null)
            {
                foreach (string id in req.Ids)
                {
                    HarvestTarget t = new HarvestTarget { Id = id };
                    string stop; GameObject resolved;
                    stop = Interaction.Resolve<Pickable>(p, id, null, out resolved);
                    Pickable pk = resolved != null ? resolved.GetComponentInChildren<Pickable>() : null;
                    // Any stop word from Resolve reads as not_found. An object that resolved but
                    // has no Pickable reads as not_pickable.
                    if (stop != null || pk == null) { t.Result = stop != null ? "not_found" : "not_pickable"; job.Targets.Add(t); continue; }
                    // Prefab is set only on resolved targets, and FindPickable returns null
                    // without a Prefab, so failed ids are never looked up again.
                    t.Prefab = Interaction.PrefabOf(resolved);
                    t.Pos = pk.transform.position;
                    found.Add(t);
                }
            }
            else
            {
                // the centre of the radius: the given origin, or else the player's position
                Vector3 center = float.IsNaN(req.X) ? p.transform.position : new Vector3(req.X, 0f, req.Z);
                foreach (Pickable pk in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                {
                    ZNetView view = pk.GetComponentInParent<ZNetView>();
                    // A valid network view is required because its ZDO gives the target its id.
                    // Pickables that are already picked are left out.
                    if (view == null || !view.IsValid() || pk.GetPicked()) continue;
                    Vector3 pos = pk.transform.position;
                    if (DistanceXZ(pos, center) > req.Radius) continue;
                    string prefab = Interaction.PrefabOf(view.gameObject);
                    // Name matches as a case-insensitive substring of the prefab name, so "ab"
                    // matches a prefab named "xaby".
                    if (req.Name != null && prefab.IndexOf(req.Name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    found.Add(new HarvestTarget { Id = Containers.Id(view.GetZDO()), Prefab = prefab, Pos = pos });
                }
            }

            // Nearest-first ordering always starts from the player's own position, even when a
            // separate origin chose the candidates. For a player at x 0 with candidates at x 10, 3
            // and 5, the order is 3, then 5 (2 m from 3), then 10.
            Vector3 from = p.transform.position;
            // The loop stops at Max targets, counting failed ids already added. Any candidates
            // beyond that are dropped.
            while (found.Count > 0 && job.Targets.Count < req.Max)
            {
                int near = 0;
                // The comparison is strict, so of two equally near candidates the earlier one in
                // the list wins.
                for (int i = 1; i < found.Count; i++) if (DistanceXZ(found[i].Pos, from) < DistanceXZ(found[near].Pos, from)) near = i;
                from = found[near].Pos;
                job.Targets.Add(found[near]);
                found.RemoveAt(near);
            }
        }

        /// <summary>
        /// The resolved pickable's live component, looked up by its ZDO: the stored component is not trusted
        /// across frames, the ZDO id is.
        /// </summary>
        private static Pickable FindPickable(HarvestTarget t)
        {
            if (t.Prefab == null || ZNetScene.instance == null) return null;
            // The id must be two numbers joined by a colon, as Containers.Id writes it. Otherwise
            // the parse throws.
            string[] parts = t.Id.Split(':');
            GameObject go = ZNetScene.instance.FindInstance(new ZDOID(long.Parse(parts[0], CultureInfo.InvariantCulture), uint.Parse(parts[1], CultureInfo.InvariantCulture)));
            return go != null ? go.GetComponentInChildren<Pickable>() : null;
        }

        /// <summary>
        /// Stamping the time on every step change lets a step measure its own wait, as Confirm does
        /// with its 1.5 s.
        /// </summary>
        private static void Enter(HarvestJob job, HarvestStep step) { job.Step = step; job.StepSinceMs = job.Clock.ElapsedMilliseconds; }

        /// <summary>Marks the current target with its cause and moves on.</summary>
        private static void SkipHarvest(HarvestJob job, string result)
        {
            // A skip does not clear Unreachable; only a confirmed pick does.
            job.Targets[job.Index].Result = result;
            job.Index++;
            Enter(job, HarvestStep.Next);
        }

        private static void FinishHarvest(HarvestJob job, string reason)
        {
            job.Stopped = reason;
            // A job stopped before resolving, for example on a missing player at the first tick,
            // leaves Body null.
            if (job.Resolved) job.Body = HarvestJson(job);
            Finish(job, reason);
        }

        private static string HarvestJson(HarvestJob job)
        {
            // Every target falls into exactly one count, so picked, skipped and notAttempted
            // always add up to requested. Three targets with results picked, gone and null give 1,
            // 1 and 1.
            int picked = 0, skipped = 0, notAttempted = 0;
            ResultState.Counts byState = new ResultState.Counts();
            foreach (HarvestTarget t in job.Targets)
            {
                // Each row's state is tallied as ResultState maps it, with a null result treated
                // as not_attempted.
                byState.Add(ResultState.Row("harvest", t.Result ?? "not_attempted").State, 1);
                if (t.Result == "picked") picked++;
                else if (t.Result == null) notAttempted++;
                else skipped++;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"stopped\":").Append(Json.Str(job.Stopped))
              .Append(ResultState.StopJson("harvest", job.Stopped));
            if (job.Error != null) sb.Append(",\"error\":").Append(Json.Str(job.Error));
            sb.Append(",\"requested\":").Append(Containers.N(job.Targets.Count))
              .Append(",\"picked\":").Append(Containers.N(picked))
              .Append(",\"skipped\":").Append(Containers.N(skipped))
              .Append(",\"notAttempted\":").Append(Containers.N(notAttempted))
              .Append(byState.Json())
              .Append(",\"elapsedMs\":").Append(job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
              .Append(",\"results\":[");
            for (int i = 0; i < job.Targets.Count; i++)
            {
                HarvestTarget t = job.Targets[i];
                // A comma is written before every row except the first.
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(Json.Str(t.Id))
                  .Append(",\"prefab\":").Append(Json.Str(t.Prefab))
                  .Append(",\"x\":").Append(N(t.Pos.x)).Append(",\"z\":").Append(N(t.Pos.z))
                  .Append(",\"result\":").Append(Json.Str(t.Result ?? "not_attempted"))
                  .Append(ResultState.RowJson("harvest", t.Result ?? "not_attempted"))
                  .Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

#endregion

#region building, repair and removal

        /// <summary>
        /// Repairs or removes one placed piece with a hammer from the player's inventory, brought into hand
        /// first. The game's own gates do the deciding — reach, stamina, the tool's build menu, no-build and
        /// private zones, stations and the piece's own removal flags — so a refusal reads back as its own word
        /// instead of a success.
        /// </summary>
        public static string PieceAction(string id, Vector3? point, bool repair, bool pickup = false)
        {
            // Pickup applies only to removals. A repair request always has it off.
            PieceJob job = new PieceJob { Id = id, Point = point, Repair = repair, Pickup = pickup && !repair };
            if (!Begin(job)) return Json.Error("busy");
            // Await waits 8000 ms, the same limit TickPiece checks on the job's own clock.
            if (!Await(job, 8000)) return Json.Error("timed out waiting for the game to tick");
            // An error takes precedence over a body. With neither set, the stop word alone is
            // turned into an error.
            return job.Error ?? job.Body ?? Interaction.Err(job.Stopped);
        }

        /// <summary>Drives one repair or one removal: resolve the piece, hold the tool in hand, then act once the
        /// game's own delay since the last tool use has passed: placeDelay for repairs, removeDelay for
        /// removals.</summary>
        private static void TickPiece(PieceJob job)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { FailPiece(job, "not_in_game", null); return; }
            // A timeout during step 1 means the equip never completed, so only then does it get a
            // detail.
            if (job.Clock.ElapsedMilliseconds > 8000) { FailPiece(job, "timeout", job.Step == 1 ? "the hammer did not come into hand" : null); return; }
            switch (job.Step)
            {
                case 0:   // resolve the named object and find a hammer that can act on it
                    GameObject root;
                    // Point is passed along with the id and may be null.
                    string stop = Interaction.Resolve<Piece>(p, job.Id, job.Point, out root);
                    // Resolve's stop word becomes the job's Error as it is, not wrapped by
                    // Interaction.Err.
                    if (stop != null) { job.Error = stop; Finish(job, "error"); return; }
                    // Only objects with a Piece component on themselves or a child are accepted.
                    if (PieceOf(root) == null) { FailPiece(job, "unsupported", Interaction.PrefabOf(root) + " is not a built piece (no Piece component), so the hammer cannot " + (job.Repair ? "repair" : "remove") + " it"); return; }
                    job.Root = root;
                    job.Tool = FindHammer(p, job.Repair);
                    if (job.Tool == null) { FailPiece(job, "no_tool", "carry a hammer (a tool whose build menu can " + (job.Repair ? "repair" : "remove pieces") + ")"); return; }
                    // Equipping is only started here. Step 1 waits for it to finish on later
                    // ticks.
                    if (!p.IsItemEquiped(job.Tool)) p.EquipItem(job.Tool, true);   // the next step waits for the equip
                    job.Step = 1;
                    return;
                case 1:   // equipping is asynchronous; acting needs it done
                    // The job moves to step 2 only once the tool is equipped and the player is in
                    // place mode.
                    if (p.IsItemEquiped(job.Tool) && p.InPlaceMode()) job.Step = 2;
                    return;
                case 3:   // a removal with pickup watches the ground for the ItemDrops it created
                    TickPickup(job, p); return;
            }
            // Step 2 has no case of its own. It falls through to the gates below every tick until
            // they pass.
            if (p.InAttack() || p.InDodge()) return;
            float gap = job.Repair ? p.m_placeDelay : p.m_removeDelay;
            // The gap comes from the game's own delays. With a removeDelay of 0.25 and a last tool
            // use at 10.0, the removal happens on the first tick after 10.25.
            if (Time.time - LastToolUseTimeRef(p) <= gap) return;
            // Both methods either finish the job or, for a removal with pickup, move it to step 3,
            // so each acts at most once.
            if (job.Repair) RepairNow(job, p); else RemoveNow(job, p);
        }

        /// A tool from the inventory whose build menu can repair (it holds a repair piece) or remove pieces;
        /// an equipped one is preferred.
        private static ItemDrop.ItemData FindHammer(Player p, bool repair)
        {
            ItemDrop.ItemData equipped = null;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                PieceTable table = item.m_shared.m_buildPieces;
                if (table == null || !(repair ? HasRepairPiece(table) : table.m_canRemovePieces)) continue;
                // The first qualifying item is kept unless a later qualifying item is equipped. An
                // equipped item found first is never replaced by an unequipped one.
                if (equipped == null || p.IsItemEquiped(item)) equipped = item;   // the equipped tool wins when it qualifies
            }
            return equipped;
        }

        private static bool HasRepairPiece(PieceTable table)
        {
            foreach (GameObject prefab in table.m_pieces)
                if (prefab != null && prefab.GetComponent<Piece>() is Piece piece && piece.m_repairPiece) return true;
            return false;
        }

        /// The Piece on the resolved object itself, or else on one of its children.
        private static Piece PieceOf(GameObject root) { return root.GetComponent<Piece>() ?? root.GetComponentInChildren<Piece>(); }

        /// The reach check both gestures apply first, so a piece beyond the player's place distance answers as
        /// its own word instead of a swing.
        private static string ReachError(Player p, Piece piece)
        {
            float dist = InteractReach.FromEye(p, piece.gameObject);
            // The negated test also treats a NaN distance as out of reach. A distance exactly
            // equal to the reach counts as too far.
            return !(dist < p.m_maxPlaceDistance)
                ? Containers.N(dist) + " m from the player's eye (reach " + Containers.N(p.m_maxPlaceDistance) + " m); walk to it first"
                : null;
        }

        /// <summary>Repairs the resolved piece through the game's own repair method, with HoveringPieceRef set to
        /// it, and reads its health before and after.</summary>
        private static void RepairNow(PieceJob job, Player p)
        {
            Piece piece = job.Root != null ? PieceOf(job.Root) : null;
            if (piece == null) { FailPiece(job, "gone", null); return; }
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear == null) { FailPiece(job, "unsupported", Interaction.PrefabOf(job.Root) + " has no health to repair"); return; }
            string reach = ReachError(p, piece);
            if (reach != null) { FailPiece(job, "too_far", reach); return; }
            // The tool's attack stamina has to be available before the repair is tried.
            if (!p.HaveStamina(job.Tool.m_shared.m_attack.m_attackStamina)) { FailPiece(job, "no_stamina", null); return; }
            float before = wear.GetHealthPercentage();
            LookToward(p, piece.transform.position);
            // The capture is closed and a body written in the finally block, whichever way the
            // repair call ends.
            Interaction.BeginCapture();
            try { HoveringPieceRef(p) = piece; PlayerRepair.Invoke(p, new object[] { job.Tool, piece }); }
            finally { job.Body = PieceBody(job, p, piece, wear.GetHealthPercentage() > before ? "repaired" : "not_repaired", before, wear.GetHealthPercentage(), Interaction.EndCapture()); }
            Finish(job, "done");
        }

        /// <summary>Removes the resolved piece under Player.RemovePiece's gates — the tool's build menu, the
        /// piece's removal flag, the no-build and private-zone checks, the station check, CanBeRemoved — and
        /// then applies the swing, stamina, durability and effects the game's own removal does.</summary>
        private static void RemoveNow(PieceJob job, Player p)
        {
            Piece piece = job.Root != null ? PieceOf(job.Root) : null;
            if (piece == null) { FailPiece(job, "gone", null); return; }
            string reach = ReachError(p, piece);
            if (reach != null) { FailPiece(job, "too_far", reach); return; }
            if (!p.HaveStamina(job.Tool.m_shared.m_attack.m_attackStamina)) { FailPiece(job, "no_stamina", null); return; }
            WearNTear wear = piece.GetComponent<WearNTear>();
            Interaction.BeginCapture();
            string stop = null;
            try
            {
                // feasts and item pieces fall under the build menu's feast flag, everything else under its piece flag
                ItemDrop fitem = piece.GetComponent<ItemDrop>();
                bool feast = piece.GetComponent<Feast>() != null || (fitem != null && fitem.IsPiece());
                PieceTable table = job.Tool.m_shared.m_buildPieces;
                // The gates run in a fixed order, and the first one that fails names the stop
                // word, so the order decides which reason is reported when several apply.
                if (feast ? !table.m_canRemoveFeasts : !table.m_canRemovePieces)
                    stop = "wrong_tool";
                else if (!piece.m_canBeRemoved)   // the per-instance canBeRemoved flag RemovePiece checks
                    stop = "cannot_be_removed";
                else if (Location.IsInsideNoBuildLocation(piece.transform.position))
                { p.Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); stop = "no_build_zone"; }
                else if (!PrivateArea.CheckAccess(piece.transform.position))
                { p.Message(MessageHud.MessageType.Center, "$msg_privatezone"); stop = "private_zone"; }
                else if (!(PlayerCheckCanRemovePiece.Invoke(p, new object[] { piece }) is bool allowed && allowed))
                    stop = "missing_station";
                else if (piece.GetComponent<ZNetView>() == null) stop = "cannot_be_removed";
                else if (!piece.CanBeRemoved()) { p.Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); stop = "cannot_remove_now"; }
                else if (wear == null) stop = "unsupported";
                // This branch is reached only when every gate passed, the WearNTear check
                // included.
                if (stop == null)
                {
                    var removedName = piece.m_name;
                    var piecePos = piece.transform.position;
                    // The ground is checked before the piece is removed, so this snapshot cannot
                    // include the removal's own drops.
                    if (job.Pickup) job.DropsBefore = DropIdsNear(piecePos);   // drops already on the ground stay out of the take
                    LookToward(p, piecePos);
                    // The piece's IRemoved handler, if any, runs before WearNTear removes the
                    // piece.
                    piece.GetComponent<IRemoved>()?.OnRemoved();
                    wear.Remove();
                    ItemDrop.ItemData tool = job.Tool;
                    p.FaceLookDirection();
                    ZanimRef(p)?.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
                    // Recording the use time makes TickPiece's delay gate count from this removal.
                    LastToolUseTimeRef(p) = Time.time;
                    p.AddNoise(50f);
                    // Stamina is spent only when the build-stamina call returns a float.
                    if (PlayerGetBuildStamina.Invoke(p, null) is float cost) p.UseStamina(cost);
                    // The debt counter is raised only while it is below 20, and only for a build
                    // menu that has a skill.
                    if (PlayerBuildPieces.GetValue(p) is PieceTable buildMenu && buildMenu.m_skill != Skills.SkillType.None && BuildRemoveDebtRef(p) < 20)
                    {
                        BuildRemoveDebtRef(p)++;
                        if (buildMenu.m_skill == Skills.SkillType.Crafting) Game.instance.IncrementPlayerStat((PlayerStatType)170, 1f);
                    }
                    // Durability drops by the tool's place durability times the game's durability
                    // rate, and only for tools that use durability.
                    if (tool.m_shared.m_useDurability && PlayerGetPlaceDurability.Invoke(p, new object[] { tool }) is float durabilityCost)
                        tool.m_durability -= durabilityCost * Game.m_durabilityRate;
                    tool.m_shared.m_destroyEffect.Create(piecePos, Quaternion.identity, null, 1f, -1, p.GetZDOID());
                    if (job.Pickup)
                    {
                        // the drops spawn after the removal, so collecting them is a tick-loop step that keeps the
                        // messages captured so far
                        job.Messages = new List<string> { Interaction.EndCapture() };
                        job.RemovedName = removedName; job.RemovedAt = piecePos; job.RemovedMs = job.Clock.ElapsedMilliseconds;
                        job.Drops = new Dictionary<int, ItemDrop>(); job.DropItems = new Dictionary<int, KeyValuePair<string, int>>(); job.Picked = new List<string>();
                        // Moving to step 3 makes the next ticks run TickPickup. Returning here
                        // runs the finally block, which leaves Error unset because Step is 3, and
                        // skips Finish so the job stays alive.
                        job.Step = 3;
                        return;
                    }
                    // Without pickup, the body carries the removed name and position because the
                    // piece object is gone.
                    job.Body = PieceBody(job, p, null, "removed", float.NaN, float.NaN, Interaction.EndCapture(), removedName, piecePos);
                }
            }
            finally { if (job.Body == null && job.Step != 3) { string messages = Interaction.EndCapture(); job.Error = "{\"ok\":false,\"error\":" + Json.Str(stop ?? "error") + ",\"detail\":" + Json.Str(stop == "unsupported" ? "only WearNTear pieces are removed" : null) + ",\"messages\":" + messages + "}"; } }
            // When a gate stopped the removal, the finally block above has already wrapped its
            // stop word and the captured messages into Error. A detail is given only for
            // unsupported.
            Finish(job, "done");
        }

        /// Which ItemDrops already lie within 8 m of the removed piece, so the watch counts only the drops it made.
        private static HashSet<int> DropIdsNear(Vector3 pos)
        {
            HashSet<int> ids = new HashSet<int>();
            // The 8 m radius must match the one TickPickup uses, or drops that were already there
            // could be counted as new.
            foreach (ItemDrop d in ItemDropInstancesRef())
                if (d != null && Vector3.Distance(d.transform.position, pos) <= 8f) ids.Add(d.GetInstanceID());
            return ids;
        }

        /// <summary>
        /// Collects the ItemDrops the removal made and takes each through its own Use. Once the drops are all
        /// taken, or 1.5 s have passed, writes the body with what was picked and what was left.
        /// </summary>
        private static void TickPickup(PieceJob job, Player p)
        {
            // collect the drops the removal made: new instances near the removed piece, not accounted for yet
            foreach (ItemDrop d in ItemDropInstancesRef())
            {
                // Drops already on the ground before the removal, drops already tracked, and drops
                // more than 8 m away are skipped.
                if (d == null || job.DropsBefore.Contains(d.GetInstanceID()) || job.Drops.ContainsKey(d.GetInstanceID())
                    || Vector3.Distance(d.transform.position, job.RemovedAt) > 8f) continue;
                job.Drops[d.GetInstanceID()] = d;
                // The name and stack are recorded when a drop is first seen, so AddPicked can
                // still report it after the object is gone.
                job.DropItems[d.GetInstanceID()] = new KeyValuePair<string, int>(d.m_itemData.m_shared.m_name, d.m_itemData.m_stack);
            }
            // take each one through its own Use
            foreach (int key in new List<int>(job.Drops.Keys))
            {
                ItemDrop d = job.Drops[key];
                ZNetView view = d != null ? d.GetComponent<ZNetView>() : null;
                // A drop that is destroyed or no longer valid before this job used it is reported
                // with "auto".
                if (view == null || !view.IsValid()) { AddPicked(job, key, "auto"); continue; }   // picked up already
                // A drop that cannot be taken yet stays in Drops and is tried again on the next
                // tick.
                if (p.InAttack() || p.InDodge() || !d.CanPickup(true) || Interaction.Guard(p, d.gameObject) != null) continue;
                Interaction.BeginCapture();
                try { Interaction.Use(p, d, false, false); }
                finally { job.Messages.Add(Interaction.EndCapture()); }
                // The drop counts as taken by Use only if its view is invalid right after the
                // call. Otherwise it waits for a later tick.
                if (!view.IsValid()) AddPicked(job, key, "use");
            }
            // Waiting goes on for 1.5 s after the removal unless every drop found has been taken
            // and at least one was. If all drops are taken at 400 ms the job ends then, but with
            // nothing found yet it waits, since the drops may not have spawned.
            if (job.Clock.ElapsedMilliseconds - job.RemovedMs < 1500 && (job.Drops.Count > 0 || job.Picked.Count == 0)) return;
            StringBuilder left = new StringBuilder("[");
            foreach (ItemDrop d in job.Drops.Values)
            {
                if (d == null) continue;
                if (left.Length > 1) left.Append(',');
                // The reason for a leftover drop is checked in order: not the owner, then out of
                // reach by the guard, else simply not picked.
                string reason = !d.CanPickup(false) ? "not_owner" : Interaction.Guard(p, d.gameObject) != null ? "too_far" : "not_picked";
                left.Append("{\"id\":").Append(Json.Str(Interaction.IdOf(d.gameObject))).Append(",\"item\":").Append(Json.Str(d.m_itemData.m_shared.m_name))
                    .Append(",\"stack\":").Append(Containers.N(d.m_itemData.m_stack)).Append(",\"pos\":").Append(Containers.Vec(d.transform.position))
                    .Append(",\"distance\":").Append(Containers.N(InteractReach.FromEye(p, d.gameObject))).Append(",\"reason\":").Append(Json.Str(reason)).Append('}');
            }
            left.Append(']');
            // The piece is passed as null, so the prefab field falls back to the removed piece's
            // name.
            string body = PieceBody(job, p, null, "removed", float.NaN, float.NaN, MergeMessages(job.Messages), job.RemovedName, job.RemovedAt);
            // splice picked and left in before the body's closing brace
            job.Body = body.Substring(0, body.Length - 1)
                + ",\"picked\":[" + string.Join(",", job.Picked) + "],\"left\":" + left + "}";
            Finish(job, "done");
        }

        private static void AddPicked(PieceJob job, int key, string by)
        {
            KeyValuePair<string, int> item = job.DropItems[key];
            // Each entry is stored as finished JSON text and joined into the array when the body
            // is written.
            job.Picked.Add("{\"item\":" + Json.Str(item.Key) + ",\"stack\":" + Containers.N(item.Value) + ",\"by\":" + Json.Str(by) + "}");
            job.Drops.Remove(key);
        }

        /// <summary>Several captured message arrays become one array: each is taken apart and rejoined.</summary>
        private static string MergeMessages(List<string> arrays)
        {
            List<string> inner = new List<string>();
            // Each capture is taken to be JSON array text, and an empty "[]" is dropped. Captures
            // "[1]", "[]" and "[2]" merge into "[1,2]".
            foreach (string a in arrays) if (a.Length > 2) inner.Add(a.Substring(1, a.Length - 2));
            return "[" + string.Join(",", inner) + "]";
        }

        private static string PieceBody(PieceJob job, Player p, Piece piece, string result, float before, float after, string messages, string removedName = null, Vector3? removedAt = null)
        {
            StringBuilder sb = new StringBuilder();
            // The piece's own id is used only when the job has no id.
            sb.Append("{\"ok\":true,\"id\":").Append(Json.Str(job.Id ?? (piece != null ? Interaction.IdOf(piece.gameObject) : null)))
              .Append(",\"prefab\":").Append(Json.Str(piece != null ? Interaction.PrefabOf(piece.gameObject) : removedName))
              .Append(",\"result\":").Append(Json.Str(result));
            if (removedAt != null) sb.Append(",\"pos\":").Append(Containers.Vec(removedAt.Value));
            // A NaN before-health marks a removal, and then both health fields are left out.
            if (!float.IsNaN(before)) sb.Append(",\"healthBefore\":").Append(Containers.N(before)).Append(",\"healthAfter\":").Append(Containers.N(after));
            sb.Append(",\"tool\":").Append(Json.Str(Consume.PrefabName(job.Tool)))
              .Append(",\"toolDurability\":").Append(job.Tool.m_shared.m_useDurability ? Containers.N(job.Tool.m_durability) : "null")
              .Append(",\"stamina\":").Append(Containers.N(p.GetStamina()))
              .Append(",\"messages\":").Append(messages)
              .Append(",\"elapsedMs\":").Append(job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
              .Append('}');
            return sb.ToString();
        }

        private static void FailPiece(PieceJob job, string error, string detail)
        {
            // The error JSON is built from the stop word and the optional detail, and the same
            // word ends the job.
            job.Error = Interaction.Err(error, detail);
            Finish(job, error);
        }

#endregion

#region planting

        /// <summary>Runs a planting job to completion and reads its plan back.</summary>
        public static string Plant(PlantRequest req)
        {
            PlantJob job = new PlantJob { Request = req, TimeoutMs = req.TimeoutMs };
            if (!Begin(job)) return Json.Error("busy");
            if (!Await(job, job.TimeoutMs)) return Json.Error("timed out waiting for the game to tick");
            // With no plan, or an error before the first step was done, the call returns an error
            // without a body. After some progress, an error is returned inside the plan body as
            // "error: " followed by the message.
            if (job.Plan == null || (job.Error != null && job.Index == 0))
                return Json.Error(job.Error ?? (job.Stopped == "not_in_game" ? "not in game" : job.Stopped));
            string stopped = job.Error != null ? "error: " + job.Error : job.Stopped;
            long elapsed = job.Clock.ElapsedMilliseconds;
            // the plan is read back on the game thread; if that does not answer within 5 s it is written
            // without the player
            string body; Exception ex;
            // A false return means the game thread did not answer within 5 s, so the plan is
            // written on this thread without the player. A true return with an exception becomes
            // an error.
            if (!MainThreadDispatcher.RunBlocking(() => Planting.PlanJson(job.Plan, false, stopped, elapsed, Player.m_localPlayer), 5000, out body, out ex))
                body = Planting.PlanJson(job.Plan, false, stopped, elapsed, null);
            else if (ex != null) return Json.Error(ex.Message);
            return body;
        }
#endregion
    }
}
