/*
 * Plain data for sowing: a request giving the piece and a point layout, one result per planting
 * spot, and the plan that collects those results; the sow preview reads a plan's Targets,
 * PieceName and Capped. Planting turns a request into a plan on SowLattice's lattice over the
 * live ground, refuses the spots the plant's own needs rule out, and writes the reply.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace ValheimMCP
{
    /// A sow request: which piece to plant and where.
    internal sealed class PlantRequest
    {
        public string Piece;
        public string Mode;
        public List<Vector2> Points = new List<Vector2>();
        public float X;
        public float Z;
        /// <summary>
        /// NaN, not 0, marks a spacing that was not given.
        /// </summary>
        public float Spacing = float.NaN;
        public float RowSpacing = float.NaN;
        public float Angle;
        public float Radius;
        public float Size;
        public int Rows;
        public int Cols;
        public int Count;
        public bool DryRun;
        public bool Preview;
        public int TimeoutMs;
    }

    internal sealed class PlantTarget
    {
        public float X;
        public float Z;
        public float Y;
        /// <summary>
        /// Starts as NaN rather than 0; Row and Col likewise start at -1.
        /// </summary>
        public float Slope = float.NaN;
        /// <summary>
        /// The sow preview spawns ghosts only where this is "ok".
        /// </summary>
        public string Result;
        public string Detail;
        public int Row = -1;
        public int Col = -1;
    }

    internal sealed class PlantPlan
    {
        public Piece Piece;
        public string PieceName;
        public Plant Plant;
        public ItemDrop.ItemData Tool;
        public float GrowRadius;
        public float ColliderRadius;
        public float MinSpacing;
        public float Spacing;
        public float RowSpacing;
        /// <summary>
        /// Passed through as the sow preview's capped flag.
        /// </summary>
        public bool Capped;
        /// <summary>
        /// The lattice's centre and angle, and where the angle came from (FieldDefaults' word:
        /// given, crops, parcel or yaw); NaN and null for points.
        /// </summary>
        public float X = float.NaN, Z = float.NaN, Angle = float.NaN;
        public string Axis;
        /// <summary>
        /// Read in order by the sow preview, which takes the first MaxGhosts ok targets.
        /// </summary>
        public readonly List<PlantTarget> Targets = new List<PlantTarget>();
    }

    // Plans a sowing and judges its spots. Resolve, Check and DryRun read the live world and run on
    // the main thread; PlanJson without a player reads the plan alone, so it may run on any thread.
    internal static class Planting
    {
        /// <summary>
        /// Check looks for neighbour plants this far from a spot, wider than any grow radius.
        /// </summary>
        private const float NeighbourReach = 5f;
        /// <summary>
        /// A roof this far above a spot keeps the sun off it.
        /// </summary>
        private const float SunReach = 20f;
        /// <summary>
        /// Two cells are divided when a solid piece crosses the line between them this high up.
        /// </summary>
        private const float FenceHeight = 0.5f;

        /// <summary>
        /// Finds the seed piece on a carried tool and lays out its targets. A non-null return is
        /// the error, and plan is then null.
        /// </summary>
        public static string Resolve(Player p, PlantRequest req, out PlantPlan plan)
        {
            plan = null;
            string error = Actions.ResolveBuild(req.Piece, p, out ItemDrop.ItemData tool, out Piece piece);
            if (error != null) return error;
            Plant plant = piece.GetComponent<Plant>();
            if (plant == null) return "'" + piece.gameObject.name + "' is not a plant";
            var pl = new PlantPlan { Tool = tool, Piece = piece, PieceName = piece.gameObject.name, Plant = plant,
                GrowRadius = plant.m_growRadius };
            Collider body = piece.GetComponentInChildren<Collider>(true);
            pl.ColliderRadius = body is CapsuleCollider cap ? cap.radius : body is SphereCollider ball ? ball.radius : 0f;
            // Each plant needs its grow radius clear, and a neighbour's body must stay out of it.
            pl.MinSpacing = pl.GrowRadius + pl.ColliderRadius;
            pl.Spacing = float.IsNaN(req.Spacing) ? SowLattice.Spacing(pl.MinSpacing) : req.Spacing;
            pl.RowSpacing = float.IsNaN(req.RowSpacing) ? pl.Spacing : req.RowSpacing;
            // A lattice tighter than the plant needs would crowd every cell; it also keeps the
            // cell count finite.
            if (!(pl.Spacing >= pl.MinSpacing && pl.RowSpacing >= pl.MinSpacing && pl.Spacing > 0f))
                return "spacing must be at least " + N(pl.MinSpacing) + " m for " + pl.PieceName;

            float x = req.X, z = req.Z, angle = req.Angle;
            // Every lattice mode settles its centre and angle first: NaN is measured, the rest kept.
            void Centre()
            {
                Vector3 at = p.transform.position;
                Vector3 around = float.IsNaN(x) || float.IsNaN(z) ? at : new Vector3(x, at.y, z);
                pl.Axis = SowLattice.FieldDefaults(ref x, ref z, ref angle, at.x, at.z, p.transform.eulerAngles.y,
                    Crops(around), Ground, Divided);
                pl.X = x;
                pl.Z = z;
                pl.Angle = angle;
            }
            string mode = req.Mode ?? "field";
            SowArea area = null;
            List<SowCell> cells = null;
            switch (mode)
            {
                case "points":
                    if (req.Points.Count == 0) return "points mode needs at least one [x, z] point";
                    foreach (Vector2 pt in req.Points)
                    {
                        PlantTarget t = Target(pt.x, pt.y, Ground(pt.x, pt.y), -1, -1);
                        // Of two points closer than the plant needs, only the first can grow.
                        foreach (PlantTarget kept in pl.Targets)
                        {
                            if (kept.Result != null || new Vector2(kept.X - t.X, kept.Z - t.Z).magnitude >= pl.MinSpacing) continue;
                            t.Result = "too_close_to_planned";
                            t.Detail = N(kept.X) + "," + N(kept.Z);
                            break;
                        }
                        pl.Targets.Add(t);
                    }
                    break;
                case "circle":
                case "square":
                    if (!(req.Size >= SowLattice.MinSize && req.Size <= SowLattice.MaxSize))
                        return "size must be between " + N(SowLattice.MinSize) + " and " + N(SowLattice.MaxSize) + " m";
                    Centre();
                    area = SowLattice.Shape(mode, x, z, angle, pl.Spacing, req.Size, Ground);
                    break;
                case "field":
                    // No radius means the widest field the lattice measures.
                    float radius = req.Radius > 0f ? req.Radius : SowLattice.FieldMaxRadius;
                    if (radius > SowLattice.FieldMaxRadius) return "radius must be at most " + N(SowLattice.FieldMaxRadius) + " m";
                    Centre();
                    area = SowLattice.Field(x, z, angle, pl.Spacing, radius, Ground, Divided);
                    if (!area.AnchorCultivated)
                        return "the ground at " + N(x) + "," + N(z) + " is not cultivated; a field grows out from cultivated ground";
                    break;
                case "rows":
                    if (req.Rows < 1 || req.Cols < 1) return "rows mode needs rows and cols of at least 1";
                    Centre();
                    cells = new List<SowCell>();
                    for (int r = 0; r < req.Rows; r++)
                    {
                        for (int c = 0; c < req.Cols; c++)
                        {
                            // Half steps keep the offsets whole, so a block of even size still
                            // centres on the point; rows and columns each take their own step.
                            SowLattice.Point(x, z, angle, pl.RowSpacing / 2f, 2 * r - (req.Rows - 1), 0, out float rx, out float rz);
                            SowLattice.Point(rx, rz, angle, pl.Spacing / 2f, 0, 2 * c - (req.Cols - 1), out float cx, out float cz);
                            SowGround g = Ground(cx, cz);
                            // As in Shape, ground too steep or missing leaves a hole.
                            if (!g.Ok || g.NormalY < SowLattice.MinNormalY) continue;
                            cells.Add(new SowCell { Row = r, Col = c, X = cx, Z = cz, Ground = g });
                        }
                    }
                    SowLattice.Order(cells);
                    break;
                default:
                    return "unknown mode '" + mode + "' (points, circle, square, field or rows)";
            }
            if (area != null) cells = area.Cells;
            if (cells != null && req.Count > 0 && cells.Count > req.Count)
            {
                // A count keeps the cells nearest the centre, walked in rows again.
                if (area != null) cells = SowLattice.Compact(area);
                cells = cells.GetRange(0, req.Count);
                SowLattice.Order(cells);
                pl.Capped = true;
            }
            if (cells != null)
                foreach (SowCell c in cells) pl.Targets.Add(Target(c.X, c.Z, c.Ground, c.Row, c.Col));
            plan = pl;
            return null;
        }

        private static PlantTarget Target(float x, float z, SowGround g, int row, int col)
        {
            return new PlantTarget { X = x, Z = z, Y = g.Ok ? g.Y : float.NaN, Row = row, Col = col,
                Slope = g.Ok ? Mathf.Acos(Mathf.Clamp(g.NormalY, -1f, 1f)) * Mathf.Rad2Deg : float.NaN };
        }

        /// <summary>
        /// What the plant's own needs say of a spot before walking to it: ground, tilled soil,
        /// open sky and room from other plants. Null means the spot may be planted.
        /// </summary>
        public static string Check(PlantPlan plan, PlantTarget target, out string detail)
        {
            detail = null;
            SowGround g = Ground(target.X, target.Z);
            if (!g.Ok) return "no_ground";
            if (plan.Piece.m_cultivatedGroundOnly && !g.Cultivated) return "not_cultivated";
            var spot = new Vector3(target.X, g.Y, target.Z);
            if (Physics.Raycast(spot + Vector3.up, Vector3.up, out RaycastHit roof, SunReach,
                    LayerMask.GetMask("Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
            {
                detail = Interaction.PrefabOf(roof.collider.gameObject);
                return "no_sun";
            }
            string refusal = null;
            foreach (Plant other in Plants(spot, NeighbourReach))
            {
                float d = Vector3.Distance(other.transform.position, spot);
                if (d >= other.m_growRadius && d >= plan.GrowRadius) continue;
                detail = Interaction.PrefabOf(other.gameObject) + " " + N(d) + " m";
                // Inside the neighbour's radius the neighbour stops growing, which is the worse
                // news; inside only this plant's radius this one would not grow.
                if (d < other.m_growRadius) return "crowds_neighbor";
                refusal = "no_space";
            }
            return refusal;
        }

        /// <summary>
        /// The plan as the reply: one row per target with its state, the counts and the stop.
        /// The player adds the seeds left; without one, only the plan's own data is read.
        /// </summary>
        public static string PlanJson(PlantPlan plan, bool dryRun, string stopped, long elapsedMs, Player player)
        {
            var counts = new ResultState.Counts();
            var rows = new StringBuilder();
            int planted = 0;
            foreach (PlantTarget t in plan.Targets)
            {
                string result = t.Result ?? "not_attempted";
                if (result == "planted") planted++;
                rows.Append(rows.Length == 0 ? "{" : ",{").Append("\"x\":").Append(N(t.X)).Append(",\"z\":").Append(N(t.Z))
                    .Append(",\"y\":").Append(N(t.Y));
                if (t.Row >= 0) rows.Append(",\"row\":").Append(Containers.N(t.Row)).Append(",\"col\":").Append(Containers.N(t.Col));
                // A target too close to another carries the spacing the plant needs as its limit.
                rows.Append(",\"slope\":").Append(N(t.Slope)).Append(",\"result\":").Append(Json.Str(result))
                    .Append(ResultState.RowJson(ResultState.Plant, result,
                        result == "too_close_to_planned" ? plan.MinSpacing : float.NaN, counts));
                if (t.Detail != null) rows.Append(",\"detail\":").Append(Json.Str(t.Detail));
                rows.Append('}');
            }
            var sb = new StringBuilder("{\"ok\":true,\"dryRun\":").Append(dryRun ? "true" : "false")
                .Append(",\"stopped\":").Append(Json.Str(stopped)).Append(ResultState.StopJson(ResultState.Plant, stopped))
                .Append(",\"piece\":").Append(Json.Str(plan.PieceName))
                .Append(",\"x\":").Append(N(plan.X)).Append(",\"z\":").Append(N(plan.Z))
                .Append(",\"angle\":").Append(N(plan.Angle)).Append(",\"axis\":").Append(Json.Str(plan.Axis))
                .Append(",\"spacing\":").Append(N(plan.Spacing)).Append(",\"rowSpacing\":").Append(N(plan.RowSpacing))
                .Append(",\"minSpacing\":").Append(N(plan.MinSpacing))
                .Append(",\"capped\":").Append(plan.Capped ? "true" : "false")
                .Append(",\"requested\":").Append(Containers.N(plan.Targets.Count))
                .Append(",\"planted\":").Append(Containers.N(planted));
            if (player != null) sb.Append(",\"seedsLeft\":").Append(Containers.N(SeedsLeft(plan.Piece, player)));
            return sb.Append(counts.Json())
                .Append(",\"elapsedMs\":").Append(elapsedMs.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(",\"targets\":[").Append(rows).Append("]}").ToString();
        }

        /// <summary>
        /// A sow request planned and judged without planting: every target the plant's needs allow
        /// reads "ok". With no plan the reply is the error object.
        /// </summary>
        public static string DryRun(PlantRequest req, out PlantPlan plan)
        {
            var clock = Stopwatch.StartNew();
            plan = null;
            Player p = Player.m_localPlayer;
            if (p == null) return Json.Error("not in game");
            string error = Resolve(p, req, out plan);
            if (error != null) return Json.Error(error);
            foreach (PlantTarget t in plan.Targets)
                if (t.Result == null) t.Result = Check(plan, t, out t.Detail) ?? "ok";
            return PlanJson(plan, true, null, clock.ElapsedMilliseconds, p);
        }

        public static string N(float v) { return Containers.N(v); }

        // The ground at a point: height, terrain normal and tilled state; not Ok where no terrain is.
        private static SowGround Ground(float x, float z)
        {
            var at = new Vector3(x, 0f, z);
            Heightmap hm = Heightmap.FindHeightmap(at);
            if (hm == null || ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(at, out float y))
                return new SowGround();
            at.y = y;
            return new SowGround { Ok = true, Y = y, NormalY = hm.GetNormal(at).y, Cultivated = Heightmap.IsCultivated(at) };
        }

        // Whether a solid piece other than a crop, such as a fence, stands between two cells.
        private static bool Divided(SowCell a, SowCell b)
        {
            var from = new Vector3(a.X, a.Ground.Y + FenceHeight, a.Z);
            Vector3 to = new Vector3(b.X, b.Ground.Y + FenceHeight, b.Z) - from;
            foreach (RaycastHit hit in Physics.RaycastAll(from, to, to.magnitude, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<Plant>() == null) return true;
            return false;
        }

        // The plants about the centre, whose rows FieldDefaults reads the field's axis from.
        private static List<SowPoint> Crops(Vector3 around)
        {
            var crops = new List<SowPoint>();
            foreach (Plant plant in Plants(around, SowLattice.FieldMaxRadius + SowLattice.CropNeighbourMax))
                crops.Add(new SowPoint(plant.transform.position.x, plant.transform.position.z));
            return crops;
        }

        private static List<Plant> Plants(Vector3 around, float radius)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(around, radius, pieces);
            var plants = new List<Plant>();
            foreach (Piece piece in pieces)
                if (piece.GetComponent<Plant>() is Plant plant) plants.Add(plant);
            return plants;
        }

        // The seeds carried for the piece: the count of its first cost item.
        private static int SeedsLeft(Piece piece, Player player)
        {
            foreach (Piece.Requirement cost in piece.m_resources)
                if (cost.m_resItem != null)
                    return player.GetInventory().CountItems(cost.m_resItem.m_itemData.m_shared.m_name);
            return 0;
        }
    }
}
