/*
 * Answers path queries from a background thread by running each navmesh query on the game thread,
 * and retries while tiles are still being built. Query first touches the navmesh tiles around both
 * endpoints and asks for a full path. If that fails, it can search a detour that climbs ladder
 * pieces; otherwise it keeps the partial path and looks for the obstacle at its end. It then
 * decides whether an unreachable verdict can be trusted and collects creatures close to the
 * polyline. ToJson turns the resulting PathResult into the reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ValheimMCP
{
    // Path queries on Valheim's navmesh, plus what obstructs the route: rocks, destructibles and pieces
    // at the end of a blocked path, and creatures standing on the polyline.
    internal static class Navigation
    {
        /// <summary>
        /// Find uses this as the timeout for each dispatched attempt, separately from the caller's
        /// overall waitMs.
        /// </summary>
        public const int DefaultWaitMs = 5000;
        public const int MaxWaitMs = 15000;
        private const int PollMs = 250;
        private const float NextWaypointMinDistance = 2f;
        private const int CorridorMarginTiles = 1;
        /// <summary>
        /// Upper bound on the padded tile box PokeCorridor will touch; a 12 by 12 box is the
        /// largest that passes.
        /// </summary>
        private const int MaxCorridorTiles = 144;
        /// <summary>
        /// Serves both as the sphere radius around the path end and as the largest XZ gap a blocker
        /// may have.
        /// </summary>
        private const float BlockerRadius = 2.5f;
        private const float LadderSearchMargin = 16f;
        private const float LadderSearchMaxRadius = 64f;
        private const int MaxLadders = 4;
        /// <summary>
        /// Ladder standing points: LadderApproach is the horizontal step off each end,
        /// LadderFootDrop lowers the foot point, LadderTopRise lifts the top point, and a ladder
        /// whose points differ in height by less than LadderEndTolerance is ignored.
        /// </summary>
        private const float LadderApproach = 0.9f;
        private const float LadderFootDrop = 0.5f;
        private const float LadderTopRise = 0.3f;
        private const float LadderEndTolerance = 1f;
        /// <summary>
        /// Flat extra cost added to each climb in LadderRoute, on top of the straight distance
        /// between the ladder's ends.
        /// </summary>
        private const float LadderClimbCost = 2f;
        /// <summary>
        /// FindCreatures uses this twice: as the most a creature's capsule may stand off the path,
        /// and as how far below the capsule's bottom a path point may lie.
        /// </summary>
        private const float CreatureOnPathDistance = 1f;
        /// <summary>
        /// Limit on the tile box TilesBuilt will inspect; larger spans are reported as not built.
        /// </summary>
        private const int MaxReachableTiles = 4096;

        /// <summary>
        /// Obstacle found by FindBlocker; Distance is the XZ gap from the partial path's end to its
        /// collider's bounds, and Position is the owning component's transform position.
        /// </summary>
        public sealed class Blocker
        {
            public string Name;
            public string Type;
            public Vector3 Position;
            public float Distance;
        }

        /// <summary>
        /// Holds everything one Query produces; Find fills Attempts and ElapsedMs after the last
        /// attempt, and ToJson serializes it.
        /// </summary>
        public sealed class PathResult
        {
            public Pathfinding.AgentType Agent;
            public Vector3 From;
            public Vector3 To;
            /// <summary>
            /// True when GetPath found a complete route or LadderRoute found a detour; serialized
            /// as found.
            /// </summary>
            public bool Full;
            public int Attempts;
            public long ElapsedMs;
            /// <summary>
            /// Number of tiles PokeCorridor touched, or 0 when the box was too large.
            /// </summary>
            public int TilesRequested;
            public readonly List<Vector3> Waypoints = new List<Vector3>();
            public Blocker Blocker;     // set when !Full: the nearest obstacle at the end of the partial path
            public bool LaddersRequested;
            public readonly List<LadderLeg> Ladders = new List<LadderLeg>();
            /// <summary>
            /// Waypoint indices where a climb lands, matching each LadderLeg.Waypoint.
            /// </summary>
            public readonly HashSet<int> Climbs = new HashSet<int>();
            public readonly List<CreatureOnPath> Creatures = new List<CreatureOnPath>();
            public string Reachable;    // "yes" / "no" / "unknown"
        }

        public sealed class CreatureOnPath
        {
            public string Id;
            public string Name;
            public bool Tamed;
            public Vector3 Position;
            public float PathDistance;  // walk distance along the polyline from the player
        }

        /// <summary>
        /// One climb on a ladder detour; Up compares the heights of the two standing points, and
        /// Waypoint is the index in the final waypoint list where the climb lands.
        /// </summary>
        public sealed class LadderLeg
        {
            public string Name;
            public Vector3 Position;
            public bool Up;
            public int Waypoint;
        }

        /// <summary>
        /// Mask of the solid layers FindBlocker searches, built on first read and cached in
        /// _solidMask.
        /// </summary>
        public static int SolidMask
        {
            get
            {
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _solidMask;
            }
        }
        private static int _solidMask;

        /// <summary>
        /// A null or empty name selects Humanoid and succeeds; other names match enum names
        /// case-insensitively, and an unknown name returns false with agent left at Humanoid.
        /// </summary>
        public static bool TryParseAgent(string name, out Pathfinding.AgentType agent)
        {
            agent = Pathfinding.AgentType.Humanoid;
            if (string.IsNullOrEmpty(name)) return true;
            foreach (Pathfinding.AgentType t in Enum.GetValues(typeof(Pathfinding.AgentType)))
                if (string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    agent = t;
                    return true;
                }
            return false;
        }

        public static string AgentNames()
        {
            return string.Join(", ", Enum.GetNames(typeof(Pathfinding.AgentType)));
        }

        // A path that wouldn't resolve yet gets re-queried up to waitMs long, so tiles that were still
        // being built can come in between attempts. Call off the game thread: each attempt runs on it
        // through the dispatcher.
        public static string Find(float x, float? y, float z, Pathfinding.AgentType agent, int waitMs, out PathResult result, bool ladders = false)
        {
            result = null;
            Stopwatch sw = Stopwatch.StartNew();
            int attempts = 0;
            // Each pass dispatches one Query; the loop ends on the first full path or once waitMs
            // has elapsed, so a waitMs of 0 or less still makes exactly one attempt.
            while (true)
            {
                attempts++;
                object outcome;
                Exception error;
                // Errors and results travel back as one object: a string means Query failed,
                // otherwise it is the PathResult.
                if (!MainThreadDispatcher.RunBlocking(() =>
                {
                    PathResult r;
                    string err = Query(x, y, z, agent, out r, ladders);
                    return (object)(err != null ? err : r);
                }, DefaultWaitMs, out outcome, out error))
                    return "timed out querying the navmesh (game not ticking?)";
                // An exception thrown inside Query on the game thread surfaces here as its
                // message.
                if (error != null) return error.Message;
                if (outcome is string outcomeError) return outcomeError;
                result = (PathResult)outcome;
                // A partial result from the last attempt is kept; with waitMs 5000, attempts
                // repeat about every 250 ms plus query time until five seconds have passed.
                if (result.Full || sw.ElapsedMilliseconds >= waitMs) break;
                Thread.Sleep(PollMs);
            }
            result.Attempts = attempts;
            result.ElapsedMs = sw.ElapsedMilliseconds;
            return null;
        }

        /// <summary>
        /// Must run on the game thread. It needs a local player and the Pathfinding instance and
        /// returns an error string without them, leaving r null. On success, r holds the route,
        /// blocker, reachability and creatures.
        /// </summary>
        public static string Query(float x, float? y, float z, Pathfinding.AgentType agent, out PathResult r, bool ladders = false)
        {
            r = null;

            Player player = Player.m_localPlayer;
            if (player == null) return "not in game";
            Pathfinding nav = Pathfinding.instance;
            if (nav == null) return "pathfinding not available";

            Vector3 from = player.transform.position;
            // Goal height: an explicit y wins; outdoors, the terrain height at (x, z) is used;
            // indoors, or when no ground height is returned, the player's own height is used.
            float goalY;
            if (y.HasValue)
                goalY = y.Value;
            else if (!player.InInterior() && ZoneSystem.instance != null
                     && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float ground))
                goalY = ground;
            else
                goalY = from.y;

            r = new PathResult { Agent = agent, From = from, To = new Vector3(x, goalY, z), LaddersRequested = ladders };
            // Corridor tiles are poked before every attempt so missing ones get built for the next one
            r.TilesRequested = PokeCorridor(nav, from, r.To, agent);
            // Differs from the partial fallback below only in the fifth argument, true here; the
            // return value tells whether a complete route exists.
            r.Full = nav.GetPath(from, r.To, r.Waypoints, agent, true, true, false);
            // No ground route: try a detour over ladder pieces between here and the goal
            if (!r.Full && ladders)
                r.Full = LadderRoute(nav, r);

            if (!r.Full)
            {
                // Fall back to the partial path and look for what stops it at its end
                nav.GetPath(from, r.To, r.Waypoints, agent, false, true, false);
                // A partial path may come back empty, in which case no blocker is searched.
                if (r.Waypoints.Count > 0)
                    r.Blocker = FindBlocker(r.Waypoints[r.Waypoints.Count - 1]);
            }

            ZoneSystem zs = ZoneSystem.instance;
            // The answer is yes when a route was found. It is no only when both endpoints' zones
            // are loaded and every tile in the padded box has a valid navmesh, so the failure is a
            // real dead end; otherwise it is unknown.
            r.Reachable = r.Full
                ? "yes"
                : (zs != null && zs.IsZoneLoaded(from) && zs.IsZoneLoaded(r.To) && TilesBuilt(nav, from, r.To, agent) ? "no" : "unknown");

            // Creatures are checked against whichever polyline ended up in Waypoints, whether a
            // ladder detour or a partial path.
            FindCreatures(r, player);
            return null;
        }

        /// <summary>
        /// Writes a blocker as a JSON object, or the literal null when there is none.
        /// </summary>
        public static string BlockerJson(Blocker b)
        {
            if (b == null)
                return "null";
            return "{\"name\":" + Json.Str(b.Name) + ",\"type\":" + Json.Str(b.Type)
                   + ",\"x\":" + N(b.Position.x) + ",\"y\":" + N(b.Position.y) + ",\"z\":" + N(b.Position.z)
                   + ",\"distance\":" + N(b.Distance) + "}";
        }

        /// <summary>
        /// Sums 3D segment lengths; gives 0 for fewer than two points.
        /// </summary>
        public static float Length(List<Vector3> points)
        {
            float len = 0f;
            for (int i = 1; i < points.Count; i++)
                len += Vector3.Distance(points[i - 1], points[i]);
            return len;
        }

        // First waypoint far enough ahead in XZ to anchor a direction — the path often starts under the player
        public static int NextWaypoint(PathResult r)
        {
            List<Vector3> wps = r.Waypoints;
            for (int i = 1; i < wps.Count; i++)
                if (Utils.DistanceXZ(wps[i], r.From) >= NextWaypointMinDistance)
                    return i;
            // When no waypoint is 2 m away in XZ, the last index is returned: 0 for a single
            // point, or -1 for an empty path, which ToJson renders as null.
            return wps.Count - 1;
        }

        /// <summary>
        /// next must be a valid waypoint index or negative. Numbers go through N, so they use
        /// invariant culture, and NaN or infinity become null.
        /// </summary>
        public static string ToJson(PathResult r, int next, bool pinged)
        {
            List<Vector3> wps = r.Waypoints;
            StringBuilder b = new StringBuilder();
            b.Append("{\"ok\":true,\"found\":").Append(r.Full ? "true" : "false")
                // A blocked route still returns the partial stretch toward the goal
                .Append(",\"partial\":").Append(!r.Full && wps.Count > 0 ? "true" : "false")
                .Append(",\"agent\":").Append(Json.Str(r.Agent.ToString()))
                .Append(",\"from\":").Append(P(r.From))
                .Append(",\"to\":").Append(P(r.To))
                .Append(",\"length\":").Append(N(Length(wps)))
                // Distance between the path's last point and the goal; zero when the path ends on the goal
                .Append(",\"endGap\":").Append(wps.Count > 0 ? N(Vector3.Distance(wps[wps.Count - 1], r.To)) : "null")
                .Append(",\"next\":");
            if (next >= 0) b.Append(P(wps[next], next)); else b.Append("null");
            b.Append(",\"pinged\":").Append(pinged ? "true" : "false")
                .Append(",\"attempts\":").Append(r.Attempts.ToString(CultureInfo.InvariantCulture))
                .Append(",\"elapsedMs\":").Append(r.ElapsedMs.ToString(CultureInfo.InvariantCulture))
                .Append(",\"tilesRequested\":").Append(r.TilesRequested.ToString(CultureInfo.InvariantCulture))
                .Append(",\"blocker\":").Append(BlockerJson(r.Blocker))
                .Append(",\"reachable\":").Append(Json.Str(r.Reachable))
                .Append(",\"creatures\":[");
            for (int i = 0; i < r.Creatures.Count; i++)
            {
                CreatureOnPath c = r.Creatures[i];
                if (i > 0) b.Append(',');
                b.Append("{\"id\":").Append(Json.Str(c.Id)).Append(",\"name\":").Append(Json.Str(c.Name))
                    .Append(",\"tamed\":").Append(c.Tamed ? "true" : "false")
                    .Append(",\"position\":").Append(P(c.Position))
                    .Append(",\"pathDistance\":").Append(N(c.PathDistance)).Append('}');
            }
            b.Append(']');
            // The ladders array appears whenever a detour was asked for, even if none was used.
            if (r.LaddersRequested)
            {
                b.Append(",\"ladders\":[");
                for (int i = 0; i < r.Ladders.Count; i++)
                {
                    LadderLeg g = r.Ladders[i];
                    if (i > 0) b.Append(',');
                    b.Append("{\"name\":").Append(Json.Str(g.Name))
                        .Append(",\"x\":").Append(N(g.Position.x))
                        .Append(",\"y\":").Append(N(g.Position.y))
                        .Append(",\"z\":").Append(N(g.Position.z))
                        .Append(",\"up\":").Append(g.Up ? "true" : "false")
                        .Append(",\"waypoint\":").Append(g.Waypoint.ToString(CultureInfo.InvariantCulture)).Append('}');
                }
                b.Append(']');
            }
            b.Append(",\"waypoints\":[");
            for (int i = 0; i < wps.Count; i++)
            {
                if (i > 0) b.Append(',');
                // Waypoints are written without index fields; only next carries its index.
                b.Append(P(wps[i], -1));
            }
            b.Append("]}");
            return b.ToString();
        }

        /// <summary>
        /// Builds a coordinate object, with an index field only when index is zero or more.
        /// </summary>
        private static string P(Vector3 v, int index = -1)
        {
            return "{" + (index >= 0 ? "\"index\":" + index.ToString(CultureInfo.InvariantCulture) + "," : "")
                   + "\"x\":" + N(v.x) + ",\"y\":" + N(v.y) + ",\"z\":" + N(v.z) + "}";
        }

        /// <summary>
        /// Keeps up to three decimals and drops trailing zeros: 1.23456 becomes 1.235 and 2.0
        /// becomes 2.
        /// </summary>
        private static string N(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return "null";
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resolves the networked prefab's name through the ZDO's prefab hash, and falls back to
        /// the GameObject's own name when the ZNetView, ZDO, scene or prefab is missing.
        /// </summary>
        private static string PrefabName(GameObject go)
        {
            ZNetView view = go.GetComponentInParent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null ? prefab.name : go.name;
        }

        // Pathfinding's private tile dictionary, read to tell unbuilt tiles from a real dead end
        private static readonly FieldInfo TilesField = AccessTools.Field(typeof(Pathfinding), "m_tiles");
        /// <summary>
        /// Reads m_instance of the inner NavMeshTile type; if either field cannot be found,
        /// TilesBuilt answers false.
        /// </summary>
        private static readonly FieldInfo TileInstanceField = AccessTools.Field(AccessTools.Inner(typeof(Pathfinding), "NavMeshTile"), "m_instance");

        // Touch every navmesh tile in the box around both endpoints, padded a tile, so the game builds
        // the missing ones. Returns how many were touched, or 0 when the box is too large.
        private static int PokeCorridor(Pathfinding nav, Vector3 from, Vector3 to, Pathfinding.AgentType agent)
        {
            float size = nav.m_tileSize;
            // Tiles are centered on multiples of the tile size: with a size of 64, x = 31 falls in
            // tile 0 and x = 32 in tile 1.
            int Tile(float v) { return Mathf.FloorToInt((v + size / 2f) / size); }
            // The one-tile pad means even a short query touches a 3 by 3 box of 9 tiles.
            int x0 = Math.Min(Tile(from.x), Tile(to.x)) - CorridorMarginTiles, x1 = Math.Max(Tile(from.x), Tile(to.x)) + CorridorMarginTiles;
            int z0 = Math.Min(Tile(from.z), Tile(to.z)) - CorridorMarginTiles, z1 = Math.Max(Tile(from.z), Tile(to.z)) + CorridorMarginTiles;
            int count = (x1 - x0 + 1) * (z1 - z0 + 1);
            // Nothing is touched when the box is too large, for example 13 by 12 = 156 tiles.
            if (count > MaxCorridorTiles) return 0;
            // Each probe sits at a tile center, at the endpoints' mean height, with a 0.1 radius;
            // the point it finds is discarded.
            float y = (from.y + to.y) * 0.5f;
            for (int i = x0; i <= x1; i++)
                for (int j = z0; j <= z1; j++)
                    nav.FindValidPoint(out _, new Vector3(i * size, y, j * size), 0.1f, agent);
            return count;
        }

        /// <summary>
        /// Checks the same padded box as PokeCorridor, with keys of (tileX, tileZ, agent); it is
        /// true only if every tile exists and its NavMeshDataInstance is valid.
        /// </summary>
        private static bool TilesBuilt(Pathfinding nav, Vector3 from, Vector3 to, Pathfinding.AgentType agent)
        {
            if (TilesField == null || TileInstanceField == null) return false;
            System.Collections.IDictionary tiles = TilesField.GetValue(nav) as System.Collections.IDictionary;
            if (tiles == null) return false;
            float size = nav.m_tileSize;
            int Tile(float v) { return Mathf.FloorToInt((v + size / 2f) / size); }
            int x0 = Math.Min(Tile(from.x), Tile(to.x)) - CorridorMarginTiles, x1 = Math.Max(Tile(from.x), Tile(to.x)) + CorridorMarginTiles;
            int z0 = Math.Min(Tile(from.z), Tile(to.z)) - CorridorMarginTiles, z1 = Math.Max(Tile(from.z), Tile(to.z)) + CorridorMarginTiles;
            // Too large a span is not checked
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MaxReachableTiles) return false;
            // A missing key yields no slot and ends the check with false, as does a tile whose
            // instance is not valid.
            for (int i = x0; i <= x1; i++)
                for (int j = z0; j <= z1; j++)
                    if (tiles[new Vector3Int(i, j, (int)agent)] is object slot
                        && ((NavMeshDataInstance)TileInstanceField.GetValue(slot)).valid)
                        continue;
                    else
                        return false;
            return true;
        }

        // Nearest rock, destructible or building piece around the end of a blocked partial path
        private static Blocker FindBlocker(Vector3 end)
        {
            // Keeps the closest candidate; on equal distance, the first one seen stays.
            Blocker best = null;
            foreach (Collider col in Physics.OverlapSphere(end + Vector3.up, BlockerRadius, SolidMask, QueryTriggerInteraction.Ignore))
            {
                string type;
                Component owner;
                // The type comes from the first match in this order, searched up the parent chain,
                // so a rock that also carries WearNTear is reported as a rock; colliders with none
                // of these are skipped.
                if ((owner = col.GetComponentInParent<MineRock5>()) != null) type = "MineRock5";
                else if ((owner = col.GetComponentInParent<MineRock>()) != null) type = "MineRock";
                else if ((owner = col.GetComponentInParent<Destructible>()) != null) type = "Destructible";
                else if ((owner = col.GetComponentInParent<WearNTear>()) != null) type = "Piece";
                else continue;
                // Horizontal gap from the end point to the collider's bounding box; it is 0 when
                // the end lies inside the box in XZ.
                float d = Utils.DistanceXZ(col.bounds.ClosestPoint(end), end);
                if (d > BlockerRadius) continue;
                if (best != null && d >= best.Distance) continue;
                best = new Blocker { Name = PrefabName(owner.gameObject), Type = type, Position = owner.transform.position, Distance = d };
            }
            return best;
        }

        // Walk the polyline and measure each creature's capsule from the side, so a tame just off the
        // path is caught too and the distance is measured to the creature rather than a center point.
        private static void FindCreatures(PathResult r, Player self)
        {
            List<Vector3> wps = r.Waypoints;
            if (wps.Count == 0) return;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == self) continue;
                if (c.IsDead()) continue;
                CapsuleCollider col = c.GetCollider();
                if (col == null) continue;
                Bounds b = col.bounds;
                // hr comes from the axis-aligned bounds, so d below turns negative when the path
                // runs through the capsule.
                float hr = Mathf.Max(b.extents.x, b.extents.z); // horizontal radius
                Vector3 pos = c.transform.position;
                // best is the smallest sideways gap to any segment; bestAt is the walked length
                // along the polyline to the point that gave it.
                float best = float.PositiveInfinity;
                float walked = 0f, bestAt = 0f;
                for (int i = 0; i < wps.Count; i++)
                {
                    Vector3 a = wps[i];
                    // The last point acts as a zero-length segment, so t stays 0 and only that
                    // point itself is tested.
                    Vector3 seg = i + 1 < wps.Count ? wps[i + 1] : a;
                    float dx = seg.x - a.x, dz = seg.z - a.z;
                    float segLen2 = dx * dx + dz * dz;
                    // t projects the capsule center onto the segment in XZ only and is clamped to
                    // it: a center 3 m along a 4 m segment gives 0.75.
                    float t = segLen2 > 1e-6f ? Mathf.Clamp01(((b.center.x - a.x) * dx + (b.center.z - a.z) * dz) / segLen2) : 0f;
                    // Only path points between a meter below the capsule's bottom and its top count
                    Vector3 foot = Vector3.Lerp(a, seg, t);
                    float segLen = Vector3.Distance(a, seg);
                    if (foot.y >= b.min.y - CreatureOnPathDistance && foot.y <= b.max.y)
                    {
                        float d = Mathf.Sqrt((foot.x - b.center.x) * (foot.x - b.center.x)
                                             + (foot.z - b.center.z) * (foot.z - b.center.z)) - hr;
                        if (d < best)
                        {
                            best = d;
                            // The walked length sums full 3D segment lengths, while t comes from
                            // the XZ projection.
                            bestAt = walked + segLen * t;
                        }
                    }
                    walked += segLen;
                }
                // Creatures whose nearest gap exceeds 1 m are left out, and so are those with no
                // path point in their height band, since best stays infinite.
                if (best > CreatureOnPathDistance) continue;
                r.Creatures.Add(new CreatureOnPath
                {
                    Id = Interaction.IdOf(c.gameObject), Name = Interaction.PrefabOf(c.gameObject),
                    Tamed = c.IsTamed(), Position = pos, PathDistance = bestAt,
                });
            }
            // Orders the result nearest-first along the walk.
            r.Creatures.Sort((a, b) => a.PathDistance.CompareTo(b.PathDistance));
        }

        // A ladder piece found near the route, with a standing point at its foot and at its top
        private struct LadderLinks { public Piece Piece; public Vector3 Foot, Top; }

        /// <summary>
        /// Searches a circle around the midpoint of start and goal, with a radius of half their XZ
        /// distance plus 16 m, capped at 64: endpoints 40 m apart search 36 m, and 200 m apart
        /// search 64 m.
        /// </summary>
        private static List<LadderLinks> FindLadders(Vector3 from, Vector3 to)
        {
            List<LadderLinks> list = new List<LadderLinks>();
            List<Piece> found = new List<Piece>();
            float radius = Mathf.Min(Utils.DistanceXZ(from, to) * 0.5f + LadderSearchMargin, LadderSearchMaxRadius);
            Piece.GetAllPiecesInRadius((from + to) * 0.5f, radius, found);
            foreach (Piece p in found)
            {
                ZNetView view = p.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // A piece counts as a ladder when it has at least two AutoJumpLedge children; the
                // lowest and the highest of them mark its ends.
                AutoJumpLedge[] joints = p.GetComponentsInChildren<AutoJumpLedge>();
                if (joints.Length < 2) continue;
                AutoJumpLedge bottom = joints[0], top = joints[0];
                foreach (AutoJumpLedge j in joints)
                {
                    if (j.transform.position.y < bottom.transform.position.y) bottom = j;
                    if (j.transform.position.y > top.transform.position.y) top = j;
                }
                // The bottom ledge's forward direction, flattened, gives the ladder's inward
                // direction; a ledge facing nearly straight up or down gives none, and the piece
                // is skipped.
                Vector3 inward = bottom.transform.forward;
                inward.y = 0f;
                if (inward.sqrMagnitude < 0.01f) continue;
                inward.Normalize();
                // The foot stands 0.9 m back from the bottom ledge and 0.5 m below it; the top
                // stands 0.9 m past the top ledge and 0.3 m above it.
                Vector3 foot = bottom.transform.position - inward * LadderApproach;
                foot.y = bottom.transform.position.y - LadderFootDrop;
                Vector3 topAt = top.transform.position + inward * LadderApproach;
                topAt.y = top.transform.position.y + LadderTopRise;
                // A ladder whose standing points rise less than 1 m is dropped.
                if (topAt.y - foot.y < LadderEndTolerance) continue;
                list.Add(new LadderLinks { Piece = p, Foot = foot, Top = topAt });
            }
            // Nearest the goal first, at most MaxLadders of them
            list.Sort((a, b) => Vector3.Distance(a.Piece.transform.position, to)
                .CompareTo(Vector3.Distance(b.Piece.transform.position, to)));
            if (list.Count > MaxLadders) list.RemoveRange(MaxLadders, list.Count - MaxLadders);
            return list;
        }

        // Dijkstra over start, goal and every ladder's foot and top: walk legs are GetPath results
        // weighted by their polyline length, a climb costs its straight distance plus LadderClimbCost.
        // A climb goes into the waypoints as a straight step from one end of the ladder to the other.
        private static bool LadderRoute(Pathfinding nav, PathResult r)
        {
            // Returns false and leaves r untouched when there is no ladder, when the goal is never
            // reached, or when re-walking a chosen leg fails.
            List<LadderLinks> ladders = FindLadders(r.From, r.To);
            // Maps a node index to its position; it reads ladders only for indices 2 and up.
            Vector3 Pt(int node)
            {
                switch (node)
                {
                    case 1: return r.To;
                    case 0: return r.From;
                }
                if (node % 2 != 0) return ladders[(node - 2) / 2].Top;
                return ladders[(node - 2) / 2].Foot;
            }
            if (ladders.Count == 0) return false;
            // Nodes: 0 = start, 1 = goal, 2k+2/2k+3 = ladder k's foot and top
            int n = 2 + 2 * ladders.Count;
            // prev records each node's predecessor and viaLadder whether the node was reached by a
            // climb; dist starts infinite except at the start node.
            float[] dist = new float[n];
            int[] prev = new int[n];
            bool[] viaLadder = new bool[n];
            bool[] done = new bool[n];
            for (int i = 0; i < n; i++) dist[i] = float.PositiveInfinity;
            dist[0] = 0f;
            var leg = new List<Vector3>();
            while (true)
            {
                // A plain array scan picks the closest unsettled, reachable node; with at most
                // four ladders there are only ten nodes.
                int u = -1;
                for (int i = 0; i < n; i++) if (!done[i] && !float.IsPositiveInfinity(dist[i]))
                    if (u < 0 || dist[i] < dist[u]) u = i;
                // Stops once the goal is settled, since its distance is then final, or when
                // nothing reachable remains.
                if (u < 0 || u == 1) break;
                done[u] = true;
                if (u >= 2)
                {
                    // u ^ 1 pairs the foot and top of one ladder: 2 with 3, 4 with 5.
                    int other = u ^ 1;
                    // The climb itself, to the other end of the same ladder
                    float climb = dist[u] + Vector3.Distance(Pt(u), Pt(other)) + LadderClimbCost;
                    if (!done[other] && climb < dist[other]) { dist[other] = climb; prev[other] = u; viaLadder[other] = true; }
                }
                // Every unsettled node from 1 upward gets a fresh GetPath; node 0 is never a
                // target because it is settled first.
                for (int v = 1; v < n; v++)
                {
                    if (done[v] || v == u) continue;
                    // The direct route from start to goal already failed
                    if (u == 0 && v == 1) continue;
                    // During the search, legs are requested with the cleanup flag off; the chosen
                    // legs are recomputed below with it on.
                    if (!Leg(nav, Pt(u), Pt(v), u >= 2, v >= 2, r.Agent, leg, false)) continue;
                    // A leg costs its polyline length: from a node at distance 10, a 30 m leg
                    // gives 40.
                    float alt = dist[u] + Length(leg);
                    if (alt >= dist[v]) continue;
                    dist[v] = alt; prev[v] = u; viaLadder[v] = false;
                }
            }
            if (float.IsPositiveInfinity(dist[1])) return false;
            var chain = new List<int>();
            // Follows prev back from the goal; the chain stops at the start node and leaves it
            // out.
            for (int v = 1; v != 0; v = prev[v]) chain.Add(v);
            chain.Reverse();
            var path = new List<Vector3>();
            var climbs = new List<LadderLeg>();
            var climbAt = new HashSet<int>();
            int from = 0;
            // from tracks the previous node; a climb step adds both ladder standing points, and a
            // walk step adds the freshly computed leg.
            foreach (int v in chain)
            {
                if (viaLadder[v])
                {
                    path.Add(Pt(from));
                    path.Add(Pt(v));
                    // The index of the climb's landing point is recorded both in climbAt and in
                    // the LadderLeg.
                    climbAt.Add(path.Count - 1);
                    Piece piece = ladders[(v - 2) / 2].Piece;
                    climbs.Add(new LadderLeg
                    {
                        Name = PrefabName(piece.gameObject), Position = piece.transform.position,
                        Up = Pt(v).y > Pt(from).y, Waypoint = path.Count - 1,
                    });
                }
                else if (!Leg(nav, Pt(from), Pt(v), from >= 2, v >= 2, r.Agent, leg, true)) return false;
                else path.AddRange(leg);
                from = v;
            }
            // Only a complete chain replaces the waypoints; any earlier blocker is cleared because
            // the route now reaches the goal.
            r.Waypoints.Clear();
            r.Waypoints.AddRange(path);
            r.Ladders.AddRange(climbs);
            foreach (int m in climbAt) r.Climbs.Add(m);
            r.Blocker = null;
            return true;
        }

        // One walk leg; an end at a ladder must be reached within a meter, or the leg does not count
        private static bool Leg(Pathfinding nav, Vector3 a, Vector3 b, bool aIsLadder, bool bIsLadder, Pathfinding.AgentType agent, List<Vector3> leg, bool cleanup)
        {
            // An empty polyline fails even when GetPath succeeds; cleanup is passed on as
            // GetPath's sixth argument.
            if (!nav.GetPath(a, b, leg, agent, true, cleanup, false) || leg.Count == 0) return false;
            if (aIsLadder && Vector3.Distance(leg[0], a) > 1f) return false;
            if (bIsLadder && Vector3.Distance(leg[leg.Count - 1], b) > 1f) return false;
            return true;
        }
    }
}
