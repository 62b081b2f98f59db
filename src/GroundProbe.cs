/*
 * Answers two JSON probes for the local player. Way sweeps the player's own capsule toward a
 * horizontal target in 0.25 m steps and follows the ground under each step. It stops at the first
 * collider hit or at a rise too high to step onto, and records falls and the first stretch of
 * water on the way. Ground casts down at each given point and calls it standable, or names the
 * first reason it is not. Both call Setup first, which builds the layer masks and reads the
 * navmesh climb once into static fields. Every sweep writes into the shared Hits buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace ValheimMCP
{
    /// Feasibility probes for the local player's own body.
    ///
    /// The judgement: sweep the player's own capsule (its radius and height),
    /// lifted by the climb it steps over, toward the point, sample by sample.
    ///
    ///   clear                no capsule position is touched by the world
    ///   blocker              the first one that is — named, with its distance
    ///                        and, for a creature, its top
    ///   ahead                ground heights sampled past the blocker
    ///   drops                falls deeper than the climb: distance, height
    ///   no ground            walked off what held it — distance, no height
    ///   water                where deep water starts along the way, and how
    ///                        deep it gets
    internal static class GroundProbe
    {
        /// The farthest 'probe_way' will reach, in samples.
        public const int MaxWaySamples = 256;
        /// One 'probe_way' sample, metres.
        public const float WayStep = 0.25f;
        /// <summary>
        /// Cap on points per probe_ground call; a longer list is rejected whole with an error,
        /// before any casting.
        /// </summary>
        public const int MaxGroundPoints = 200;

        /// <summary>
        /// The swept capsule uses 90% of the player's radius. Dividing Radius by this factor gets
        /// back the full radius, which trims the capsule's top and the room check.
        /// </summary>
        private const float SweepRadiusFactor = 0.9f;
        /// <summary>
        /// Extra reach of a ground cast beyond the column's ground height, or its whole reach when
        /// there is no column.
        /// </summary>
        private const float GroundCastRange = 100f;
        /// <summary>
        /// The room check's capsule starts 5 cm above the resting sphere centre so that it does not
        /// touch the ground it stands on.
        /// </summary>
        private const float RoomLift = 0.05f;
        // The 'ahead' samples: every 0.5 m, up to 6 m past the blocker.
        public const float AheadStep = 0.5f;
        public const float AheadLength = 6f;

        /// <summary>
        /// Ahead casts start this far above the higher of the column and the contact height, and
        /// reach this far below the lower one.
        /// </summary>
        private const float AheadHeight = 100f;
        // a fall deeper than this is reported without its height
        private const float MaxDropHeight = 100f;

        /// <summary>
        /// The three masks use 0 for "not built yet". Setup fills _groundMask and _wayMask
        /// together, and only the first time _groundMask is still 0.
        /// </summary>
        private static int _terrainMask;
        private static int _groundMask;
        private static int _wayMask;
        // Terrain only.
        private static int TerrainMask
        {
            get { return _terrainMask != 0 ? _terrainMask :
                _terrainMask = LayerMask.GetMask("terrain"); }
        }

        /// <summary>
        /// Shared result buffer for CapsuleCastNonAlloc; a sweep considers at most 32 hits, and
        /// NearestHit reads back the first n of them.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        // The Humanoid agent's climb, read once from the nav mesh settings.
        private static float _climb = -1f;
        /// <summary>
        /// Reflection handle on the private field of Pathfinding. When the field is absent it is
        /// null, and HumanoidClimb then returns NaN.
        /// </summary>
        private static readonly FieldInfo AgentSettingsField = AccessTools.Field(typeof(Pathfinding), "m_agentSettings");

        /// <summary>
        /// A per-call snapshot of the player's size and limits; Radius is already scaled by
        /// SweepRadiusFactor.
        /// </summary>
        private struct Body
        {
            public Player Player;
            public float Radius;
            public float Height;
            public float Climb;
            public float SlideDeg;
            public float SwimDepth;
        }

        /// <summary>
        /// Builds the probe_way JSON: clear, blocker, ahead, drops and water, or an error. It
        /// errors when x or z is missing or not finite, when Setup fails, and when the point is
        /// beyond reach.
        /// </summary>
        public static string Way(Dictionary<string, object> args)
        {
            float x;
            float z;
            if (!TryNum(args, "x", out x) || !TryNum(args, "z", out z))
                return Json.Error("probe_way needs numeric 'x' and 'z'");

            Body body;
            string error = Setup(out body);
            if (error != null) return Json.Error(error);
            Player player = body.Player;
            Vector3 from = player.transform.position;
            Vector3 delta = new Vector3(x - from.x, 0f, z - from.z);
            float distance = delta.magnitude;
            // 256 samples of 0.25 m allow 64 m; a point 70 m away is refused.
            if (distance > MaxWaySamples * WayStep)
                return Json.Error("point is " + Containers.N(distance) + " m away; probe_way reaches at most " +
                    Containers.N(MaxWaySamples * WayStep) + " m");

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"distance\":").Append(Containers.N(distance));
            // Under 1 cm away counts as already there: clear, with empty lists.
            if (distance < 0.01f)
                return sb.Append(",\"clear\":true,\"blocker\":null,\"ahead\":[],\"drops\":[],\"water\":null}").ToString();
            Vector3 forward = delta / distance;
            // A distance of 1.1 m gives 5 samples: four of 0.25 m and a last one of 0.1 m.
            int samples = Mathf.CeilToInt(distance / WayStep);
            // The height a 38° slope gains over one full step: 0.25 × tan 38° ≈ 0.195 m. A step
            // that rises or falls more than this counts as too steep, even on flat-normalled
            // ledges.
            float maxRise = WayStep * Mathf.Tan(body.SlideDeg * Mathf.Deg2Rad);
            Vector3 feet = from;
            float travelled = 0f;
            Collider blocker = null;
            Vector3 blockAt = new Vector3();
            float blockDistance = 0f;
            // Stays true unless a step finds no ground below at all; clear needs it true.
            bool contact = true;
            StringBuilder drops = new StringBuilder();
            int dropCount = 0;
            // a fall is measured at its TOP: the lip the ground breaks at
            float pending = -1f, pendingY = 0f;
            // where water starts along the way, and how deep it gets
            float waterStart = -1f, waterDepth = 0f;
            bool waterDone = false;
            // a climb too steep or too high: where it starts, and what it rises onto
            float bigClimbAt = -1f, bigClimbBase = 0f;
            Collider aheadCollider = null;
            Vector3 aheadAt = new Vector3();

            for (int i = 1; i <= samples; i++)
            {
                // The last step is shortened to what remains, so the sweep ends exactly at the
                // target.
                float step = Mathf.Min(WayStep, distance - travelled);
                // Guards against a tiny leftover step from float rounding.
                if (step <= 0.0001f) break;
                // the capsule lifted by the climb, clear of the ground it stands on
                Vector3 bottom = feet + Vector3.up * (body.Climb + body.Radius);
                Vector3 top = feet + Vector3.up * Mathf.Max(body.Climb + body.Radius, body.Height - body.Radius / SweepRadiusFactor);

                // shortest, or a dead log above a loose rock belongs to the rock
                RaycastHit hit;
                // The sweep mask also holds the character layers, so creatures block. NearestHit
                // picks the closest hit that is not the player.
                if (NearestHit(Physics.CapsuleCastNonAlloc(bottom, top, body.Radius, forward, Hits, step, _wayMask,
                        QueryTriggerInteraction.Ignore), player, out hit))
                {
                    blocker = hit.collider;
                    blockAt = hit.point;
                    // While a too-big climb is open, the blocker's distance is where that climb
                    // started, not where the sweep hit.
                    blockDistance = bigClimbAt >= 0f ? bigClimbAt : Vector3.Dot(hit.point - from, forward);
                    break;
                }
                // The lifted bottom sphere centre after this step; the ground cast starts here.
                Vector3 advanced = bottom + forward * step;

                Vector3 downway = new Vector3(advanced.x, 0f, advanced.z);
                travelled += step;
                RaycastHit grounded;
                // A sphere cast down from the lifted centre. When it finds nothing, any open fall
                // is closed first, then a fall with null height is added and the sweep ends.
                if (!Physics.SphereCast(advanced, body.Radius, Vector3.down, out grounded,
                    CastRange(advanced), _groundMask, QueryTriggerInteraction.Ignore))
                {
                    if (pending >= 0f)
                        AppendDrop(drops, ref dropCount, pending, pendingY - feet.y, body.Climb);
                    pending = -1f;
                    // nothing below it at all: it walks off the world
                    drops.Append(dropCount++ > 0 ? "," : "").Append("{\"distance\":").Append(Containers.N(travelled))
                        .Append(",\"height\":null}");
                    contact = false;
                    break;
                }

                // The sphere centre sits one radius above its contact, so ground = centre y − (hit
                // distance + radius). With feet at 10 and a hit distance equal to the climb, the
                // ground is 10 and the rise is 0.
                float vertical = grounded.distance + body.Radius;
                downway.y = advanced.y - vertical;
                float rise = downway.y - feet.y;
                // The slope angle comes from the normal: a normal.y of 0.7 gives about 45.6°,
                // which is over 38°, so the ground is steep.
                bool steep = Mathf.Acos(Mathf.Clamp01(grounded.normal.y)) * Mathf.Rad2Deg > body.SlideDeg;
                // A steep or too-fast rise opens a climb, or extends one already open. The first
                // such step records the start distance, the base height, and the collider and
                // point to report as blocker.
                if (rise > 0f && (steep || rise > maxRise))
                {
                    if (bigClimbAt < 0f) { bigClimbAt = travelled - step; bigClimbBase = feet.y; aheadCollider = grounded.collider; aheadAt = grounded.point; }
                }
                else if (bigClimbAt >= 0f)
                {
                    // the climb has ended: it blocks if it rose higher than the body steps
                    if (feet.y - bigClimbBase > body.Climb)
                    {
                        blocker = aheadCollider; blockAt = aheadAt; blockDistance = bigClimbAt;
                        break;
                    }
                    bigClimbAt = -1f;
                }

                // Falls work the same way: the lip's distance and height are kept until the
                // descent stops. The drop is then lip minus new feet, and AppendDrop discards
                // anything within the climb.
                if (rise < 0f && (steep || -rise > maxRise))
                {
                    if (pending < 0f) { pending = travelled - step; pendingY = feet.y; }
                }
                else if (pending >= 0f)
                {
                    AppendDrop(drops, ref dropCount, pending, pendingY - feet.y, body.Climb);
                    pending = -1f;
                }
                // The feet follow the ground, so the next step's capsule rides on this step's
                // surface.
                feet = downway;

                // Only the first stretch of water is reported: its start and its deepest point.
                // Once the way leaves water, later water is ignored.
                if (!waterDone)
                {
                    float depth = WaterDepth(feet);
                    if (depth > 0f)
                    {
                        if (waterStart < 0f) waterStart = travelled;
                        waterDepth = Mathf.Max(waterDepth, depth);
                    }
                    else if (waterStart >= 0f)
                        waterDone = true;
                }
            }
            // a climb still open at the end of the way
            if (blocker == null && bigClimbAt >= 0f && feet.y - bigClimbBase > body.Climb)
            { blocker = aheadCollider; blockAt = aheadAt; blockDistance = bigClimbAt; }
            // Closes a fall still open when the loop ends.
            if (pending >= 0f)
                AppendDrop(drops, ref dropCount, pending, pendingY - feet.y, body.Climb);
            // Clear needs both no blocker and ground under every step.
            sb.Append(",\"clear\":").Append(blocker == null && contact ? "true" : "false")
                .Append(",\"blocker\":");
            if (blocker == null)
                sb.Append("null");
            else
            {
                // a creature's top is the higher of the hit collider and its body collider
                float solidTop = float.NaN;
                // Creatures get a top; any other blocker's top stays NaN.
                Character character = blocker.GetComponentInParent<Character>();
                if (character != null)
                    solidTop = Mathf.Max(blocker.bounds.max.y, character.GetCollider() != null ? character.GetCollider().bounds.max.y : float.MinValue);
                sb.Append("{\"kind\":").Append(Json.Str(Kind(blocker))).Append(",\"id\":")
                    .Append(Json.Str(Interaction.IdOf(blocker.gameObject))).Append(",\"name\":")
                    .Append(Json.Str(Name(blocker))).Append(",\"distance\":")
                    .Append(Containers.N(Mathf.Max(0f, blockDistance))).Append(",\"top\":")
                    .Append(Containers.N(solidTop)).Append('}');
            }
            // whatever stood beyond what blocked it, sampled along the same line
            sb.Append(",\"ahead\":[");
            // Ahead is filled only behind a blocker, using the hit point's height as the contact
            // height.
            if (blocker != null)
                AppendAhead(sb, from, forward, Mathf.Max(0f, blockDistance), blockAt.y, blocker.bounds.max.y, body.Radius);

            sb.Append(']');
            sb.Append(",\"drops\":[").Append(drops).Append("],\"water\":");
            if (waterStart < 0f)
                sb.Append("null");
            else
                sb.Append("{\"distance\":").Append(Containers.N(waterStart)).Append(",\"depth\":")
                    .Append(Containers.N(waterDepth)).Append('}');
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Appends one fall, with a comma after the first. Example: a lip at 5.0 and a landing at
        /// 3.2 give a height of 1.8, which is kept if the climb is below it. A height over 100 m is
        /// written as null.
        /// </summary>
        private static void AppendDrop(StringBuilder drops, ref int count, float distance, float height, float climb)
        {
            if (height <= climb) return; // a step a creature walks down is no fall
            drops.Append(count++ > 0 ? "," : "").Append("{\"distance\":").Append(Containers.N(distance))
                .Append(",\"height\":").Append(height > MaxDropHeight ? "null" : Containers.N(height)).Append('}');
        }

        /// Ground heights along the route from the blocker on: a sample every
        /// 'AheadStep' up to 'AheadLength' past it, never beyond the reach of
        /// 'probe_way'.
        private static void AppendAhead(StringBuilder sb, Vector3 start, Vector3 dir, float from, float contactY, float blockerTop, float radius)
        {
            // Produces 13 samples, at 0, 0.5, … 6 m past the start, and stops early past the 64 m
            // reach. Each sample casts a sphere down and writes the ground under its centre, or
            // null.
            ZoneSystem zones = ZoneSystem.instance;
            bool first = true;
            for (int k = 0; k * AheadStep <= AheadLength + 0.0001f; k++)
            {
                float d = from + k * AheadStep;
                if (d > MaxWaySamples * WayStep + 0.0001f) break;
                Vector3 pos = start + dir * d;
                float column;
                // The cast aims at the lower of contact and column height. Without a column, both
                // the column and the ground fall back to the contact height.
                float ground = contactY;
                if (zones != null && zones.GetGroundHeight(pos, out column))
                    ground = Mathf.Min(ground, column);
                else
                    column = contactY;
                // The cast starts above the blocker's top and 100 m over the higher reference. Its
                // reach of at.y − ground + 100 goes 100 m below the lower one.
                Vector3 at = new Vector3(pos.x, Mathf.Max(Mathf.Max(column, contactY) + AheadHeight, blockerTop + 1f), pos.z);
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"distance\":").Append(Containers.N(d)).Append(",\"y\":");
                RaycastHit hit;
                if (Physics.SphereCast(at, radius, Vector3.down, out hit, at.y - ground + AheadHeight, _groundMask,
                    QueryTriggerInteraction.Ignore))
                    sb.Append(Containers.N(at.y - hit.distance - radius));
                else
                    sb.Append("null");
                sb.Append('}');
            }
        }

        /// Shortest hit, not first returned, and never the player
        private static bool NearestHit(int n, Player player, out RaycastHit best)
        {
            best = new RaycastHit();
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = Hits[i];
                // Skips empty entries, hits at distance 0 (already overlapping at the start), and
                // anything parented under the player.
                if (h.collider == null || h.distance <= 0f || h.collider.transform.IsChildOf(player.transform)) continue;
                if (found && h.distance >= best.distance) continue;
                best = h;
                found = true;
            }

            return found;
        }

        /// How far a ground cast from 'origin' must reach: down to the column's
        /// ground height and 'GroundCastRange' beyond it; without a column,
        /// 'GroundCastRange' alone.
        private static float CastRange(Vector3 origin)
        {
            ZoneSystem zones = ZoneSystem.instance;
            float ground;

            // Example: an origin at 30 over ground at 20 casts 110 m. An origin below its column's
            // ground casts 100 m.
            return zones != null && zones.GetGroundHeight(origin, out ground)
                ? Mathf.Max(0f, origin.y - ground) + GroundCastRange
                : GroundCastRange;
        }

        /// <summary>
        /// Builds the probe_ground JSON: for each point, its ground y, slope, standable flag,
        /// reason and water depth. Malformed input is rejected before Setup runs.
        /// </summary>
        public static string Ground(Dictionary<string, object> args)
        {
            object raw;
            List<object> points;
            if (args == null || !args.TryGetValue("points", out raw) ||
                ((points = raw as List<object>) == null) || points.Count == 0)
                return Json.Error("probe_ground needs 'points': [[x, z], ...]");
            if (points.Count > MaxGroundPoints)
                return Json.Error("probe_ground takes at most " + MaxGroundPoints + " points, got " + points.Count);

            // each point is [x, z] or [x, z, y]
            for (int i = 0; i < points.Count; i++)
            {
                List<object> p = points[i] as List<object>;
                // Only boxed doubles pass; a point carrying any other numeric type fails the whole
                // call.
                if (p == null || p.Count < 2 || p.Count > 3 || !(p[0] is double) || !(p[1] is double) ||
                    (p.Count == 3 && !(p[2] is double)))
                    return Json.Error("points[" + i + "] must be [x, z] or [x, z, y]");
            }

            Body body;
            string error = Setup(out body);
            if (error != null) return Json.Error(error);
            float playerY = body.Player.transform.position.y;
            // one lookup for the whole call
            ZoneSystem zones = ZoneSystem.instance;
            // Shared across points; GetGroundHeight overwrites it, and hasColumn says whether the
            // value belongs to this point.
            float column = 0f;
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"points\":[");
            for (int i = 0; i < points.Count; i++)
            {
                List<object> p = (List<object>)points[i];
                float x = (float)(double)p[0];
                float z = (float)(double)p[1];
                if (i > 0) sb.Append(',');
                sb.Append("{\"x\":").Append(Containers.N(x)).Append(",\"z\":").Append(Containers.N(z));

                // the terrain column's height there, when the zone system knows it
                bool hasColumn = zones != null && zones.GetGroundHeight(new Vector3(x, 0f, z), out column);
                // Without a given y, the search starts from the player's own height. A guess below
                // the column is raised to it.
                float guessY = p.Count == 3 ? (float)(double)p[2] : playerY;
                if (hasColumn) guessY = Mathf.Max(guessY, column);
                // start a body height above the given y (or the player's), never below the column
                Vector3 center = new Vector3(x, guessY + body.Height, z);
                // with a column, reach 100 m below it; without one, 100 m
                float castRange = hasColumn ? center.y - column + GroundCastRange : GroundCastRange;

                RaycastHit hit;
                Vector3 at;
                float ground, slope;
                if (Physics.SphereCast(center, body.Radius, Vector3.down, out hit, castRange,
                        _groundMask, QueryTriggerInteraction.Ignore))
                {
                    // The sphere centre at the hit; the reported ground is one radius below it.
                    at = center - Vector3.up * hit.distance;
                    ground = at.y - body.Radius;
                    slope = Mathf.Acos(Mathf.Clamp01(hit.normal.y)) * Mathf.Rad2Deg;
                }
                else
                {
                    // A sphere cast needs a collider to hit; fall back to a short
                    // ray at the column's height against the terrain alone.
                    RaycastHit terrain;
                    // A 2 m ray from 1 m above the column, against terrain only, so it finds
                    // terrain only within 1 m of the column height.
                    if (hasColumn && Physics.Raycast(new Vector3(x, column + 1f, z), Vector3.down, out terrain, 2f,
                            TerrainMask, QueryTriggerInteraction.Ignore))
                    {
                        ground = terrain.point.y;
                        at = new Vector3(x, ground + body.Radius, z);
                        slope = Mathf.Acos(Mathf.Clamp01(terrain.normal.y)) * Mathf.Rad2Deg;
                    }
                    else
                    {
                        // With neither hit, the point is reported as no_ground with null y, slope
                        // and water depth.
                        sb.Append(",\"y\":null,\"slopeDeg\":null,\"standable\":false,\"reason\":\"no_ground\",\"waterDepth\":null}");
                        continue;
                    }
                }

                Vector3 reading = new Vector3(x, ground, z);
                float water = WaterDepth(reading);
                // tar counts where it stands above both the water and the ground
                float surface = Floating.GetLiquidLevel(reading, 1f, LiquidType.Water);
                float tarLevel = Floating.GetLiquidLevel(reading, 1f, LiquidType.Tar);
                // Reasons are tested in order and the first one wins: tar, then water deeper than
                // the swim depth less 0.4 m, then a slope over SlideDeg, then no room for the
                // body. With a swim depth of 1.5, water over 1.1 m is unstandable.
                string reason = null;
                if (tarLevel > surface && tarLevel > ground)
                    reason = "tar";
                else if (water > Mathf.Max(0f, body.SwimDepth - 0.4f))
                    reason = "water";
                else if (slope > body.SlideDeg)
                    reason = "too_steep";
                else
                {
                    // room for the body to stand there
                    if (Physics.CheckCapsule(at + Vector3.up * RoomLift,
                            at + Vector3.up * (RoomLift + Mathf.Max(0f, body.Height - 2f * body.Radius / SweepRadiusFactor)),
                            body.Radius, _groundMask, QueryTriggerInteraction.Ignore))
                        reason = "blocked";
                }

                // The water depth is reported even for a standable point.
                sb.Append(",\"y\":").Append(Containers.N(ground)).Append(",\"slopeDeg\":").Append(Containers.N(slope))
                    .Append(",\"standable\":").Append(reason == null ? "true" : "false")
                    .Append(",\"reason\":").Append(Json.Str(reason))
                    .Append(",\"waterDepth\":").Append(Containers.N(water))
                    .Append('}');
            }

            return sb.Append("]}").ToString();
        }

        /// <summary>
        /// Returns null after filling body, or the error text. The masks are built once, and only
        /// after the player and its collider are present. The climb is cached only when it could be
        /// read, so a failed read is retried on the next call.
        /// </summary>
        private static string Setup(out Body body)
        {
            body = new Body();
            Player player = Player.m_localPlayer;
            if (player == null) return "not_in_game";
            if (player.GetCollider() == null) return "player has no collider";

            if (_groundMask == 0)
            {
                // only the layers the character layer collides with
                int self = LayerMask.NameToLayer("character");
                // Keeps only the listed layers that the character layer actually collides with.
                _groundMask = Colliding(self, "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
                // The sweep mask adds the character layers to the ground mask, so creatures block
                // the way but never count as ground.
                _wayMask = _groundMask | Colliding(self, "character", "character_net", "character_noenv");
            }
            if (_climb < 0f)
            {
                float climb = HumanoidClimb();
                if (float.IsNaN(climb)) return "cannot read the navmesh's Humanoid agentClimb (Pathfinding changed?)";
                _climb = climb;
            }

            // Rebuilt on every call, so the radius, height and swim depth track the current
            // player.
            body = new Body
            {
                Player = player,
                Radius = player.GetRadius() * SweepRadiusFactor,
                Height = player.GetHeight(),
                Climb = _climb,
                // a steeper surface is a wall to it
                SlideDeg = 38f,
                SwimDepth = player.m_swimDepth
            };
            return null;
        }

        /// <summary>
        /// Layer names that do not exist are skipped. When self is not a layer, no collision filter
        /// applies.
        /// </summary>
        private static int Colliding(int self, params string[] names)
        {
            int mask = 0;
            foreach (string name in names)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer < 0 || (self >= 0 && Physics.GetIgnoreLayerCollision(self, layer))) continue;
                mask |= 1 << layer;
            }
            return mask;
        }

        /// The Humanoid nav agent's climb height; NaN when it cannot be read.
        private static float HumanoidClimb()
        {
            // Any missing link along the chain gives NaN: the instance, the field, the list, the
            // entry, m_build, or a value of the wrong type.
            Pathfinding pathfinding = Pathfinding.instance;
            if (pathfinding == null || AgentSettingsField == null) return float.NaN;
            IList settings = AgentSettingsField.GetValue(pathfinding) as IList;
            if (settings == null) return float.NaN;
            // index 1 is the Humanoid agent
            int agent = 1;
            if (agent >= settings.Count || settings[agent] == null) return float.NaN;
            // m_build is looked up on the entry's runtime type.
            FieldInfo build = AccessTools.Field(settings[agent].GetType(), "m_build");
            object raw = build == null ? null : build.GetValue(settings[agent]);
            if (!(raw is NavMeshBuildSettings)) return float.NaN;
            return ((NavMeshBuildSettings)raw).agentClimb;
        }

        /// Depth of water above 'feet'; 0 where there is none.
        private static float WaterDepth(Vector3 feet)
        {
            float surface = Floating.GetLiquidLevel(feet, 1f, LiquidType.Water);
            // A level at or below the sentinel means no water. Example: surface 31.2 over feet at
            // 30 gives 1.2; feet above the surface give 0.
            return surface <= MissingLiquid ? 0f : Mathf.Max(0f, surface - feet.y);
        }

        private const float MissingLiquid = -10000f;

        /// <summary>
        /// Checks run in order and the first match wins: a creature beats a piece, then tree, rock,
        /// the damage test, terrain, and finally other.
        /// </summary>
        private static string Kind(Collider col)
        {
            if (col.GetComponentInParent<Character>() != null) return "creature";
            if (col.GetComponentInParent<Piece>() != null) return "piece";
            if (col.GetComponentInParent<TreeBase>() != null || col.GetComponentInParent<TreeLog>() != null) return "tree";
            if (col.GetComponentInParent<MineRock5>() != null || col.GetComponentInParent<MineRock>() != null) return "rock";

            // by what damages it: what the axe cannot touch but the pickaxe can is rock
            Destructible destructible = col.GetComponentInParent<Destructible>();
            if (destructible != null)
            {
                // a Destructible of the tree type is a tree
                if (destructible.m_destructibleType == DestructibleType.Tree) return "tree";
                // Rock by damage: the axe is immune or ignored, but the pickaxe is neither. Any
                // other Destructible falls through to the terrain test.
                HitData.DamageModifier chop = destructible.m_damages.m_chop, pick = destructible.m_damages.m_pickaxe;
                if ((chop == HitData.DamageModifier.Immune || chop == HitData.DamageModifier.Ignore) &&
                    pick != HitData.DamageModifier.Immune && pick != HitData.DamageModifier.Ignore) return "rock";
            }
            // terrain by its heightmap
            if (col.GetComponent<Heightmap>() != null || col.GetComponentInParent<Heightmap>() != null) return "terrain";
            return "other";
        }

        /// <summary>
        /// A heightmap collider is named terrain; anything else is named after its prefab.
        /// </summary>
        private static string Name(Collider col)
        {
            // terrain by its heightmap, else the prefab name
            if (col.GetComponent<Heightmap>() != null || col.GetComponentInParent<Heightmap>() != null) return "terrain";
            return Interaction.PrefabOf(col.gameObject);
        }

        /// <summary>
        /// Accepts only a boxed double that is finite. A missing key, another type, NaN or infinity
        /// returns false with v at 0.
        /// </summary>
        private static bool TryNum(Dictionary<string, object> args, string key, out float v)
        {
            v = 0f;
            object raw;
            if (args == null || !args.TryGetValue(key, out raw) || !(raw is double)) return false;
            double d = (double)raw;
            if (double.IsNaN(d) || double.IsInfinity(d)) return false;
            v = (float)d;
            return true;
        }

    }
}
