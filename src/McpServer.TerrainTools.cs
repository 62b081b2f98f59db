/*
 * The terrain and safe-spot tools: levelling a rectangle of ground to a height, reading the ground's
 * heights over a rectangle, and whether ground-walking creatures can reach where the player stands,
 * with that check's state and settings. level_area and check_safe_spot wait for game ticks
 * themselves, so they run on the request thread; the rest read or set the game on the main thread.
 * ParseLevelArea also serves the jobs' level_area steps.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    internal static partial class McpServer
    {
        private static void AddTerrainTools()
        {
            W("level_area", "Levels the ground of the rectangle x1,z1 - x2,z2 (corners in either order, each side at most "
                + TerrainLevel.MaxSide + " m) to height y with the hoe's level and raise pieces and a carried pickaxe. "
                + "mode: level (default), raiseOnly or lowerOnly; tolerance (default 0.05 m); maxOps (default "
                + TerrainLevel.DefaultMaxOps + ", at most " + TerrainLevel.MaxOpsCap + "); maxSwings (default "
                + LevelLoop.DefaultMaxSwings + ", at most " + LevelLoop.MaxSwingsCap + "); timeoutMs (at most "
                + TerrainLevel.MaxTimeoutMs + "); pickaxe=false leaves the pickaxe out, pickaxeOnly digs a pit floor; "
                + "protect [[x,z,minY],...] keeps those points at or above minY; goals [[x,z,y],...] judges only the points nearest them; "
                + "dryRun plans the first pass without acting.",
                Schema("x1*:number", "z1*:number", "x2*:number", "z2*:number", "y*:number", "mode:string", "tolerance:number",
                    "maxOps:integer", "maxSwings:integer", "timeoutMs:integer", "dryRun:boolean", "pickaxe:boolean",
                    "pickaxeOnly:boolean", "protect:number[][]", "goals:number[][]"),
                a =>
                {
                    string err = ParseLevelArea(a, out LevelAreaRequest req);
                    return err != null ? Json.Error(err) : TerrainLevel.LevelArea(req);
                });
            M("sense_terrain", "The ground over a rectangle, per 1 m cell: height, generated base height, room left to lower and raise, "
                + "and room within the level band. The rectangle is x1,z1 - x2,z2, or a square of side size (default "
                + TerrainSense.DefaultSize + ") about x,z; each side at most " + TerrainSense.MaxSide + " m.",
                Schema("x:number", "z:number", "size:number", "x1:number", "z1:number", "x2:number", "z2:number"),
                a => TerrainSense.Read(a));
            W("check_safe_spot", "Whether ground-walking hostile creatures can walk up to where the player stands: reachable, caution "
                + "(no path, but in a ranged creature's sight or within melee reach from below), safe, or unknown with the reason.",
                Schema(), a => SafeSpot.CheckBlocking());
            M("safe_spot_state", "The safe-spot settings (auto, route, cut), whether a check is running, the last result and the wall-cut plan.",
                Schema(), a => SafeSpot.State());
            M("safe_spot_set", "Changes the safe-spot settings; an absent one stays: auto checks when the player stands still up high, "
                + "route draws the path a reachable result found, cut plans the walls that would close the spot off.",
                Schema("auto:boolean", "route:boolean", "cut:boolean"),
                a => SafeSpot.Set(Flag(a, "auto"), Flag(a, "route"), Flag(a, "cut")));
        }

        // A boolean argument, or null when it is absent.
        private static bool? Flag(Dictionary<string, object> a, string key)
        {
            return a.ContainsKey(key) && a[key] != null ? Bool(a, key, false) : (bool?)null;
        }

        /// <summary>
        /// The level_area arguments as a request: the error text, or null. The corners are sorted,
        /// since BuildGrid counts from X1 up to X2 and from Z1 up to Z2; the counts and the timeout
        /// are capped at the terrain limits.
        /// </summary>
        internal static string ParseLevelArea(Dictionary<string, object> args, out LevelAreaRequest req)
        {
            req = new LevelAreaRequest();
            try
            {
                float x1 = Num(args, "x1"), z1 = Num(args, "z1"), x2 = Num(args, "x2"), z2 = Num(args, "z2");
                req.X1 = Math.Min(x1, x2);
                req.X2 = Math.Max(x1, x2);
                req.Z1 = Math.Min(z1, z2);
                req.Z2 = Math.Max(z1, z2);
                req.Y = Num(args, "y");
                if (req.X2 - req.X1 > TerrainLevel.MaxSide || req.Z2 - req.Z1 > TerrainLevel.MaxSide)
                    return "the area's sides are limited to " + TerrainLevel.MaxSide + " m";
                req.Mode = Str(args, "mode") ?? req.Mode;
                if (req.Mode != "level" && req.Mode != "raiseOnly" && req.Mode != "lowerOnly")
                    return "'mode' must be level, raiseOnly or lowerOnly";
                req.Tolerance = Num(args, "tolerance", req.Tolerance);
                req.MaxOps = Math.Min(Int(args, "maxOps", TerrainLevel.DefaultMaxOps), TerrainLevel.MaxOpsCap);
                req.MaxSwings = Math.Min(Int(args, "maxSwings", LevelLoop.DefaultMaxSwings), LevelLoop.MaxSwingsCap);
                req.TimeoutMs = Math.Min(Int(args, "timeoutMs", TerrainLevel.MaxTimeoutMs), TerrainLevel.MaxTimeoutMs);
                req.DryRun = Bool(args, "dryRun", false);
                req.Pickaxe = Bool(args, "pickaxe", true);
                req.PickaxeOnly = Bool(args, "pickaxeOnly", false);
                Triples(args, "protect", req.Protect);
                Triples(args, "goals", req.Goals);
            }
            catch (ArgumentException e)
            {
                return e.Message;
            }
            return null;
        }

        // An array of [a, b, c] number triples, added to the list; absent adds nothing.
        private static void Triples(Dictionary<string, object> args, string key, List<float[]> into)
        {
            List<object> list = List(args, key);
            if (list == null) return;
            foreach (object o in list)
            {
                List<object> t = o as List<object>;
                if (t == null || t.Count != 3 || !(t[0] is double) || !(t[1] is double) || !(t[2] is double))
                    throw new ArgumentException(key + " entries must be [x, z, y] number triples");
                into.Add(new[] { (float)(double)t[0], (float)(double)t[1], (float)(double)t[2] });
            }
        }
    }
}
