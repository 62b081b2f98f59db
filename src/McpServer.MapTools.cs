/*
 * The map, add-on, probe, inspection and navigation tools: map pins and pings, equipping and
 * dropping items, threats, cover, ground probes, built pieces and their support, paths, the game
 * console, a picture of the camera's view, and the optional add-on mods (routes, resources, target
 * lock). All but find_path run on the main thread; find_path waits for the navmesh itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMCP
{
    internal static partial class McpServer
    {
        /// <summary>
        /// Registers the map and inspection tools, each as a tool name, a description shown to the
        /// caller, a schema of its arguments and a handler that builds the answer from the argument
        /// dictionary; find_path is the only one registered with W, while every other tool here
        /// uses M.
        /// </summary>
        private static void AddMapTools()
        {
            // Maybe turns the NaN default into null, so a missing x or z reaches Pins.GetPins as
            // null rather than as a coordinate; radius defaults to 0, which the description treats
            // as no distance cut.
            M("get_pins", "The map's saved pins, nearest first. name filters by name; x and z (both) replace the player's position; radius cuts by distance (0 = no cut).",
                Schema("name:string", "x:number", "z:number", "radius:number"),
                a => Pins.GetPins(Str(a, "name"), Maybe(Num(a, "x", float.NaN)), Maybe(Num(a, "z", float.NaN)), Num(a, "radius", 0f)));
            // The description is assembled from Pins.TypeNames and Pins.MaxPinsPerCall, the same
            // values the handler checks against, so the text and the checks cannot disagree.
            M("add_pins", "Adds saved pins: pins is a list of {name, x, z, type}, type one of " + string.Join(", ", Pins.TypeNames)
                + ", at most " + Pins.MaxPinsPerCall + ". A pin already there with that name and type is skipped.",
                Schema("pins*:object[]"),
                a =>
                {
                    List<object> list = List(a, "pins", true);
                    // The count is checked before any entry is read, so an empty list or one over
                    // the limit is refused without parsing a single pin.
                    if (list.Count == 0 || list.Count > Pins.MaxPinsPerCall)
                        throw new ArgumentException("pins must hold 1 to " + Pins.MaxPinsPerCall + " entries");
                    var specs = new List<Pins.PinSpec>();
                    foreach (object o in list)
                    {
                        // Each entry must have parsed as a JSON object; a number, string or nested
                        // array in the list throws here.
                        var p = o as Dictionary<string, object> ?? throw new ArgumentException("each pin must be an object");
                        string type = Str(p, "type", true);
                        // Every type is validated while the specs are built, and Pins.AddPins runs
                        // only after the whole loop, so one bad entry anywhere rejects the call
                        // and no pin from it is added.
                        if (!Pins.TryParseType(type, out Minimap.PinType t))
                            throw new ArgumentException("unknown pin type '" + type + "'; use one of " + string.Join(", ", Pins.TypeNames));
                        specs.Add(new Pins.PinSpec { Name = Str(p, "name", true), X = Num(p, "x"), Z = Num(p, "z"), Type = t });
                    }
                    return Pins.AddPins(specs);
                });
            M("remove_pins", "Removes every saved pin with one of these exact names.",
                Schema("names*:string[]"), a => Pins.RemovePins(Strings(a, "names", true)));
            M("ping_map", "Pings a point on the map for everyone.",
                Schema("x*:number", "z*:number"), a => Pins.Ping(Num(a, "x"), Num(a, "z")));
            M("equip_item", "Equips an inventory item by name or prefab, or unequips it with equip=false.",
                Schema("item*:string", "equip:boolean"), a => Equip.Toggle(Str(a, "item", true), Bool(a, "equip", true)));
            // Unlike the other tools, x and z are passed on as NaN when absent, so DropItem gets
            // no null and has to recognise NaN itself.
            M("drop_item", "Drops amount (default 1) of an item at x, z, or in front of the creature target (an id from get_nearby) to feed it.",
                Schema("item*:string", "amount:integer", "x:number", "z:number", "target:string"),
                a => Drop.DropItem(Str(a, "item", true), Int(a, "amount", 1), Num(a, "x", float.NaN), Num(a, "z", float.NaN), Str(a, "target")));
            M("get_threats", "Hostile creatures around the player (radius default 40, 1 to 100), the last hit taken and whether the player is under attack.",
                Schema("radius:number"), a => Threats.Read(a));
            // Math.Min caps radius only from above, so a request for a larger radius is quietly
            // cut to CoverCheck.MaxRadius instead of being refused.
            M("check_cover", "Rain and wind cover of stations, beds, fires and the like: the aimed one, or those within radius (default 4, at most 30) of x, z or the player; filter by name; wallDistance places the suggested walls.",
                Schema("x:number", "z:number", "radius:number", "filter:string", "wallDistance:number"),
                a => CoverCheck.Check(Num(a, "x", float.NaN), Num(a, "z", float.NaN), Math.Min(Num(a, "radius", CoverCheck.DefaultRadius), CoverCheck.MaxRadius),
                    Str(a, "filter"), Num(a, "wallDistance", CoverCheck.DefaultWallDistance)));
            M("probe_way", "Sweeps the player's body toward x, z (at most 64 m): what blocks it, the drops, the ground beyond and water on the way.",
                Schema("x*:number", "z*:number"), a => GroundProbe.Way(a));
            M("probe_ground", "Whether the player could stand at each point: points is a list of [x, z] or [x, z, y], at most " + GroundProbe.MaxGroundPoints + ".",
                Schema("points*:number[][]"), a => GroundProbe.Ground(a));
            // Each coordinate goes through Maybe on its own, so a caller can give just y and leave
            // x and z to their defaults.
            M("inspect_pieces", "Built pieces within radius (default 20, at most 50) of x, y, z (each defaulting to the player's), nearest first, with their support; name filters; limit (default 50, at most 200).",
                Schema("x:number", "y:number", "z:number", "radius:number", "name:string", "limit:integer"),
                a => PieceInspect.Inspect(Maybe(Num(a, "x", float.NaN)), Maybe(Num(a, "y", float.NaN)), Maybe(Num(a, "z", float.NaN)),
                    Math.Min(Num(a, "radius", PieceInspect.DefaultRadius), PieceInspect.MaxRadius), Str(a, "name"),
                    Math.Min(Int(a, "limit", PieceInspect.DefaultLimit), PieceInspect.MaxLimit)));
            // x, y and z have no defaults here and form the placement point; yaw defaults to 0
            // degrees.
            M("predict_support", "The support a piece of prefab would get at x, y, z turned by yaw degrees; exclude leaves one placed piece (by id) out.",
                Schema("prefab*:string", "x*:number", "y*:number", "z*:number", "yaw:number", "exclude:string"),
                a => PieceInspect.Predict(Str(a, "prefab", true), new Vector3(Num(a, "x"), Num(a, "y"), Num(a, "z")), Num(a, "yaw", 0f), Str(a, "exclude")));
            M("predict_removal", "What falls if the pieces ids (from inspect_pieces, 1 to 50) are removed, cascade by cascade; nothing is removed.",
                Schema("ids*:string[]"), a => PieceInspect.PredictRemoval(a));
            W("find_path", "A walkable path from the player to x, z (y optional) for agent (default Humanoid; " + Navigation.AgentNames()
                + "), waiting up to waitMs (default 5000, at most 15000) for the navmesh; ladders allows ladder detours; ping pings the next waypoint on the map.",
                Schema("x*:number", "z*:number", "y:number", "agent:string", "waitMs:integer", "ladders:boolean", "ping:boolean"),
                a =>
                {
                    float x = Num(a, "x"), z = Num(a, "z");
                    string name = Str(a, "agent");
                    // An unknown agent name throws, and the message lists the accepted names from
                    // Navigation.AgentNames.
                    if (!Navigation.TryParseAgent(name, out Pathfinding.AgentType agent))
                        throw new ArgumentException("unknown agent '" + name + "'; use one of " + Navigation.AgentNames());
                    // waitMs is capped at Navigation.MaxWaitMs before the wait starts; Find
                    // answers with an error text, or with null and the path in r.
                    string err = Navigation.Find(x, Maybe(Num(a, "y", float.NaN)), z, agent,
                        Math.Min(Int(a, "waitMs", Navigation.DefaultWaitMs), Navigation.MaxWaitMs), out Navigation.PathResult r, Bool(a, "ladders", false));
                    // A failed search is wrapped in the shared error object instead of throwing.
                    if (err != null) return Json.Error(err);
                    // next is the index of the waypoint to head for, and a negative value means
                    // there is none to ping.
                    int next = Navigation.NextWaypoint(r);
                    bool pinged = false;
                    if (next >= 0 && Bool(a, "ping", false))
                    {
                        // The waypoint is copied into a local first, so the lambda run on the main
                        // thread captures only this one vector.
                        Vector3 w = r.Waypoints[next];
                        // The ping has to run on the main thread; pinged is true only if it
                        // finished within MainThreadMs and its JSON answer begins with ok true,
                        // and any exception from it is discarded, so a failed ping never fails the
                        // path answer.
                        pinged = MainThreadDispatcher.RunBlocking(() => Pins.Ping(w.x, w.z), MainThreadMs, out object ping, out Exception _)
                            && ping is string s && s.StartsWith("{\"ok\":true", StringComparison.Ordinal);
                    }
                    // The answer carries the path, the chosen waypoint index and whether the ping
                    // went out.
                    return Navigation.ToJson(r, next, pinged);
                });
            M("run_command", "Runs one console command line (as typed in chat) and answers with the lines it printed.",
                Schema("command*:string"), a => RunCommand(Str(a, "command", true)));
            M("screenshot", "A PNG picture of what the game camera sees.", Schema(), a => Screenshot());
            M("draw_route", "Draws a named route on the map through points [[x, z], ...] (RouteLines mod); color and label are optional.",
                Schema("name*:string", "points*:number[][]", "color:string", "label:string"),
                a =>
                {
                    var xz = new List<float>();
                    foreach (object o in List(a, "points", true))
                    {
                        // Each point must be a list of exactly two entries, both doubles; a third
                        // height value or any other shape throws.
                        if (!(o is List<object> p) || p.Count != 2 || !(p[0] is double px) || !(p[1] is double pz))
                            throw new ArgumentException("each point must be [x, z]");
                        // The points are flattened in order, so [[1, 2], [3, 4]] reaches
                        // Routes.Draw as [1, 2, 3, 4].
                        xz.Add((float)px);
                        xz.Add((float)pz);
                    }
                    return Routes.Draw(Str(a, "name", true), xz.ToArray(), Str(a, "color"), Str(a, "label"));
                });
            // With no name given, Str returns null and Routes.Clear receives null.
            M("clear_routes", "Clears the route name from the map, or every route without a name (RouteLines mod).",
                Schema("name:string"), a => Routes.Clear(Str(a, "name")));
            M("list_routes", "The routes on the map with their length, start and end (RouteLines mod).",
                Schema(), a => Routes.List());
            M("get_resources", "Resources within radius (default 100, at most 500) of x, z or the player; filter by name (ResourcePins mod).",
                Schema("x:number", "z:number", "radius:number", "filter:string"),
                a => PinResources.Query(Num(a, "x", float.NaN), Num(a, "z", float.NaN),
                    Math.Min(Num(a, "radius", PinResources.DefaultRadius), PinResources.MaxRadius), Str(a, "filter")));
            M("lock_target", "Locks aim on a creature by id (from get_nearby) (BallisticLock mod).",
                Schema("id*:string"), a => Targeting.Lock(Str(a, "id", true)));
            M("release_target", "Releases the target lock (BallisticLock mod).", Schema(), a => Targeting.Release());
            M("target_state", "The target lock: what is locked and where it is (BallisticLock mod).", Schema(), a => Targeting.State());
        }

        // An optional number: NaN stands for "not given".
        private static float? Maybe(float v)
        {
            // NaN serves as the "not given" marker because Num can only default to a float.
            return float.IsNaN(v) ? (float?)null : v;
        }

        // One command line, run by the chat window's terminal, with what it printed while it ran.
        private static CommandResult RunCommand(string command)
        {
            // Without a chat window there is no terminal; returning before Begin keeps the capture
            // from starting with no matching End.
            if (Chat.instance == null) return new CommandResult { Error = "not_in_game" };
            // Everything the console prints between Begin and End is collected as this command's
            // output.
            ConsoleOutputCapture.Begin();
            bool ran = Chat.instance.TryRunCommand(command);
            // The captured output is kept even when the command did not run, so whatever the
            // console printed about the failure still reaches the caller.
            var result = new CommandResult { Ok = ran, Output = ConsoleOutputCapture.End() };
            if (!ran) result.Error = "the console did not run '" + command + "'";
            return result;
        }

        // Renders the main camera into a temporary texture of its own size and reads it back as PNG.
        private static RenderResult Screenshot()
        {
            Camera cam = Camera.main;
            // Camera.main is null outside a game scene, so no texture is allocated in that case.
            if (cam == null) return new RenderResult { Error = "no camera (not in game)" };
            // The picture has the camera's own pixel size, so it matches what the screen shows.
            int w = cam.pixelWidth, h = cam.pixelHeight;
            // The temporary texture carries a 24-bit depth buffer so the scene renders with
            // correct depth ordering.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            // The camera's target and the active render texture are saved here so the finally
            // block can put both back.
            RenderTexture target = cam.targetTexture, active = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                // Render draws one frame into rt immediately, apart from the normal frame to the
                // screen.
                cam.Render();
                // ReadPixels copies from whichever render texture is active, so rt must be made
                // active before it.
                RenderTexture.active = rt;
                // RGB24 has no alpha channel, so the PNG comes out opaque.
                var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();
                byte[] png = tex.EncodeToPNG();
                // The PNG bytes are already in their own array, so the texture can be destroyed
                // before returning.
                UnityEngine.Object.Destroy(tex);
                return new RenderResult { Png = png };
            }
            finally
            {
                // The camera goes back to the screen, whatever happened.
                cam.targetTexture = target;
                RenderTexture.active = active;
                // The temporary texture is released only after RenderTexture.active no longer
                // points at it.
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
