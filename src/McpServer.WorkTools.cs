/*
 * The agent's work jobs in the world: building pieces through the game's placement ghost, sowing
 * seeds, harvesting pickables, repairing and removing one piece, and walking through a portal.
 * Each waits for game ticks itself, so each runs on the request thread; a sowing dry run only reads
 * the world and runs on the main thread.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMCP
{
    internal static partial class McpServer
    {
        private const int WorkDefaultTimeoutMs = 120000, WorkMaxTimeoutMs = 600000;
        // How far the game's snapping may move a build target before it counts as snapped away.
        internal const float BuildSnapTolerance = 0.05f;

        private static int WorkTimeout(Dictionary<string, object> a)
        {
            return Math.Min(Int(a, "timeoutMs", WorkDefaultTimeoutMs), WorkMaxTimeoutMs);
        }

        private static void AddWorkTools()
        {
            W("build", "Places pieces with a carried build tool, one target after another, walking into reach and aiming the game's placement ghost. "
                + "piece is the prefab (e.g. wood_floor); each target is {x, z, y (default the ground), rotation in degrees, yaw, face (degrees; default aims straight down), anchorSnap (the piece's own snap point to put at the spot)}, "
                + "or connects to a placed piece: targetPiece {x,y,z} or targetId, with targetSnap (its snap point index) and targetOffset {x,y,z}. "
                + "dryRun checks without placing or walking; snapTolerance (default " + BuildSnapTolerance + " m) is how far the game's snapping may move a target; noSnap turns snapping off; timeoutMs default " + WorkDefaultTimeoutMs + ".",
                Schema("piece*:string", "targets*:object[]", "dryRun:boolean", "snapTolerance:number", "noSnap:boolean", "timeoutMs:integer"),
                a => Actions.Build(BuildArgs(a)));
            W("sow_seeds", "Plants seeds with a carried cultivator. mode: field (default; grows over the cultivated ground around x, z up to radius), circle or square (size in metres), rows (rows x cols), or points ([[x, z], ...]). "
                + "x, z default to where the player stands; angle (degrees) defaults to the crops' or the plot's own axis; spacing and rowSpacing default to what the plant needs; count caps the spots. "
                + "dryRun plans and judges each spot without planting; preview does the dry run and shows a ghost at each spot that would take a seed; timeoutMs default " + WorkDefaultTimeoutMs + ".",
                Schema("piece*:string", "mode:string", "points:number[][]", "x:number", "z:number", "angle:number", "spacing:number", "rowSpacing:number",
                    "radius:number", "size:number", "rows:integer", "cols:integer", "count:integer", "dryRun:boolean", "preview:boolean", "timeoutMs:integer"),
                a =>
                {
                    PlantRequest req = SowArgs(a);
                    if (req.Preview) return PlanPreview.PreviewSow(req);
                    if (!req.DryRun) return Actions.Plant(req);
                    if (!MainThreadDispatcher.RunBlocking(() => Planting.DryRun(req, out PlantPlan _), MainThreadMs, out string json, out Exception ex))
                        return Json.Error(NoTick);
                    return ex != null ? Json.Error(ex.Message) : json;
                });
            W("harvest", "Walks to pickables (berries, grown crops...) and picks them, nearest first: the ids given (from get_nearby), or those within radius of x, z (default the player) whose prefab contains name; at most max of them. timeoutMs default " + WorkDefaultTimeoutMs + ".",
                Schema("ids:string[]", "x:number", "z:number", "radius:number", "name:string", "max*:integer", "timeoutMs:integer"),
                a =>
                {
                    List<string> ids = Strings(a, "ids");
                    // With one of x and z alone the distances would all be NaN and pass the radius.
                    if (a.ContainsKey("x") != a.ContainsKey("z")) throw new ArgumentException("give x and z together");
                    return Actions.Harvest(new HarvestRequest
                    {
                        Ids = ids, X = Num(a, "x", float.NaN), Z = Num(a, "z", float.NaN),
                        Radius = ids != null ? Num(a, "radius", 0f) : Num(a, "radius"), Name = Str(a, "name"),
                        Max = (int)Math.Round(Num(a, "max")), TimeoutMs = WorkTimeout(a),
                    });
                });
            W("repair_piece", "Repairs one placed piece with a carried hammer: the piece by id or point {x,y,z}, within placing reach.",
                Schema("id:string", "point:object"),
                a =>
                {
                    TargetOf(a, out string id, out Vector3? point);
                    return Actions.PieceAction(id, point, true);
                });
            W("remove_piece", "Removes one placed piece with a carried hammer, which drops its materials: the piece by id or point {x,y,z}, within placing reach; pickup takes the drops into the inventory.",
                Schema("id:string", "point:object", "pickup:boolean"),
                a =>
                {
                    TargetOf(a, out string id, out Vector3? point);
                    return Actions.PieceAction(id, point, false, Bool(a, "pickup", false));
                });
            W("use_portal", "Walks into a portal (by id or point {x,y,z}, at most 60 m away) and travels to the portal with the same tag; stops as arrived.",
                Schema("id:string", "point:object"),
                a =>
                {
                    TargetOf(a, out string id, out Vector3? point);
                    return Actions.UsePortal(id, point);
                });
        }

        // The build request, with the two checks the job itself does not make: a named target
        // piece needs a snap point index, and a piece named by id still needs TargetPiece set,
        // since only then does the job resolve the snap point (which overwrites it).
        private static BuildRequest BuildArgs(Dictionary<string, object> a)
        {
            var req = new BuildRequest
            {
                Piece = Str(a, "piece", true), DryRun = Bool(a, "dryRun", false), NoSnap = Bool(a, "noSnap", false),
                SnapTolerance = Num(a, "snapTolerance", BuildSnapTolerance), TimeoutMs = WorkTimeout(a),
            };
            foreach (object o in List(a, "targets", true))
            {
                var t = o as Dictionary<string, object> ?? throw new ArgumentException("each target must be an object");
                var bt = new BuildTarget
                {
                    TargetPiece = Point(t, "targetPiece"), TargetId = Str(t, "targetId"), TargetSnap = Int(t, "targetSnap", -1),
                    TargetOffset = Point(t, "targetOffset"), Y = Num(t, "y", float.NaN), Face = Num(t, "face", float.NaN),
                    Rotation = Num(t, "rotation", 0f), Yaw = Num(t, "yaw", float.NaN), AnchorSnap = Int(t, "anchorSnap", -1),
                };
                bool connect = bt.TargetPiece.HasValue || bt.TargetId != null;
                // A connecting target takes its spot from the snap point.
                bt.X = connect ? Num(t, "x", 0f) : Num(t, "x");
                bt.Z = connect ? Num(t, "z", 0f) : Num(t, "z");
                if (connect && bt.TargetSnap < 0) throw new ArgumentException("targetSnap (0 or more) must come with targetPiece or targetId");
                if (bt.TargetId != null) bt.TargetPiece = bt.TargetPiece ?? Vector3.zero;
                req.Targets.Add(bt);
            }
            if (req.Targets.Count == 0) throw new ArgumentException("targets must hold at least one target");
            return req;
        }

        // The sow request; a centre, angle or spacing not given stays NaN, which the lattice reads
        // as "where I stand", "measure it" and "what the plant needs".
        private static PlantRequest SowArgs(Dictionary<string, object> a)
        {
            var req = new PlantRequest
            {
                Piece = Str(a, "piece", true), Mode = Str(a, "mode"), X = Num(a, "x", float.NaN), Z = Num(a, "z", float.NaN),
                Angle = Num(a, "angle", float.NaN), Spacing = Num(a, "spacing", float.NaN), RowSpacing = Num(a, "rowSpacing", float.NaN),
                Radius = Num(a, "radius", 0f), Size = Num(a, "size", 0f), Rows = Int(a, "rows", 0), Cols = Int(a, "cols", 0),
                Count = Int(a, "count", 0), DryRun = Bool(a, "dryRun", false), Preview = Bool(a, "preview", false), TimeoutMs = WorkTimeout(a),
            };
            foreach (object o in List(a, "points") ?? new List<object>())
            {
                if (!(o is List<object> xz) || xz.Count != 2 || !(xz[0] is double x) || !(xz[1] is double z))
                    throw new ArgumentException("each point must be [x, z]");
                req.Points.Add(new Vector2((float)x, (float)z));
            }
            return req;
        }
    }
}
