/*
 * Runs station work for the local character through two job flows that share the Finish step. A
 * load job resolves the item, the aimed station input and the nearby containers in ResolveLoad.
 * EndPull then adds each container transfer into the job, and StopLoad turns the job's counters
 * into one JSON reply built by LoadJson or LoadError. A station job is queued by Station, and
 * TickStation advances it once per game tick. That tick resolves the target once through
 * ResolveStation, then alternates between pressing and waiting for a watched level to move.
 * FinishStation writes the reply. All progress lives on the job objects, so each step reads what
 * earlier steps left there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    /// <summary>
    /// Station work done as the local character: loading a station's input from nearby containers, and
    /// pressing a station's inputs and outputs a number of times.
    /// </summary>
    internal static partial class Actions
    {
        /// <summary>One pull returned: counts what moved and remembers why a pull failed.</summary>
        private static void EndPull(LoadJob job, TransferJob t)
        {
            // Sums the amount of every entry in the transfer's "moved" list: entries of 3 and 2
            // give 5. Amounts arrive as JSON numbers (double) and are cut to int.
            int moved = 0;
            // A body that parses as an object counts as a report, and its error fields are then
            // ignored. Only a missing or unparseable body falls through to the two error branches.
            if (t.Body != null && MiniJson.Parse(t.Body) is Dictionary<string, object> status)
            {
                if (status.TryGetValue("moved", out object m) && m is List<object> movedList)
                {
                    foreach (object e in movedList)
                    {
                        // Entries without a numeric amount are skipped rather than failing the
                        // whole count.
                        if (e is Dictionary<string, object> d && d.TryGetValue("amount", out object a) && a is double dbl)
                            moved += (int)dbl;
                    }
                }
                // target_full is how transfer_items reports a full inventory, not a full source.
                if (status.TryGetValue("stopped", out object s) && s as string == "target_full")
                    job.InventoryFull = true;
            }
            // A busy or unowned container is remembered apart from every other failure.
            else if (job.PullError == null && (t.Error == "in_use" || t.Error == "no_ownership"))
            {
                // Only the first busy or unowned error is kept, because the null check stops later
                // ones from overwriting it. StopLoad uses it when nothing at all got loaded.
                job.PullError = t.Error;
                job.PullDetail = t.Detail;
            }
            else if (job.FailError == null && t.Error != null && t.Error != "in_use" && t.Error != "no_ownership")
            {
                // Only the first other failure is kept. Its detail reads "error (container id)"
                // plus ": detail" when a detail exists, so a too_far with no detail from container
                // X becomes "too_far (X)".
                job.FailError = t.Error;
                job.FailDetail = $"{t.Error} ({t.FromId})" + (string.IsNullOrEmpty(t.Detail) ? "" : ": " + t.Detail);
            }

            if (moved > 0)
            {
                job.PulledTotal += moved;
                // Pulled keeps one entry per container in first-seen order. A second pull of 6
                // from a container that already gave 4 rewrites that entry to 10 rather than
                // adding a new one.
                int i = job.Pulled.FindIndex(kv => kv.Key == t.FromId);
                if (i >= 0) job.Pulled[i] = new KeyValuePair<string, int>(t.FromId, job.Pulled[i].Value + moved);
                else job.Pulled.Add(new KeyValuePair<string, int>(t.FromId, moved));
            }

            // The source index moves to the next container only while the inventory has room.
            // After a target_full report it stays on the same container.
            if (!job.InventoryFull) job.Source++;
        }

        /// <summary>How much more a station input can take right now.</summary>
        internal static int InputRoom(MonoBehaviour station, ZDO zdo, string input)
        {
            // The fuel level is read from the networked object and taken as 0 when it was never
            // set.
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // For fires, the fuel already present is rounded up and the maximum rounded down, so a
            // part-burnt piece counts as whole: max 10 with fuel 3.4 gives 10 - 4 = 6.
            if (station is Fireplace fire)
                return Math.Max(0, Mathf.FloorToInt(fire.m_maxFuel) - Mathf.CeilToInt(fuel));

            var sm = station as Smelter;
            // Ore room is the smelter's ore capacity minus the queued count. Only a Smelter has an
            // ore input, so any other station reports 0.
            if (input == "ore")
                return sm == null ? 0 : Math.Max(0, sm.m_maxOre - zdo.GetInt(ZDOVars.s_queued, 0));

            // Smelters, kilns and ovens: fuel room, floored.
            int max = sm != null ? sm.m_maxFuel : ((CookingStation)station).m_maxFuel;
            // Fuel room is the maximum minus the current fuel, floored: max 20 with fuel 17.5
            // gives 2. The station must be a Smelter, CookingStation or Fireplace, because any
            // non-smelter reaching this line is cast to CookingStation.
            return Math.Max(0, Mathf.FloorToInt(max - fuel));
        }
        /// <summary>The item a station's fuel input accepts, whatever the station calls it.</summary>
        internal static ItemDrop FuelItem(MonoBehaviour station)
        {
            // Gives null for any station that is none of the three types.
            return station is Smelter sm ? sm.m_fuelItem
                : station is CookingStation cs ? cs.m_fuelItem
                : station is Fireplace fp ? fp.m_fuelItem
                : null;
        }

        /// <summary>A station's display name.</summary>
        internal static string StationName(MonoBehaviour station)
        {
            // The station must be one of the three types, because anything not a smelter or
            // cooking station is cast to Fireplace.
            return station is Smelter sm ? sm.m_name
                : station is CookingStation cs ? cs.m_name
                : ((Fireplace)station).m_name;
        }

        /// <summary>A fire that the player can refuel.</summary>
        private static bool IsRefillableFire(Fireplace fp)
        {
            // Requires all three conditions: a fire that can be refilled, does not burn forever
            // and names a fuel item.
            return fp.m_canRefill && !fp.m_infiniteFuel && fp.m_fuelItem != null;
        }

        /// <summary>A cooking station with a fuel input.</summary>
        private static bool IsFuelledOven(CookingStation cs)
        {
            // AimedInput matches the crosshair's switch against m_addFuelSwitch, so an oven
            // without that switch could never resolve a fuel input.
            return cs.m_useFuel && cs.m_addFuelSwitch != null && cs.m_fuelItem != null;
        }

        /// <summary>
        /// Resolves the item, the aimed station and its input, and the containers to pull from.
        /// Returns the failure JSON, or null when the job is resolved.
        /// </summary>
        private static string ResolveLoad(LoadJob job, Player p)
        {
            // Looks up the requested id as an item prefab. An unknown id fails before any aiming
            // is checked.
            var item = StationLoad.ItemDropOf(job.Item);
            if (item == null) return LoadError("unknown_item", "Unknown item", $"{job.Item} is not an item prefab id");
            // The job's item is replaced by the prefab object's own name, because TakesAsOre and
            // TakesAsFuel compare against gameObject.name.
            job.Item = item.gameObject.name;
            job.ItemName = StationLoad.Localize(item.m_itemData.m_shared.m_name);

            // A non-null result is the error code for the aim, and its message and detail go
            // straight into the failure reply.
            string resolved = AimedInput(p, out var station, out var stationView, out var input, out string message, out string detail);
            if (resolved != null)
                return LoadError(resolved, message, detail);
            job.Station = station;
            // The id, prefab and name saved here are what AppendStation writes into every later
            // reply, error replies included.
            job.Zdo = stationView.GetZDO();
            job.StationId = Interaction.IdOf(stationView.gameObject);
            job.StationPrefab = Interaction.PrefabOf(stationView.gameObject);
            job.StationName = StationLoad.Localize(StationName(station));
            job.Input = input;

            // A null input means the crosshair is on the station but not on one of its input
            // switches.
            if (job.Input == null)
                return LoadError("not_aiming", $"Aim at an input of the {job.StationName}",
                    "the crosshair is on the station but not on an input", job);

            // Ore goes in the ore input, fuel in the fuel input; an item that fits neither input of this
            // station is answered with the stations that do take it.
            bool ore = TakesAsOre(station, job.Item);
            bool fuel = TakesAsFuel(station, job.Item);
            // Say the aim is on the ore input and the item is coal that the station burns as fuel.
            // Then ore is false and fuel is true, and the reply is wrong_input with expectedInput
            // "fuel".
            if ((job.Input == "ore" ? !ore : !fuel))
            {
                if (ore || fuel)
                {
                    string right = ore ? "ore" : "fuel";
                    return LoadError("wrong_input", $"{job.ItemName} goes in the {right} input", null, job,
                        $",\"expectedInput\":{Json.Str(right)}");
                }
                // Neither input of this station takes the item, so every prefab in the scene is
                // searched for stations that do.
                string expected = ExpectedStations(job.Item, out var names);
                return LoadError("wrong_station",
                    names.Count > 0 ? $"{job.ItemName} goes in: {string.Join(", ", names)}" : $"No station takes {job.ItemName}",
                    null, job, $",\"expected\":{expected}");
            }

            // Source containers are gathered only after every check has passed, so a rejected load
            // never searches containers.
            job.Sources = StationLoad.Sources(p, job.Item);
            return null;
        }

        /// <summary>
        /// What is under the crosshair, as a station and its input. Null input means aiming elsewhere; a
        /// non-null return is a machine-readable error for that case too, with its human line and detail.
        /// </summary>
        internal static string AimedInput(Player p, out MonoBehaviour station, out ZNetView view, out string input,
                                  out string message, out string detail)
        {
            // Every out parameter is set first, because each early return below leaves them as
            // callers will read them.
            station = null; view = null; input = null;
            message = "Aim at a station input"; detail = null;

            // The character's hover object is what the crosshair is on.
            GameObject hover = p.GetHoverObject();
            if (hover == null) { detail = "nothing under the crosshair"; return "not_aiming"; }

            // A smelter wins over a cooking station, and both win over a fire.
            var smelter = hover.GetComponentInParent<Smelter>();
            // The cooking station lookup is skipped when a smelter is found, and the fire lookup
            // when either is found. This order gives the precedence.
            var cs = smelter != null ? null : hover.GetComponentInParent<CookingStation>();
            var fire = (smelter == null && cs == null) ? hover.GetComponentInParent<Fireplace>() : null;
            var inter = hover.GetComponentInParent<Interactable>();
            // A station that is found but cannot be loaded also lands here, such as an oven
            // without fuel or a fire that cannot be refilled. It gets unsupported_station when
            // anything interactable is aimed at, and not_aiming when nothing is.
            if (smelter == null && !(cs != null && IsFuelledOven(cs)) && !(fire != null && IsRefillableFire(fire)))
            {
                if (inter == null) { detail = "nothing usable under the crosshair"; return "not_aiming"; }
                message = NotLoadable; detail = Interaction.PrefabOf(((MonoBehaviour)inter).gameObject) + " is not loaded by load_station";
                return "unsupported_station";
            }
            station = smelter != null ? smelter : cs != null ? cs : fire;
            view = station.GetComponentInParent<ZNetView>();
            // A missing or invalid network view is reported as not_aiming rather than as a station
            // error.
            if (view == null || !view.IsValid())
            { detail = "the station is not loaded"; return "not_aiming"; }

            // The station script has to be the one of its type on the networked object itself; anything
            // else is not loaded here.
            if (view.gameObject.GetComponent(station.GetType()) != station)
            {
                message = NotLoadable; detail = Interaction.PrefabOf(view.gameObject) + " is not loaded by load_station";
                return "unsupported_station";
            }

            // The switch under the crosshair says which input is meant.
            var sw = inter as Switch;
            if (fire != null)
            {
                // A fire has only one input, so aiming anywhere on it means fuel.
                input = "fuel";
            }
            else if (cs != null)
            {
                // On a cooking station only the add-fuel switch counts. Aiming elsewhere leaves
                // the input null, which ResolveLoad reports as not_aiming.
                input = sw != null && sw == cs.m_addFuelSwitch ? "fuel" : null;
            }
            else
            {
                input = sw != null && sw == smelter.m_addOreSwitch ? "ore"
                        : sw != null && sw == smelter.m_addWoodSwitch ? "fuel"
                        : null;
            }
            // A null input still returns null here, because only the caller knows whether an input
            // was needed.
            return null;
        }

        /// <summary>Whether a smelter takes the item in its ore input; conversions without a source are skipped.</summary>
        private static bool TakesAsOre(MonoBehaviour station, string item)
        {
            // A smelter without an ore switch takes nothing as ore, even if it has conversions.
            if (!(station is Smelter sm) || sm.m_addOreSwitch == null) return false;
            foreach (Smelter.ItemConversion c in sm.m_conversion)
                if (c.m_from != null && c.m_from.gameObject.name == item) return true;
            return false;
        }

        /// <summary>
        /// Matching is by prefab object name. For fires and ovens, the IsRefillableFire and
        /// IsFuelledOven checks have already ensured m_fuelItem is not null before it is
        /// dereferenced.
        /// </summary>
        private static bool TakesAsFuel(MonoBehaviour station, string item)
        {
            if (station is Smelter sm)
                return sm.m_addWoodSwitch != null && sm.m_fuelItem != null && sm.m_fuelItem.gameObject.name == item;
            if (station is Fireplace fp)
                return IsRefillableFire(fp) && fp.m_fuelItem.gameObject.name == item;
            return station is CookingStation cs && IsFuelledOven(cs) && cs.m_fuelItem.gameObject.name == item;
        }

        /// <summary>Every station that will take an item, for the wrong_station error.</summary>
        private static string ExpectedStations(string item, out List<string> names)
        {
            // Fills names with each distinct localized station name and returns a JSON array with
            // one object per prefab. Two prefabs with the same display name give two array entries
            // but one name.
            names = new List<string>();
            var sb = new StringBuilder("[");
            bool first = true;
            // With no scene the result is "[]" with no names, which ResolveLoad words as "No
            // station takes".
            if (ZNetScene.instance != null)
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;

                    // The first of Smelter, CookingStation and Fireplace found on the prefab
                    // decides how it is tested.
                    var station = (MonoBehaviour)go.GetComponent<Smelter>()
                                  ?? (MonoBehaviour)go.GetComponent<CookingStation>()
                                  ?? go.GetComponent<Fireplace>();
                    if (station == null) continue;
                    // Ore is checked before fuel, so a prefab that takes the item both ways is
                    // listed as ore.
                    string input = TakesAsOre(station, item) ? "ore"
                                 : TakesAsFuel(station, item) ? "fuel" : null;
                    if (input == null) continue;

                    string name = StationLoad.Localize(StationName(station));
                    if (!names.Contains(name)) names.Add(name);
                    // The first flag keeps commas only between objects.
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"prefab\":").Append(Json.Str(go.name))
                      .Append(",\"name\":").Append(Json.Str(name))
                      .Append(",\"input\":").Append(Json.Str(input)).Append('}');
                }
            return sb.Append(']').ToString();
        }

        /// <summary>A group that finished, stopped short, or was rejected - same ending, different reason.</summary>
        private static void StopLoad(LoadJob job, string stopped)
        {
            // A group still being fed must not be dropped when something else stops the job.
            if (job.Feed != null) { job.Loaded += job.Feed.Presses; job.Feed = null; }
            job.Stopped = stopped;

            // A load that put nothing in because a container could not be used is given back as an error,
            // not as a success with "loaded":0.
            if (stopped == "out_of_items" && job.Loaded == 0 && job.PulledTotal == 0 && job.PullError != null)
            {
                job.Error = LoadError(job.PullError,
                    job.PullError == "in_use" ? "A container is in use" : "No access to a container",
                    job.PullDetail, job);
                Finish(job, job.PullError);
                return;
            }

            string text;
            string detail = null;
            // Each stop reason gets its own human-readable line.
            switch (stopped)
            {
                case "completed": text = $"Loaded {job.Loaded} {job.ItemName}"; break;
                case "full": text = $"{job.StationName} {job.Input} is full"; break;
                case "out_of_items":
                    // With 12 loaded this reads "Loaded 12, no more" plus the item name. With none
                    // loaded it reads "No" plus the item name plus "nearby".
                    text = job.Loaded > 0 ? $"Loaded {job.Loaded}, no more {job.ItemName}" : $"No {job.ItemName} nearby";
                    if (job.FailError != null)
                    {
                        // Say why the rest could not be taken, next to how much was loaded.
                        string line = PullFailText(job.FailError);
                        // A pull failure replaces the plain wording, for example "Loaded 12, Chest
                        // too far".
                        text = job.Loaded > 0 ? $"Loaded {job.Loaded}, {line}" : line;
                    }
                    break;
                // no_change is worded from InventoryFull, because a full inventory also stops
                // items from moving.
                case "no_change": text = job.InventoryFull ? "Inventory full" : $"{job.StationName} did not take it"; break;
                case "refused": text = $"{job.StationName} refused it"; break;
                case "out_of_reach": text = $"Out of reach of the {job.StationName}"; break;
                case "timeout": text = $"Timed out, loaded {job.Loaded}"; break;
                // Any other reason is shown with underscores turned into spaces: "not_in_game"
                // becomes "not in game".
                default: text = stopped.Replace('_', ' '); break;
            }
            // The failure detail goes along only when items ran out or nothing was loaded.
            if (job.FailError != null && (stopped == "out_of_items" || job.Loaded == 0))
                detail = job.FailDetail;
            job.Body = LoadJson(job, text, detail);
            Finish(job, stopped);
        }

        /// <summary>Why a pull that did not happen did not happen, in the language the other stops use.</summary>
        private static string PullFailText(string error)
        {
            // Unknown error codes all read as "Could not open chest".
            switch (error)
            {
                case "too_far": return "Chest too far";
                case "teleporting": return "Teleporting";
                case "not_loaded": return "Chest not loaded";
                default: return "Could not open chest";
            }
        }

        private static string LoadJson(LoadJob job, string message, string detail = null)
        {
            // Counts in-flight feed presses too, so a reply built mid-group agrees with what
            // StopLoad later folds into Loaded.
            int loaded = job.Loaded + (job.Feed != null ? job.Feed.Presses : 0);
            var sb = new StringBuilder()
                .Append("{\"ok\":true,\"item\":").Append(Json.Str(job.Item))
                .Append(",\"name\":").Append(Json.Str(job.ItemName));
            AppendStation(sb, job);
            sb.Append(",\"loaded\":").Append(Containers.N(loaded))
              .Append(",\"pulled\":[");
            for (int i = 0; i < job.Pulled.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"container\":").Append(Json.Str(job.Pulled[i].Key))
                  .Append(",\"amount\":").Append(Containers.N(job.Pulled[i].Value)).Append('}');
            }
            // Leftover is what was pulled but not loaded, never below 0: 30 pulled and 20 loaded
            // gives 10.
            sb.Append("],\"leftover\":").Append(Containers.N(Math.Max(0, job.PulledTotal - loaded)))
              .Append(",\"stopped\":").Append(Json.Str(job.Stopped)).Append(ResultState.StopJson("load_station", job.Stopped))
              .Append(",\"message\":").Append(Json.Str(message));
            if (detail != null) sb.Append(",\"detail\":").Append(Json.Str(detail));
            // Elapsed time is written with the invariant culture so the number never gets locale
            // separators.
            return sb.Append(",\"elapsedMs\":").Append(job.Clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture))
                     .Append('}').ToString();
        }

        /// <summary>The station and input a load resolved to, shared by the success and failure replies.</summary>
        private static void AppendStation(StringBuilder sb, LoadJob job)
        {
            sb.Append(",\"station\":");
            // Before the aim resolves there is no station id, and "station" is written as JSON
            // null.
            if (job.StationId == null) sb.Append("null");
            else sb.Append("{\"id\":").Append(Json.Str(job.StationId))
                   .Append(",\"prefab\":").Append(Json.Str(job.StationPrefab))
                   .Append(",\"name\":").Append(Json.Str(job.StationName)).Append('}');
            sb.Append(",\"input\":").Append(Json.Str(job.Input));
        }

        /// <summary>One failure reply, with the station the aim resolved to attached whenever there is one.</summary>
        private static string LoadError(string error, string message, string detail = null, LoadJob job = null, string extra = null)
        {
            // The error, message and detail keys are always written, whatever their values.
            var sb = new StringBuilder().Append("{\"ok\":false,\"error\":").Append(Json.Str(error))
                .Append(",\"message\":").Append(Json.Str(message))
                .Append(",\"detail\":").Append(Json.Str(detail));
            if (job != null) AppendStation(sb, job);
            // Extra is a raw JSON fragment and must begin with its own comma, as ResolveLoad's
            // callers pass it.
            if (extra != null) sb.Append(extra);
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// The one station tool: presses a station's input or takes from its output, a number of times,
        /// and reports what happened.
        /// </summary>
        public static string Station(string id, Vector3? point, bool collect, bool fuel, string item, int amount, int timeoutMs)
        {
            // The job carries the whole request. Begin refuses it when another job is running, and
            // Await waits up to timeoutMs for the ticks to finish it.
            var job = new StationJob { Id = id, Point = point, Collect = collect, Fuel = fuel, Item = item, Amount = amount, TimeoutMs = timeoutMs };
            if (!Begin(job)) return Json.Error("busy");
            if (!Await(job, timeoutMs)) return Json.Error("timed out waiting for the game to tick");
            if (job.Error != null) return job.Error;
            // A resolve error comes first. Then a body set by FinishStation. Otherwise a reply is
            // built from the job as it stands.
            return job.Body ?? StationJson(job, false);
        }

        /// <summary>
        /// One game tick of a station job: waits for the last press to take effect, then presses again.
        /// </summary>
        private static void TickStation(StationJob job)
        {
            Player p = Player.m_localPlayer;
            // Without a local player there is nothing to press with, so the job ends at once.
            if (p == null) { FinishStation(job, "not_in_game"); return; }
            long now = job.Clock.ElapsedMilliseconds;

            // Resolution runs on the first tick only, and its error ends the job without a station
            // reply.
            if (!job.Resolved)
            {
                job.Error = ResolveStation(job, p);
                job.Resolved = true;
                if (job.Error != null) { Finish(job, "error"); return; }
            }
            // Unity's null comparison is also true for a destroyed GameObject, so a station
            // removed mid-job ends as "gone".
            if (job.Root == null) { FinishStation(job, "gone"); return; }
            // The timeout is measured on the job's own clock in milliseconds.
            if (now > job.TimeoutMs) { FinishStation(job, "timeout"); return; }

            var step = job.Action;
            // While waiting, the tick only watches the level and never presses.
            if (job.Waiting)
            {
                // A press counts once the level it should move has moved.
                if (!Mathf.Approximately(step.Level(), job.LevelBefore))
                {
                    job.Waiting = false;
                    job.Presses++;
                    if (job.Presses >= job.Amount) { FinishStation(job, "completed"); return; }
                }
                else if (now - job.PressedAtMs > 3000)
                {
                    FinishStation(job, "no_change");
                }
                return;
            }

            // Presses are spaced by at least the step interval in game seconds, and Time.time is
            // used for that.
            if (Time.time - job.LastPress < step.Interval) return;

            string guard = Interaction.Guard(p, ((MonoBehaviour)step.Part).gameObject);
            if (guard != null)
            {
                // A busy character is not a failure, so the press is just tried again on a later
                // tick.
                if (guard.Contains("\"busy_player\"")) return;
                if (job.Presses == 0) job.Error = guard;
                // Before the first press the guard's own error is the answer; after it, the character is out of reach.
                FinishStation(job, job.Presses == 0 ? "error" : "out_of_reach");
                return;
            }

            // Blocked names the reason the station cannot take another press, such as full or
            // nothing_ready, and that reason ends the job.
            string blocked = step.Blocked?.Invoke();
            if (blocked != null) { FinishStation(job, blocked); return; }

            // Find the item to use before pressing; running out ends the job.
            ItemDrop.ItemData hand = null;
            // A fixed fuel item wins. A collect job uses no item. Otherwise the requested item is
            // used, and when it is null the press is a plain use.
            string item = step.FixedItem ?? (job.Collect ? null : job.Item);
            if (item != null)
            {
                foreach (ItemDrop.ItemData data in p.GetInventory().GetAllItems())
                {
                    // A fixed item is matched by its shared name. A requested item goes through
                    // Consume.Matches.
                    if (step.FixedItem != null ? data.m_shared.m_name == step.FixedItem
                                               : Consume.Matches(data, item)) { hand = data; break; }
                }
                if (hand == null) { FinishStation(job, "out_of_items"); return; }
            }

            // Counts taken before the press are compared afterwards to learn what the press used
            // up. Collect jobs skip this.
            Dictionary<string, int> before = job.Collect ? null : InventoryCounts(p.GetInventory());

            // The level is snapshotted just before pressing, so the wait phase compares against
            // this press alone.
            job.LevelBefore = step.Level();
            // Message capture is closed in the finally block, so EndCapture runs even when the
            // press throws.
            Interaction.BeginCapture();
            bool accepted;
            try
            {
                accepted = hand != null ? Interaction.UseItemOn(p, step.Part, hand) : Interaction.Use(p, step.Part, false, false);
            }
            finally
            {
                // Messages the press produced are kept with the job, each once.
                foreach (string line in MiniJsonStrings(Interaction.EndCapture()))
                    if (!job.Messages.Contains(line)) job.Messages.Add(line);
            }
            job.LastPress = Time.time;

            // A refused press ends the job at once and is not retried.
            if (!accepted) { FinishStation(job, "refused"); return; }

            if (before != null)
            {
                Dictionary<string, int> after = InventoryCounts(p.GetInventory());
                foreach (KeyValuePair<string, int> entry in before)
                {
                    // Used is before minus after for each item. 5 wood before and 4 after records
                    // 1. An item that is gone counts as 0 after, and items gained are never
                    // recorded.
                    int took = entry.Value - (after.TryGetValue(entry.Key, out int remaining) ? remaining : 0);
                    if (took > 0) job.Used[entry.Key] = (job.Used.TryGetValue(entry.Key, out int old) ? old : 0) + took;
                }
            }
            // The next tick switches to watching the level instead of pressing.
            job.Waiting = true;
            job.PressedAtMs = now;
        }

        /// <summary>Turns the request into what will actually be used, or explains why not. Runs once.</summary>
        private static string ResolveStation(StationJob job, Player p)
        {
            // Resolve finds the interactable from the id or point and returns an error string on
            // failure.
            string failure = Interaction.Resolve<Interactable>(p, job.Id, job.Point, out GameObject root);
            if (failure != null) return failure;
            job.Root = root;

            ZNetView view = root.GetComponentInParent<ZNetView>();
            ZDO zdo = view.GetZDO();

            // Each branch below builds the action to press, the level it should move, and the
            // Blocked check that ends the job.
            StationAction action = null;

            var smelter = root.GetComponent<Smelter>();
            if (smelter != null)
            {
                if (job.Collect)
                    action = new StationAction
                    {
                        Name = "empty", Part = smelter.m_emptyOreSwitch,
                        Level = () => smelter.GetQueueSize() + zdo.GetInt(ZDOVars.s_spawnAmount),
                        Blocked = () => smelter.m_queued <= 0 && zdo.GetInt(ZDOVars.s_spawnAmount) <= 0 ? "nothing_ready" : null
                    };
                else if (job.Fuel)
                    action = new StationAction
                    {
                        Name = "fuel", Part = smelter.m_addWoodSwitch, FixedItem = smelter.m_fuelItem?.m_itemData.m_shared.m_name,
                        Level = () => smelter.GetFuel(),
                        Blocked = () => SmelterAdd.StatusOf(smelter, zdo, true) == "Full" ? "full" : null
                    };
                else
                    action = new StationAction
                    {
                        Name = "ore", Part = smelter.m_addOreSwitch,
                        Level = () => zdo.GetInt(ZDOVars.s_queued),
                        Blocked = () =>
                        {
                            string status = SmelterAdd.StatusOf(smelter, zdo, false);
                            if (status == "Need more fuel") return "needs_fuel";
                            if (status == "Missing requirements") return "wrong_item";
                            return status == "Full" ? "full" : null;
                        }
                    };
                // Some smelter variants lack a switch. The chosen action then has no part and is
                // rejected here.
                if (action.Part == null) return Interaction.Err("unsupported", PrefabName(root) + " has no " + action.Name + " input");
                // Never press faster than the switch's own hold repeat allows.
                var sw = (Switch)action.Part;
                // The interval is only ever raised, never lowered below the action's default.
                if (sw.m_holdRepeatInterval > action.Interval) action.Interval = sw.m_holdRepeatInterval;
            }
            else
            {
                var fe = root.GetComponent<Fermenter>();
                if (fe != null)
                {
                    // A fermenter is filled only when empty and tapped only when ready.
                    Func<string> status = () => FermenterStation.StatusOf(fe, zdo);
                    if (job.Collect)
                        action = new StationAction
                        {
                            Name = "tap", Part = fe, Level = () => fe.GetContents(),
                            Blocked = () => status() == "Ready" ? null : "nothing_ready"
                        };
                    else
                        action = new StationAction
                        {
                            Name = "item", Part = fe, Level = () => zdo.GetInt(ZDOVars.s_items),
                            Blocked = () => status() == "Empty" ? null : "full"
                        };
                }
                else
                {
                    var cs = root.GetComponent<CookingStation>();
                    if (cs != null)
                    {
                        // The add-food switch when the station has one, the station itself otherwise.
                        Interactable part = cs.m_addFoodSwitch != null ? cs.m_addFoodSwitch : (Interactable)cs;
                        // Counts the entries of the comma-separated slot string that parse as
                        // non-zero integers. Empty or non-numeric entries count as empty slots, so
                        // an unset string gives 0.
                        Func<float> levelOf = () =>
                        {
                            int n = 0;
                            var data = zdo.GetString(ZDOVars.s_slots);
                            if (!string.IsNullOrEmpty(data))
                                foreach (string slot in data.Split(','))
                                    if (int.TryParse(slot, out var id) && id != 0) n++;
                            return n;
                        };
                        // A take waits for a done item: pressed while all cook, the station puts raw food in.
                        if (job.Collect) action = new StationAction { Name = "take", Part = part, Level = levelOf,
                                                                      Blocked = () => CookingHaveDoneItem?.Invoke(cs, null) is true ? null : "nothing_ready" };
                        else if (job.Fuel)
                        {
                            // Fuel needs both m_useFuel and an add-fuel switch.
                            if (!cs.m_useFuel || cs.m_addFuelSwitch == null) return Interaction.Err("unsupported", PrefabName(root) + " takes no fuel");
                            action = new StationAction { Name = "fuel", Part = cs.m_addFuelSwitch, FixedItem = cs.m_fuelItem?.m_itemData.m_shared.m_name,
                                Level = () => zdo.GetFloat(ZDOVars.s_fuel, 0f),
                                Blocked = () => CookingFuel.StatusOf(cs, zdo, true) == "Full" ? "full" : null };
                        }
                        else action = new StationAction { Name = "food", Part = part, Level = levelOf,
                                                          Blocked = () => levelOf() >= cs.m_slots.Length ? "full" : null };
                    }
                    else
                    {
                    var fp = root.GetComponent<Fireplace>();
                    if (fp != null)
                    {
                        // A fire gives nothing back, so a collect request on it is refused.
                        if (job.Collect) return Interaction.Err("unsupported", "fires give nothing back; use feed_station");
                        // A fire that burns forever or cannot be refilled takes no fuel.
                        if (fp.m_infiniteFuel || !fp.m_canRefill) return Interaction.Err("unsupported", PrefabName(root) + " takes no fuel");
                        action = new StationAction { Name = "fuel", Part = fp, FixedItem = fp.m_fuelItem?.m_itemData.m_shared.m_name,
                            Level = () => zdo.GetFloat(ZDOVars.s_fuel, 0f),
                            Blocked = () => FireFuel.StatusOf(fp, zdo, true) == "Full" ? "full" : null };
                    }
                    else
                    {
                        var beehive = root.GetComponent<Beehive>();
                        if (beehive != null)
                        {
                            if (!job.Collect) return Interaction.Err("unsupported", "beehives take nothing; use collect_station");
                            // The honey level comes from BeehiveHoneyLevel. When that is null or
                            // gives no positive int, the hive counts as nothing_ready.
                            action = new StationAction { Name = "extract", Part = beehive, Level = () => zdo.GetInt(ZDOVars.s_level),
                                Blocked = () => BeehiveHoneyLevel?.Invoke(beehive, null) is int n && n > 0 ? null : "nothing_ready" };
                        }
                        else
                        {
                            var sap = root.GetComponent<SapCollector>();
                            if (sap != null)
                            {
                                if (!job.Collect) return Interaction.Err("unsupported", "sap collectors take nothing; use collect_station");
                                // The same pattern holds for sap: a missing accessor or a level of
                                // 0 means nothing_ready.
                                action = new StationAction { Name = "extract", Part = sap, Level = () => zdo.GetInt(ZDOVars.s_level),
                                    Blocked = () => SapLevel?.Invoke(sap, null) is int n && n > 0 ? null : "nothing_ready" };
                            }
                            else return Interaction.Err("unsupported", PrefabName(root) + " is not a smelter, kiln, fermenter, cooking station, fire, beehive or sap collector");
                        }
                    }
                    }
                }
            }

            // A fuel request on a station whose fuel action names no item cannot pick what to
            // press with.
            if (action.FixedItem == null && job.Fuel && !job.Collect)
                return Interaction.Err("unsupported", PrefabName(root) + " has no fuel item");
            // A fixed-fuel input never takes a named item, so giving one is an error rather than
            // being silently ignored.
            if (action.FixedItem != null && job.Item != null)
                return Interaction.Err("bad_item", "this input only takes its fuel item; drop 'item' or 'fuel'");

            // Collect jobs ignore the requested amount. Taking from a cooking station repeats once
            // per slot, and every other collect presses once.
            if (job.Collect) job.Amount = action.Name == "take" ? CookingSlots(root) : 1;
            job.Action = action;
            return null;
        }

        /// <summary>How many slots a cooking station has; anything else counts as one.</summary>
        private static int CookingSlots(GameObject root)
        {
            var cs = root.GetComponent<CookingStation>();
            // A station with no slots still counts as one press.
            return cs != null ? Math.Max(1, cs.m_slots.Length) : 1;
        }

        // PrefabName single source: Interaction.PrefabOf(go)
        private static string PrefabName(GameObject go) { return Interaction.PrefabOf(go); }

        private static Dictionary<string, int> InventoryCounts(Inventory inv)
        {
            // Keys ignore case, and stacks of the same item add up: stacks of 50 and 20 give 70.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ItemDrop.ItemData data in inv.GetAllItems())
            {
                string key = Consume.PrefabName(data);
                counts[key] = (counts.TryGetValue(key, out int old) ? old : 0) + data.m_stack;
            }
            return counts;
        }

        /// <summary>A capture block that fails to parse is just dropped - a progress line is not worth the job.</summary>
        private static IEnumerable<string> MiniJsonStrings(string jsonArray)
        {
            // Anything that is not a JSON array yields nothing, and non-string entries are
            // skipped.
            if (MiniJson.Parse(jsonArray) is List<object> items)
                foreach (object o in items) if (o is string s) yield return s;
        }

        private static void FinishStation(StationJob job, string reason)
        {
            // After at least one press, nothing_ready becomes completed. Full, item_ready and
            // out_of_items keep their names. Before any press every reason is reported as it is.
            if (job.Presses > 0)
            {
                // After at least one press, nothing left to take means the job completed.
                if (reason == "nothing_ready" || reason == "full" || reason == "item_ready" || reason == "out_of_items")
                    reason = reason == "nothing_ready" ? "completed" : reason;
            }
            job.Stopped = reason;
            // The reply is built before Finish, so the job's body is set by the time its waiter
            // resumes.
            job.Body = StationJson(job, true);
            Finish(job, reason);
        }
    }
}
