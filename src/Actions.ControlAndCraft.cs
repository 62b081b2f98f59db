/*
 * Turns agent requests into game actions that play out over game ticks: the public entry points
 * build a job, hand it to Begin, wait in Await, then return the JSON body or error the tick
 * methods left on it. For control jobs, InjectControl writes a held key or a single press into the
 * input flags it is given, while TickControl watches the player, records what actually happened
 * and decides when the job ends; both read and advance the job's shared frame counter. Crafting
 * resolves its station and recipe once, can pull short materials in through a chain of
 * TransferJobs, then repeats a precheck, a wait for the game's craft duration and one craft
 * through InventoryGui's own method, with the window's fields swapped in and put back. Repair runs
 * at once inside WithStation, and every result is built as JSON by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Debug = UnityEngine.Debug;
using Time = UnityEngine.Time;
using UnityEngine;
using HarmonyLib;

namespace ValheimMCP
{
    // Actions: the verbs, and the game-tick jobs behind them - faked control input,
    // the guardian power, crafting with optional material pulls, repair and harvest.
    internal static partial class Actions
    {
        /// <summary>
        /// Stops early when there is no local player or the player is dead, and otherwise records
        /// what the game did (attack, dodge, block, airborne) in the job's Saw flags, so the result
        /// can tell whether the faked input took effect.
        /// </summary>
        private static void TickControl(ControlJob job)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Finish(job, "not_in_game"); return; }
            if (p.IsDead()) { Finish(job, "dead"); return; }

            // Overwritten on every tick, so the finished job carries the player's latest stamina
            // and crouch state.
            job.Stamina = p.GetStamina();
            job.Crouching = p.IsCrouching();
            if (p.InAttack()) job.SawAttack = true;
            if (p.InDodge()) job.SawDodge = true;
            if (p.IsBlocking()) job.SawBlock = true;
            // Requires Frames above zero, so a player who was already in the air before any input
            // was injected is not counted as a jump.
            if (!p.IsOnGround() && job.Frames > 0) job.SawJump = true;

            // The limit is the hold plus 2500 ms, so a 1000 ms hold gives up after 3500 ms. It is
            // checked after the observations, so this tick's state is still recorded.
            if (job.Clock.ElapsedMilliseconds > job.HoldMs + 2500) { Finish(job, "timeout"); return; }

            switch (job.Action)
            {
                case "jump":
                case "crouch":
                case "dodge":
                    // Edge actions end once their single press has been injected and more than 300
                    // ms have passed, which leaves that much time of ticks for the Saw flags to
                    // register the move.
                    if (job.Frames >= 1 && job.Clock.ElapsedMilliseconds > 300) Finish(job, "completed");
                    break;
                default:
                    // 2-tick margin after release so the game sees the not-pressed state.
                    if (job.Released && job.AfterRelease >= 2) Finish(job, "completed");
                    break;
            }
        }

        /// <summary>
        /// Hold actions are timed from their first injection. Every call before the hold time is up
        /// holds the key, and the first call also sets the press flag. After that the job is marked
        /// Released and each later call only counts AfterRelease, which TickControl waits on. Edge
        /// actions (jump, crouch, dodge) set their flag on the first call only. Frames goes up on
        /// every call.
        /// </summary>
        private static void InjectControl(ControlJob job, ref Vector3 movedir,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool dodge)
        {
            long elapsed = job.Clock.ElapsedMilliseconds;
            if (job.Action != "jump" && job.Action != "crouch" && job.Action != "dodge") {
                if (!job.Released) {
                    // A negative HoldStartMs means no input has been injected yet. For example, a
                    // first call at 120 ms with HoldMs 500 keeps the key down until elapsed
                    // reaches 620.
                    if (job.HoldStartMs < 0) job.HoldStartMs = elapsed;
                    // The press flag is true only on the very first call, so the game sees one
                    // press followed by a held key.
                    bool once = job.Frames == 0;
                    if (elapsed - job.HoldStartMs < job.HoldMs) {
                        // Hold-type actions keep the key down every frame until release.
                        switch (job.Action) {
                            case "block": block = once; blockHold = true; break;
                            case "attack": attack = once; attackHold = true; break;
                            // Any other hold action name is treated as a secondary attack.
                            default: secondaryAttack = once; secondaryAttackHold = true; break;
                        }
                    } else {
                        job.Released = true;
                        // On the release call, if ToggleBlockRef returns true for the local
                        // player, one extra block press is sent.
                        if (job.Action == "block" && ToggleBlockRef(Player.m_localPlayer)) block = true;
                    }
                } else job.AfterRelease++;
            } else if (job.Frames == 0) {
                // Edge actions: one live frame.
                if (job.Action == "jump") jump = true;
                else if (job.Action == "crouch") crouch = true;
                else {
                    // A dodge also uses the job's MoveDir as the movement direction, for that one
                    // frame only. Later calls leave movedir as the caller passed it.
                    dodge = true;
                    movedir = job.MoveDir;
                }
            }
            // Counted on every call, including those after release. TickControl reads it to know
            // the first press has gone out.
            job.Frames++;
        }

        // The guardian power, through the game's own StartGuardianPower entry.
        public static string UseGuardianPower()
        {
            // Nothing is attempted unless a power is chosen and its cooldown has run out. Each
            // refusal returns its own error shape.
            Player p = Player.m_localPlayer;
            if (p == null) return Json.Error("not_in_game");
            StatusEffect effect; float cooldown;
            // Reports the selected power and its remaining cooldown. A null effect means no power
            // has been chosen.
            p.GetGuardianPowerHUD(out effect, out cooldown);
            if (effect == null) return Json.Error("no guardian power chosen (pick one at a guardian stone with interact)");
            // The not_ready reply is a JSON object built by hand, so it can carry the power name
            // and the remaining cooldown beside the error.
            if (cooldown > 0f) return "{\"ok\":false,\"error\":\"not_ready\",\"power\":" + Json.Str(effect.name) + ",\"cooldown\":" + N(cooldown) + "}";
            // Game messages raised while the power starts are captured. EndCapture's result is
            // spliced in as-is, as the value of the messages field.
            Interaction.BeginCapture();
            bool used = p.StartGuardianPower();
            string msgs = Interaction.EndCapture();
            // ok mirrors StartGuardianPower's return value, and the refused error is added only
            // when that value is false.
            return "{\"ok\":" + B(used) + (used ? "" : ",\"error\":\"refused\"") +
                ",\"power\":" + Json.Str(effect.name) + ",\"name\":" + Json.Str(effect.m_name) +
                ",\"messages\":" + msgs + "}";
        }

        // Craft one item, or upgrade one. pull moves a short amount out of nearby
        // containers first, through TransferJob.
        public static string Craft(string stationId, System.Nullable<Vector3> stationPoint, string item, string recipe, bool upgrade,
            int variant, int count, bool pull, bool multi, int timeoutMs)
        {
            // A multi craft makes InventoryGui's multi-craft amount in one round (see MultiTimes),
            // so Count is forced to 1 for it.
            CraftJob job = new CraftJob {
                StationId = stationId, StationPoint = stationPoint, Item = item, RecipeName = recipe,
                Upgrade = upgrade, Variant = variant, Count = multi ? 1 : count,
                Pull = pull, Multi = multi, TimeoutMs = timeoutMs };
            // A false from Begin is reported as busy, and a false from Await as a tick timeout.
            // Neither reply carries any job details.
            if (!Begin(job)) return Json.Error("busy");
            if (!Await(job, timeoutMs)) return Json.Error("timed out waiting for the game to tick");
            // With pull on, the pulled array is spliced into the error object by cutting off its
            // final brace, so Error must be an object ending in '}'. For example
            // {"ok":false,"error":"x"} becomes {"ok":false,"error":"x","pulled":[...]}.
            if (job.Error != null) return job.Pull
                ? job.Error.Substring(0, job.Error.Length - 1) + ",\"pulled\":" + PulledJson(job) + "}" : job.Error;
            // FinishCraft sets Body. Without it, the report is built here with live set to false,
            // which uses the names the call gave.
            return job.Body ?? CraftJson(job, false);
        }

        /// <summary>
        /// Each tick runs the same order: player checks, timeout, window conflict, a one-time
        /// resolve, station usability, material pulls, and then the craft cycle. FailCraft leaves
        /// only an error, while FinishCraft leaves a full report with the progress so far. Which
        /// one is used depends on whether anything has been crafted yet.
        /// </summary>
        private static void TickCraft(CraftJob job)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { FailCraft(job, "not_in_game", null); return; }
            if (p.IsDead()) { FinishCraft(job, "dead"); return; }
            if (job.Clock.ElapsedMilliseconds > job.TimeoutMs) { FinishCraft(job, "timeout"); return; }

            // The conflict is a visible inventory window with no station, or with a station other
            // than the resolved one. An open window at a station is allowed before the resolve,
            // because ResolveCraft then adopts it or checks it against the requested station.
            CraftingStation win = CraftOptions.WindowStation(p);
            if (InventoryGui.IsVisible() && (win == null || (job.Resolved && win != job.Station))) {
                // The player's window took our place.
                if (!job.Resolved) { FailCraft(job, "gui_open", GuiOpenDetail); return; }
                FinishCraft(job, "gui_open");
                return;
            }

            if (!job.Resolved) {
                // Set before ResolveCraft runs, so the resolve is tried only once even when it
                // fails.
                job.Resolved = true;
                string rerr = ResolveCraft(job, p, win);
                if (rerr != null) { job.Error = rerr;
                    // When ResolveCraft returns GuiOpenError, the job stops with gui_open. Any
                    // other resolve failure stops with error.
                    Finish(job, rerr == GuiOpenError ? "gui_open" : "error"); return; }
            }
            string busy;
            // Checked every tick, since the player can walk away mid-queue. Once something has
            // been crafted, this becomes a stop with a partial report rather than an error.
            if (job.Station != null && !StationUsable(job.Station, p, out busy))
            {
                if (job.Crafted == 0) FailCraft(job, "station_unusable", busy);
                else FinishCraft(job, "station_unusable");
                return;
            }

            // TickPull returns false while moves are still planned or running, so no precheck or
            // craft starts until the pulls are done.
            if (job.Pull && !TickPull(job, p)) return;

            // A negative WaitUntil means the next round has not been scheduled. The precheck
            // passes, the craft time is set, and the tick returns, so the craft happens on a later
            // tick. For example, a 2 s duration at Time.time 100 crafts on the first tick at 102
            // or later.
            if (job.WaitUntil < 0)
            {
                // Re-checked every time: the queue runs against the inventory as it is now.
                string fail; ItemDrop.ItemData copy;
                fail = CraftPrecheck(job, p, out copy);
                if (fail != null) {
                    if (job.Crafted == 0) job.Error = fail;
                    // A failure before any craft is the job's error. A failure after at least one
                    // craft only stops the job with the reason requirements.
                    FinishCraft(job, job.Crafted == 0 ? "error" : "requirements"); return; }
                job.WaitUntil = Time.time + CraftDuration(job, copy);
                return;
            }
            if (Time.time < job.WaitUntil) return;
            // Reset so that the next round prechecks and waits again.
            job.WaitUntil = -1;

            DoOneCraft(job, p);
            // DoOneCraft may already have stopped the job. An upgrade is always a single round,
            // while crafting repeats until Crafted reaches Count.
            if (job.Stopped != null) return;
            if (job.Upgrade || job.Crafted >= job.Count) FinishCraft(job, "completed");
        }

        // Distance first, then the station's own CheckUsable, with the game's messages captured.
        private static bool StationUsable(CraftingStation st, Player p, out string why)
        {
            // why stays null when the station is usable. Otherwise it holds the first reason
            // found: distance first, then the station's own check.
            why = null;
            if (!st.InUseDistance(p))
            {
                Vector3 at = st.transform.position;
                // Reports the player's distance, the station's position and its use distance. This
                // reason is also the detail of station_unusable.
                why = Containers.N(Vector3.Distance(p.transform.position, at)) + " m from the station's point (" +
                    Containers.N(at.x) + ", " + Containers.N(at.y) + ", " + Containers.N(at.z) + "), used within " +
                    Containers.N(st.m_useDistance) + " m of it, height included; walk to it first";
                return false;
            }
            Interaction.BeginCapture();
            bool ok = st.CheckUsable(p, true);
            // The captured game messages are read as strings and joined with "; ". A generic
            // reason is used only when the game said nothing.
            string say = string.Join("; ", MiniJsonStrings(Interaction.EndCapture()));
            if (!ok) why = say.Length > 0 ? say : "the station is not usable";
            return ok;
        }

        // Item names: prefab name, shared name or localized name, case-insensitive.
        private static string ResolveCraft(CraftJob job, Player p, CraftingStation window)
        {
            // An explicit station id or point takes priority. When a window is open to a different
            // station, or the lookup fails while a window is open, the result is GuiOpenError
            // rather than the lookup error.
            if (job.StationId != null || job.StationPoint.HasValue)
            {
                GameObject obj;
                string err = Interaction.Resolve<CraftingStation>(p, job.StationId, job.StationPoint, out obj);
                if (err != null) return window != null ? GuiOpenError : err;
                job.Station = obj.GetComponentInChildren<CraftingStation>();
                if (window != null && job.Station != window) return GuiOpenError;
                if (job.Station == null) return Interaction.Err("not_found", Interaction.PrefabOf(obj) + " is not a crafting station");
                string busy;
                if (!StationUsable(job.Station, p, out busy)) return Interaction.Err("station_unusable", busy);
            }
            else if (window != null)
            {
                job.Station = window; // crafting here, at the station the game is using
                string busy;
                if (!StationUsable(job.Station, p, out busy)) return Interaction.Err("station_unusable", busy);
            }

            var available = new List<Recipe>();
            // The player's station is swapped in for the listing, so the recipes are those
            // available at that station, or without a station when it is null.
            WithStation(p, job.Station, delegate
            {
                p.GetAvailableRecipes(ref available);
            });
            // The ordinal SortedSet gives a sorted list of names without duplicates for the
            // "available" part of the error.
            var names = new SortedSet<string>(StringComparer.Ordinal);
            string where = job.Station != null ? "at " + Interaction.PrefabOf(job.Station.gameObject) : "without a station";
            // Recipe names match case-insensitively and the first match wins. The error then lists
            // recipe names, while the item branch below lists item prefab names.
            if (job.RecipeName != null)
            {
                foreach (Recipe r in available)
                {
                    names.Add(r.name);
                    if (job.Recipe == null && string.Equals(r.name, job.RecipeName, StringComparison.OrdinalIgnoreCase)) job.Recipe = r;
                }
                if (job.Recipe == null) return Interaction.Err("unknown_recipe",
                    "recipe '" + job.RecipeName + "' is not craftable " + where + " for this character (available: " + string.Join(", ", names) + ")");
                // When both a recipe and an item are given, the recipe must make that item.
                if (job.Item != null && !RecipeMatches(job.Recipe, job.Item))
                    return Interaction.Err("unknown_recipe", "recipe '" + job.Recipe.name + "' makes " + job.Recipe.m_item.name + ", not '" + job.Item + "'");
            }
            else
            {
                foreach (Recipe r in available)
                {
                    names.Add(r.m_item.name);
                    // When several recipes make the same item, the first one in the list wins.
                    if (job.Recipe == null && RecipeMatches(r, job.Item)) job.Recipe = r;
                }
                if (job.Recipe == null) return Interaction.Err("unknown_recipe",
                    "'" + job.Item + "' is not craftable " + where +
                    " for this character (available: " + string.Join(", ", names) + ")");
            }
            return null;
        }

        /// <summary>
        /// Matches the item's prefab name, its shared name, and its localized name when
        /// Localization.instance exists, all without regard to case.
        /// </summary>
        private static bool RecipeMatches(Recipe r, string query)
        {
            ItemDrop.ItemData.SharedData sh = r.m_item.m_itemData.m_shared;
            if (string.Equals(r.m_item.name, query, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(sh.m_name, query, StringComparison.OrdinalIgnoreCase)) return true;
            var loc = Localization.instance;
            string item = loc != null ? loc.Localize(sh.m_name) : null;
            return item != null && string.Equals(item, query, StringComparison.OrdinalIgnoreCase);
        }

        // Materials are checked in the same terms the game counts: the recipe quality, the
        // station, the global NoCraftCost key.
        private static string CraftPrecheck(CraftJob job, Player p, out ItemDrop.ItemData upgradeItem)
        {
            // upgradeItem is set only for upgrades. It is the copy that the craft will consume.
            upgradeItem = null;
            Recipe recipe = job.Recipe;
            Inventory inv = p.GetInventory();
            // Upgrader stations skip the top-quality check and need free slots for returned
            // resources.
            bool upgrader = job.Station != null && job.Station.m_upgrader;
            int quality = 1;
            if (job.Upgrade)
            {
                upgradeItem = LowestQualityCopy(inv, recipe);
                if (upgradeItem == null) return Interaction.Err("no_item", "no " + recipe.m_item.name + " in the inventory to upgrade");
                // Requirements are priced at the next level, so a copy at quality 2 is checked
                // against quality 3 costs.
                quality = upgradeItem.m_quality + 1;
                if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality && !upgrader)
                    return Interaction.Err("max_quality", recipe.m_item.name + " is already at its top quality " + upgradeItem.m_quality);
            }
            int times = MultiTimes(job);
            bool have = false;
            WithStation(p, job.Station, delegate
            {
                // Run with the station swapped in, so station-level requirements count against the
                // target station.
                have = p.HaveRequirements(recipe, false, quality, times);
            });
            // With the NoCraftCost global key set, missing materials never block the craft.
            if (!have && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
                return Interaction.Err("missing_requirements", "needs " + RequirementText(recipe, quality, job.Station, times) + " and a high enough station level");
            // A fresh item needs a slot.
            if (upgradeItem == null && !inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount * times))
                return Interaction.Err("inventory_full");
            // The upgrader needs a free slot per recoverable resource, plus one.
            if (upgradeItem != null && upgrader)
            {
                // For example, a recipe with three resources, two of them recoverable, needs three
                // empty slots.
                int returning = 0;
                foreach (Piece.Requirement r in recipe.m_resources) if (r.m_recover) returning++;
                if (returning + 1 > inv.GetEmptySlots()) return Interaction.Err("inventory_full", "the upgrader needs empty slots");
            }
            return null;
        }

        private static int MultiTimes(CraftJob job)
        {
            // Read from InventoryGui at each call, so it follows the window's current multi-craft
            // amount.
            return job.Multi ? InventoryGui.instance.m_multiCraftAmount : 1;
        }

        // Upgrades go strictly lowest quality first.
        private static ItemDrop.ItemData LowestQualityCopy(Inventory inv, Recipe recipe)
        {
            // Matched by shared name. Strict less-than keeps the first copy found on ties, so
            // qualities 2, 1, 1 give the first quality-1 copy.
            ItemDrop.ItemData result = null;
            foreach (var it in inv.GetAllItems())
            {
                if (it.m_shared.m_name != recipe.m_item.m_itemData.m_shared.m_name) continue;
                if (result == null || it.m_quality < result.m_quality) result = it;
            }
            return result;
        }

        // "pull" moves short amounts from nearby containers through TransferJob.
        // True once the queue has planned and every move has finished.
        private static bool TickPull(CraftJob job, Player p)
        {
            // The queue is planned on the first call only.
            if (!job.PullPlanned) { job.PullPlanned = true; PlanPull(job, p); }
            // Only one transfer runs at a time, ticked here inline. When it stops, its result is
            // folded in and the call returns false, so the next move starts on a later tick.
            if (job.Transfer != null)
            {
                TransferJob t = job.Transfer;
                TickTransferGuarded(t);
                if (t.Stopped == null) return false;
                job.Transfer = null;
                EndCraftPull(job, t);
                return false;
            }
            // Entries are handled head-first. PullFull ends the whole pass, and true is returned
            // so crafting goes ahead with whatever arrived.
            while (!job.PullFull && job.PullQueue.Count > 0)
            {
                string id = job.PullQueue[0].Key;
                int need = job.PullQueue[0].Value;
                if (job.PullSources == null)
                {
                    // Sources are listed once per item, and cleared again when that item is done.
                    job.PullSources = StationLoad.Sources(p, id);
                    job.PullSource = 0;
                }
                while (need > 0 && job.PullSource < job.PullSources.Count)
                {
                    Container c = job.PullSources[job.PullSource];
                    ZNetView view = c != null ? Containers.NetView(c) : null;
                    // A container without a valid network view counts as holding nothing.
                    int have = view != null && view.IsValid() ? StationLoad.CountOf(c.GetInventory(), id) : 0;
                    // A source that came up empty costs no move.
                    if (have <= 0) { job.PullSource++; continue; }
                    // Moves at most what is short. If 10 are needed and the chest has 4, it moves
                    // 4, EndCraftPull lowers the need to 6, and the next source is tried.
                    job.Transfer = new TransferJob {
                        FromId = Containers.Id(view.GetZDO()), ToId = PlayerSideId,
                        Items = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id },
                        Amount = Math.Min(need, have), Mode = "items", LimitDistance = true };
                    return false;
                }
                // Reached when the need is met or the sources run out. Anything still short is
                // left for CraftPrecheck to report.
                job.PullQueue.RemoveAt(0);
                job.PullSources = null;
            }
            return true;
        }

        // The pull queue, priced once from the recipe's needs in requirement units.
        private static void PlanPull(CraftJob job, Player p)
        {
            // Nothing is planned when crafting is free for this player.
            if (CraftOptions.NoCost(p)) return;
            // A normal craft needs Count rounds, while an upgrade is one round at the next quality
            // of the lowest copy.
            int quality = 1, times = job.Count;
            if (job.Upgrade)
            {
                ItemDrop.ItemData copy = LowestQualityCopy(p.GetInventory(), job.Recipe);
                if (copy == null) return;
                quality = copy.m_quality + 1;
                times = 1;
            }
            List<CraftNeed> all = CraftOptions.Needs(p, job.Recipe, quality, job.Station, StationLoad.Sources(p, null), new Dictionary<string, int>(StringComparer.Ordinal));
            // A multi craft scales every need by the multi-craft amount.
            if (job.Multi) all = CraftOptionsCore.Multiplied(all, MultiTimes(job));
            // Pulls gives one amount per need, and only positive amounts enter the queue, in the
            // order of the needs list.
            int[] pull = CraftOptionsCore.Pulls(all, job.Recipe.m_requireOnlyOneIngredient, times, out _);
            for (int i = 0; i < all.Count; i++)
                if (pull[i] > 0) job.PullQueue.Add(new KeyValuePair<string, int>(all[i].Item, pull[i]));
        }

        private static void EndCraftPull(CraftJob job, TransferJob t)
        {
            // Sums the amount fields of the body's moved array. JSON numbers arrive as doubles and
            // are cast to int.
            int moved = 0;
            if (t.Body != null)
            {
                var d = MiniJson.Parse(t.Body) as Dictionary<string, object>;
                if (d != null)
                {
                    object raw;
                    if (d.TryGetValue("moved", out raw))
                    {
                        var list = raw as List<object>;
                        if (list != null) foreach (object o in list)
                        {
                            var r = o as Dictionary<string, object>;
                            object a;
                            if (r != null && r.TryGetValue("amount", out a) && a is double)
                                moved += (int)(double)a;
                        }
                    }
                    // The target ran out of space: the pass ends early.
                    if (d.TryGetValue("stopped", out raw) && raw as string == "target_full")
                        job.PullFull = true;
                }
            }
            // The head of the queue is always the item being pulled, since TickPull only starts
            // transfers for it.
            string item = job.PullQueue[0].Key;
            if (moved > 0)
            {
                job.Pulled.Add(new PulledRow { Container = t.FromId, Item = item, Amount = moved });
                // The outstanding need drops by what arrived, and each successful move adds one
                // row to the report.
                job.PullQueue[0] = new KeyValuePair<string, int>(item, job.PullQueue[0].Value - moved);
            }
            // The source advances even when nothing moved, so a move that failed is not retried
            // against the same container.
            job.PullSource++;
        }

        private static string PulledJson(CraftJob job)
        {
            // One object per pull row, in the order the pulls happened. An empty list gives [].
            var sb = new StringBuilder("[");
            for (int i = 0; i < job.Pulled.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"container\":").Append(Json.Str(job.Pulled[i].Container)).Append(",\"item\":")
                  .Append(Json.Str(job.Pulled[i].Item)).Append(",\"amount\":").Append(Containers.N(job.Pulled[i].Amount)).Append('}');
            }
            return sb.Append(']').ToString();
        }

        private static string RequirementText(Recipe recipe, int quality, CraftingStation station, int times)
        {
            var parts = new List<string>();
            foreach (Piece.Requirement res in recipe.m_resources)
            {
                // At a station, only resources whose upgrader flag matches the station's are
                // listed. Without a station, every resource is listed.
                if (res.m_resItem == null) continue;
                if (station != null && station.m_upgrader != res.m_upgraderResource) continue;
                // For example, 5 per craft at this quality times 3 crafts lists "15 " followed by
                // the resource's prefab name.
                int n = res.GetAmount(quality) * times;
                if (n > 0) parts.Add(n + " " + res.m_resItem.name);
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "nothing";
        }

        // InventoryGui's craft duration, from its own numbers.
        private static float CraftDuration(CraftJob job, ItemDrop.ItemData upgradeItem)
        {
            InventoryGui gui = InventoryGui.instance;
            CraftingStation st = job.Station;
            float t;
            // For an upgrader, a base of 2, a per-level cost of 1 and a copy at quality 2 give 2 +
            // 3 × 1 = 5 seconds.
            if (st != null && st.m_upgrader && upgradeItem != null)
                t = gui.m_upgraderDuration + (upgradeItem.m_quality + 1) * gui.m_upgraderDurationPerLevel;
            else
                t = job.Multi ? gui.m_multiCraftDuration : gui.m_craftDuration;
            // Skill shortens the time. A skill factor of 0.5 with a maximum decrease of 0.5
            // multiplies the time by 0.75.
            if (st != null && st.m_craftingSkill != Skills.SkillType.None)
                t *= 1f - Player.m_localPlayer.GetSkillFactor(st.m_craftingSkill) * gui.m_craftDurationSkillMaxDecrease;
            return t;
        }

        private static void DoOneCraft(CraftJob job, Player p)
        {
            string fail; ItemDrop.ItemData copy;
            // Checked again at the moment of crafting, because the inventory may have changed
            // during the wait.
            fail = CraftPrecheck(job, p, out copy);
            if (fail != null) {
                if (job.Crafted == 0) job.Error = fail;
                FinishCraft(job, job.Crafted == 0 ? "error" : "requirements"); return;
            }
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData.SharedData sh = job.Recipe.m_item.m_itemData.m_shared;
            // The count before the craft lets the made amount be worked out from the difference
            // afterwards.
            int before = p.GetInventory().CountItems(sh.m_name);
            // The copy's quality and grid slot are kept, so the result can be found afterwards by
            // slot and shared name.
            int quality = copy != null ? copy.m_quality : 0;
            Vector2i slot = copy != null ? copy.m_gridPos : new Vector2i();
            // The four window fields are saved so they can be put back after the job's own values
            // have been used for the craft.
            object oldRecipe = GuiCraftRecipe.GetValue(gui);
            object oldUpgrade = GuiCraftUpgradeItem.GetValue(gui);
            object oldVariant = GuiCraftVariant.GetValue(gui);
            object oldMulti = GuiMultiCrafting.GetValue(gui);
            // The game's messages during the craft are captured into the job.
            Interaction.BeginCapture();
            try {
                GuiCraftRecipe.SetValue(gui, job.Recipe);
                GuiCraftUpgradeItem.SetValue(gui, copy);
                // The clamp keeps the variant in range: with 3 variants a request of 5 becomes 2,
                // a negative one becomes 0, and an item without variants always gets 0.
                GuiCraftVariant.SetValue(gui, Mathf.Clamp(job.Variant, 0, Math.Max(0, sh.m_variants - 1)));
                GuiMultiCrafting.SetValue(gui, job.Multi);
                WithStation(p, job.Station, delegate { GuiDoCrafting.Invoke(gui, new object[] { p }); });
            } finally {
                // The player's window state belongs to the player, and to the game.
                GuiCraftRecipe.SetValue(gui, oldRecipe);
                GuiCraftUpgradeItem.SetValue(gui, oldUpgrade);
                GuiCraftVariant.SetValue(gui, oldVariant);
                GuiMultiCrafting.SetValue(gui, oldMulti);
                // Messages are added to the job without duplicates across rounds.
                foreach (string said in MiniJsonStrings(Interaction.EndCapture()))
                    if (!job.Messages.Contains(said)) job.Messages.Add(said);
            }
            if (copy != null)
            {
                ItemDrop.ItemData now = null;
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (it.m_shared.m_name == sh.m_name && it.m_gridPos == slot) now = it;
                if (p.GetInventory().ContainsItem(copy))
                {
                    // The copy was not consumed: the game refused, and its message is captured above.
                    FinishCraft(job, "not_crafted"); return;
                }
                job.Crafted = 1;
                // No item left in the slot means broke, a higher quality means upgraded, and
                // anything else means failed.
                job.Result = now == null ? "broke" : now.m_quality > quality ? "upgraded" : "failed";
            }
            else
            {
                // Measured by shared name: going from 2 to 5 gives made 3. Crafted counts rounds,
                // while Produced counts items.
                int made = p.GetInventory().CountItems(sh.m_name) - before;
                if (made <= 0) { FinishCraft(job, "not_crafted"); return; }
                job.Crafted += 1;
                job.Produced += made;
            }
        }

        // Runs body with the player's current crafting station set to st, and always puts it back.
        private static void WithStation(Player p, CraftingStation st, Action body)
        {
            // The old station is restored in finally, even if body throws.
            CraftingStation old = p.GetCurrentCraftingStation();
            p.SetCraftingStation(st);
            try { body(); }
            finally { p.SetCraftingStation(old); }
        }

        // Repairs worn items at a station and reports what changed.
        public static string RepairItems(string stationId, System.Nullable<Vector3> point)
        {
            // Runs at once on the calling thread, with no tick job and no Begin or Await.
            RepairJob job = new RepairJob();
            Player p = Player.m_localPlayer;
            if (p == null) return Interaction.Err("not_in_game");
            if (InventoryGui.IsVisible()) return Interaction.Err("gui_open", GuiOpenDetail);
            GameObject obj; string err = Interaction.Resolve<CraftingStation>(p, stationId, point, out obj);
            if (err != null) return err;
            CraftingStation st = obj.GetComponentInChildren<CraftingStation>();
            if (st == null) return Interaction.Err("not_found", Interaction.PrefabOf(obj) + " is not a crafting station");
            if (!st.m_canRepair) return Interaction.Err("unsupported", Interaction.PrefabOf(obj) + " cannot repair");
            string busy;
            if (!StationUsable(st, p, out busy)) return Interaction.Err("station_unusable", busy);
            job.Gui = InventoryGui.instance;
            // Durability is snapshotted per item object, and only for items that use durability,
            // so the changes can be reported.
            var before = new Dictionary<ItemDrop.ItemData, float>();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_shared.m_useDurability) before[it] = it.m_durability;
            job.Messages = new List<string>();
            job.Clicks = 0;
            job.Limited = false;
            // The repair runs with the station swapped in. Afterwards, a set limited flag reports
            // click_limit instead of completed, and its messages list fills the messages array.
            WithStation(p, st, job.Run);
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"station\":").Append(Json.Str(Interaction.PrefabOf(obj)))
              .Append(ResultState.StopJson("repair_items", job.Limited ? "click_limit" : "completed")).Append(",\"repaired\":[");
            bool first = true;
            foreach (KeyValuePair<ItemDrop.ItemData, float> pair in before)
            {
                // Only items whose durability rose are listed. Items that were not in the snapshot
                // are ignored.
                if (pair.Key.m_durability <= pair.Value) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"prefab\":").Append(Json.Str(Consume.PrefabName(pair.Key)))
                  .Append(",\"from\":").Append(Containers.N(pair.Value))
                  .Append(",\"to\":").Append(Containers.N(pair.Key.m_durability)).Append('}');
            }
            sb.Append("],\"stillWorn\":[");
            first = true;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                // Lists every item that uses durability and is still below its maximum after the
                // repair.
                if (!it.m_shared.m_useDurability || it.m_durability >= it.GetMaxDurability()) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Json.Str(Consume.PrefabName(it)));
            }
            sb.Append("],\"messages\":[");
            for (int i = 0; i < job.Messages.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Json.Str(job.Messages[i])); }
            return sb.Append("]}").ToString();
        }

        private static void FailCraft(CraftJob job, string error, string detail)
        {
            // Sets only Error and no Body, so Craft returns the error, with the pulled rows added
            // when pull is on.
            job.Error = Interaction.Err(error, detail);
            Finish(job, error);
        }

        private static void FinishCraft(CraftJob job, string reason)
        {
            // The report is built only when there is no error, and it uses live names.
            job.Stopped = reason;
            if (job.Error == null) job.Body = CraftJson(job, true);
            Finish(job, reason);
        }

        // Live names where a live recipe exists, the names the call gave otherwise.
        private static string CraftJson(CraftJob job, bool live)
        {
            StringBuilder sb = new StringBuilder();
            // requested is 1 for an upgrade. An upgrade reports result, while a craft reports
            // produced.
            sb.Append("{\"ok\":true,\"item\":").Append(Json.Str(live && job.Recipe != null ? job.Recipe.m_item.name : (job.Item ?? job.RecipeName)))
              .Append(",\"station\":").Append(Json.Str(live && job.Station != null ? Interaction.PrefabOf(job.Station.gameObject) : null))
              .Append(",\"upgrade\":").Append(job.Upgrade ? "true" : "false")
              .Append(",\"requested\":").Append(Containers.N(job.Upgrade ? 1 : job.Count))
              .Append(",\"crafted\":").Append(Containers.N(job.Crafted));
            if (job.Upgrade) sb.Append(",\"result\":").Append(Json.Str(job.Result));
            else sb.Append(",\"produced\":").Append(Containers.N(job.Produced));
            sb.Append(",\"stopped\":").Append(Json.Str(job.Stopped))
              .Append(ResultState.StopJson("craft", job.Stopped))
              .Append(",\"messages\":[");
            for (int i = 0; i < job.Messages.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Json.Str(job.Messages[i])); }
            sb.Append("],\"pulled\":").Append(PulledJson(job));
            // elapsedMs comes from the job's clock at the moment the report is built.
            return sb.Append(",\"elapsedMs\":").Append(job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
              .Append('}').ToString();
        }

        // Harvest one resource piece, as a tick job.
        public static string Harvest(HarvestRequest req)
        {
            HarvestJob job = new HarvestJob { Request = req };
            if (!Begin(job)) return Json.Error("busy");
            if (!Await(job, req.TimeoutMs)) return Json.Error("timed out waiting for the game to tick");
            // An unresolved harvest returns its error, or its stop reason when there is no error.
            if (!job.Resolved) return Json.Error(job.Error ?? job.Stopped);
            return job.Body ?? HarvestJson(job);
        }

    }
}
