/*
 * Answers a cover query as one JSON string. Check picks the pieces: the piece under the player's
 * aim, or every piece with a cover rule within the radius, optionally filtered by name and ordered
 * nearest first. RulesFor gives each piece one rule per cover-related component. AppendRule casts
 * the 17 Rays and a roof sphere cast from the rule's point, turns the counts into problems, and
 * calls Fix to group open rays by the wall side that would close them. Every cast uses the static
 * _mask, which Check builds before any cast runs, and Roof fills the shared static SphereHits
 * buffer.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ValheimMCP {
    /// Rain/wind cover for pieces that carry a cover rule: fermenter, crafting station, bed, fire,
    /// smelter, windmill, beehive. Each checked point casts 17 rays; the share of blocked rays is
    /// its cover. A windmill reports its power as (1 - cover) next to its own power output.
    /// For an exposed point it suggests where walls would close the open rays.
    internal static class CoverCheck {
        public const float DefaultRadius = 4f;
        public const float MaxRadius = 30f;
        /// How far from the checked point the suggested walls stand.
        public const float DefaultWallDistance = 2f;

        /// Each ray starts MinDistance out along itself and is cast for the rest of RayDistance.
        private const float RayDistance = 30f, MinDistance = 0.5f;

        /// Layer mask for every cast, built on first use.
        private static int _mask;

        /// <summary>
        /// NaN for x means no position. If x and z are both NaN, no filter is given and the aimed
        /// piece carries a rule, only that piece is checked. For example, Check(NaN, NaN, 4, null,
        /// 2) while aiming at a bed reports just the bed. A filter, or an aimed piece without
        /// rules, falls back to a radius search around the player.
        /// </summary>
        public static string Check(float x, float z, float radius, string? filter, float wallDistance) {
            Player? player = Player.m_localPlayer;
            if (player == null) return Json.Error("not_in_game");
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            var pieces = new List<Piece>();
            Piece? hover = player.GetHoverObject()?.GetComponentInParent<Piece>();
            // Only x is tested here, so a NaN z with a real x still runs a radius search, centred
            // on the player.
            bool implicitBuilding = float.IsNaN(x) && filter == null
                && hover != null && RulesFor(hover).Count > 0;
            // The centre keeps the player's height. Sorting by Dist ignores height and uses only x
            // and z.
            Vector3 centre = !float.IsNaN(x) && !float.IsNaN(z) ? new Vector3(x, player.transform.position.y, z) : player.transform.position;
            if (implicitBuilding) {
                // No position and no filter given: the piece under the player's aim.
                pieces.Add(hover!);
            } else {
                var near = new List<Piece>();
                Piece.GetAllPiecesInRadius(centre, radius, near);
                foreach (Piece p in near) {
                    // Entries can be null and are dropped, as are pieces that carry no cover rule.
                    if (p == null || RulesFor(p).Count == 0) continue;
                    if (filter != null && !Matches(p, filter)) continue;
                    pieces.Add(p);
                }
                // Nearest to the centre first.
                pieces.Sort((a, b) => Dist(a, centre).CompareTo(Dist(b, centre)));
            }
            if (pieces.Count == 0) return Json.Error("no fermenter, crafting station, bed, fire, smelter, windmill or beehive within " + N(radius) + " m"
                + (filter != null ? " matching '" + filter + "'" : ""));

            EnvMan env = EnvMan.instance;
            var sb = new StringBuilder();
            // Weather comes first and applies to every check. windIntensity is 0 when EnvMan has
            // no instance.
            sb.Append("{\"ok\":true,\"weather\":{\"wet\":").Append(B(EnvMan.IsWet()))
                .Append(",\"windIntensity\":").Append(N(env != null ? env.GetWindIntensity() : 0f)).Append("},\"pieces\":[");
            for (int i = 0; i < pieces.Count; i++) {
                if (i > 0) sb.Append(',');
                AppendPiece(sb, pieces[i], wallDistance);
            }
            return sb.Append("]}").ToString();
        }

        /// One piece with a check for each cover rule it carries.
        private static void AppendPiece(StringBuilder sb, Piece piece, float wallDistance) {
            // The reported position is the piece's own. Each check inside uses its rule's point,
            // which can differ, such as a bed's spawn point or a windmill's propeller.
            Vector3 point = piece.transform.position;
            sb.Append("{\"prefab\":").Append(Json.Str(Utils.GetPrefabName(piece.gameObject)))
                .Append(",\"name\":").Append(Json.Str(Localization.instance.Localize(piece.m_name)))
                .Append(",\"x\":").Append(N(point.x)).Append(",\"y\":").Append(N(point.y)).Append(",\"z\":").Append(N(point.z))
                .Append(",\"checks\":[");
            List<Rule> rules = RulesFor(piece);
            for (int i = 0; i < rules.Count; i++) {
                if (i > 0) sb.Append(',');
                AppendRule(sb, rules[i], wallDistance);
            }
            sb.Append("]}");
        }

        /// <summary>
        /// The ray directions are not normalized: diagonals have length √2 or √3. The start offset
        /// is therefore MinDistance × |dir| along the ray. The cast length is RayDistance −
        /// MinDistance world units in every direction.
        /// </summary>
        private static void AppendRule(StringBuilder sb, Rule r, float wallDistance) {
            var hits = new bool[Rays.Length];
            int blocked = 0;
            var listed = new StringBuilder();
            for (int i = 0; i < Rays.Length; i++) {
                Vector3 dir = Rays[i];
                // Anything between the check point and the start offset is never counted as a hit.
                bool hit = Physics.Raycast(r.Point + dir * MinDistance, dir, out RaycastHit hitInfo, RayDistance - MinDistance, _mask);
                hits[i] = hit;
                if (hit) blocked++;
                if (i > 0) listed.Append(',');
                listed.Append("{\"dir\":").Append(Json.Str(Label(dir))).Append(",\"hit\":").Append(B(hit));
                if (hit) listed.Append(",\"by\":").Append(Json.Str(What(hitInfo.collider)))
                    .Append(",\"distance\":").Append(N(hitInfo.distance + MinDistance * dir.magnitude));
                listed.Append('}');
            }

            // For example, 12 of 17 blocked gives a cover of 0.71.
            float cover = (float)blocked / Rays.Length;
            string? roof = Roof(r.Point, out bool leakyOnly);
            bool underRoof = roof != null;

            var problems = new List<string>();
            // Only rules with NeedsRoof report a missing roof. leakyOnly picks the wording.
            if (r.NeedsRoof && !underRoof) problems.Add(leakyOnly ? "no roof: only leaky pieces above" : "no roof straight above");
            // The small epsilon keeps a float product just above a whole ray count from asking for one ray too many.
            int more = 0;
            if (r.MinCover >= 0f && cover < r.MinCover) {
                // more is how many further rays must be blocked. With MinCover 0.7: 0.7 × 17 =
                // 11.9, which rounds up to 12, so 9 blocked gives more = 3. With 0.8: 13.6 rounds
                // up to 14.
                more = Mathf.CeilToInt(r.MinCover * Rays.Length - 0.0001f) - blocked;
                problems.Add("exposed: " + blocked + "/" + Rays.Length + " rays blocked, needs " + (blocked + more) + " (" + N(r.MinCover) + ")");
            }
            // A cover equal to MaxCover already fails. The message gives the limit in rays: a
            // limit of 0.25 prints "must be under 4.25".
            if (r.MaxCover >= 0f && cover >= r.MaxCover) {
                problems.Add("too covered: " + blocked + "/" + Rays.Length + " rays blocked, must be under " + N(r.MaxCover * Rays.Length) + " (" + N(r.MaxCover) + ")");
            }
            bool ok = problems.Count == 0;

            sb.Append("{\"kind\":").Append(Json.Str(r.Kind)).Append(",\"point\":").Append(V(r.Point))
                .Append(",\"ok\":").Append(B(ok))
                .Append(",\"problems\":").Append(Json.Array(problems))
                .Append(",\"cover\":").Append(N(cover)).Append(",\"blocked\":").Append(blocked)
                .Append(",\"underRoof\":").Append(B(underRoof)).Append(",\"roofBy\":").Append(Json.Str(roof));
            if (r.MinCover >= 0f) sb.Append(",\"minCover\":").Append(N(r.MinCover));
            if (r.MaxCover >= 0f) sb.Append(",\"maxCover\":").Append(N(r.MaxCover));
            // Windmill rules only. power is the open share, so 3 blocked rays give 0.82, shown
            // beside the windmill's own power output.
            if (r.Mill != null) sb.Append(",\"power\":").Append(N(1f - cover)).Append(",\"powerOutput\":").Append(N(r.Mill.GetPowerOutput()));
            if (r.Note != null) sb.Append(",\"note\":").Append(Json.Str(r.Note));
            sb.Append(",\"rays\":[").Append(listed).Append(']');
            // Wall suggestions appear only when MinCover is missed. A roofless point is answered
            // by roofAt instead.
            if (more > 0) sb.Append(",\"closeAtLeast\":").Append(more).Append(",\"fix\":").Append(Fix(r.Point, hits, wallDistance));
            // The suggested roof point is 2 m straight above the check point.
            if (r.NeedsRoof && !underRoof) sb.Append(",\"roofAt\":").Append(V(r.Point + Vector3.up * 2f));
            sb.Append('}');
        }

        /// Where walls would close open rays: for each side (four compass sides and the roof), the
        /// open rays that leave mostly through that side, with the point where each crosses a wall
        /// wallDistance out on that side. Sides closing the most rays come first.
        private static string Fix(Vector3 p, bool[] hits, float wallDistance) {
            // The four walls and the roof, each with its outward unit normal. Equal counts can
            // come out in any order, because List.Sort is not stable.
            var ring = new (string label, Vector3 fwd)[] {
                ("E", new Vector3( 1f, 0f, 0f)), ("W", new Vector3(-1f, 0f, 0f)), ("N", new Vector3(0f, 0f,  1f)),
                ("S", new Vector3(0f, 0f, -1f)), ("roof", new Vector3(0f, 1f, 0f)),
            };
            var sides = new List<(int count, string json)>();
            foreach (var (label, fwd) in ring) {
                var points = new StringBuilder();
                int count = 0;
                for (int i = 0; i < Rays.Length; i++) {
                    if (hits[i]) continue;
                    // Normalizing makes each dot product the cosine between the ray and a side's
                    // normal.
                    Vector3 d = Rays[i].normalized;
                    float dot = Vector3.Dot(d, fwd);
                    // parallel to this side or pointing away from it: never crosses its wall
                    if (dot < 0.01f) continue;
                    // This is the distance along the ray to the plane wallDistance out on this
                    // side. For NE (1,0,1) against E, dot is 0.707, so with a 2 m wall the ray
                    // crosses at 2.83 m, at point (p.x+2, p.y, p.z+2).
                    float dist = wallDistance / dot;
                    // A ray belongs to a side only if no other side is clearly more aligned with
                    // it. Ties go to all the tied sides: NE is listed under both E and N, and
                    // NE-up under E, N and roof. The closes counts can therefore add up to more
                    // than the open rays.
                    bool mostAligned = true;
                    foreach (var (_, f) in ring) {
                        if (f != fwd && Vector3.Dot(d, f) > dot + 0.001f) mostAligned = false;
                    }
                    if (!mostAligned) continue;
                    if (count++ > 0) points.Append(',');
                    points.Append("{\"ray\":").Append(Json.Str(Label(Rays[i])))
                        .Append(",\"at\":").Append(V(p + d * dist)).Append('}');
                }
                if (count == 0) continue;
                sides.Add((count, "{\"side\":" + Json.Str(label) + ",\"closes\":" + count
                    + ",\"points\":[" + points + "]}"));
            }
            // Largest count first.
            sides.Sort((a, b) => b.count.CompareTo(a.count));
            var sb = new StringBuilder("[");
            for (int i = 0; i < sides.Count; i++) {
                if (i > 0) sb.Append(',');
                sb.Append(sides[i].json);
            }
            return sb.Append(']').ToString();
        }

        /// Sphere cast straight up: the nearest hit not tagged "leaky" is the roof. leakyOnly is set
        /// when leaky pieces were hit and nothing else was.
        private static string? Roof(Vector3 p, out bool leakyOnly) {
            leakyOnly = false;
            // The cast uses a 0.1 m sphere up to 100 m. Results beyond the 128 buffer slots are
            // not returned.
            int n = Physics.SphereCastNonAlloc(p, 0.1f, Vector3.up, SphereHits, 100f, _mask);
            string? blocker = null;
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++) {
                RaycastHit hit = SphereHits[i];
                // Leaky pieces never count as roof. They only set the flag.
                if (hit.collider.gameObject.CompareTag("leaky")) { leakyOnly = true; continue; }
                if (hit.distance < nearest) { nearest = hit.distance; blocker = What(hit.collider) + " at +" + N(hit.distance) + " m"; }
            }
            // Any real roof cancels the flag, so leakyOnly is true only when every hit was leaky.
            if (blocker != null) leakyOnly = false;
            return blocker;
        }

        /// The cover rules a piece carries, one per component that cares about cover.
        private static List<Rule> RulesFor(Piece piece) {
            // Check also calls this just to test Count > 0, so rules are built again for output.
            // Check points fall back to the component's own transform when its optional
            // check-point transform is unset. Rule order here is the order of the checks in the
            // JSON.
            var rules = new List<Rule>();
            var fermenter = piece.GetComponent<Fermenter>();
            if (fermenter != null)
                rules.Add(new Rule { Kind = "fermenter", Point = (fermenter.m_roofCheckPoint ? fermenter.m_roofCheckPoint : fermenter.transform).position,
                    NeedsRoof = true, MinCover = 0.7f, Note = "an exposed or roofless fermenter restarts its fermentation timer every 10 s" });

            var station = piece.GetComponent<CraftingStation>();
            // Only stations flagged as needing a roof get a rule.
            if (station != null && station.m_craftRequireRoof)
                rules.Add(new Rule { Kind = "craftingStation", Point = (station.m_roofCheckPoint ? station.m_roofCheckPoint : station.transform).position,
                    NeedsRoof = true, MinCover = 0.7f });

            var bed = piece.GetComponent<Bed>();
            if (bed != null)
                rules.Add(new Rule { Kind = "bed", Point = bed.GetSpawnPoint(), NeedsRoof = true, MinCover = 0.8f });

            var fire = piece.GetComponent<Fireplace>();
            // A fire gets a rule only when both its low and high burn objects exist. Its point is
            // raised by its own cover-check offset.
            if (fire != null && fire.m_enabledObjectLow != null && fire.m_enabledObjectHigh != null)
                rules.Add(new Rule { Kind = "fire", Point = fire.transform.position + Vector3.up * fire.m_coverCheckOffset,
                    NeedsRoof = true, MinCover = 0.7f, Note = "burns low in rain without a roof, or in wind >= 0.8 with cover < 0.7; same fuel use" });

            var smelter = piece.GetComponent<Smelter>();
            if (smelter != null && smelter.m_requiresRoof) {
                // If the private field is not found, smoke is treated as not blocked.
                bool blockedSmoke = SmelterBlockedSmoke != null && (bool)SmelterBlockedSmoke.GetValue(smelter);
                // Smelters check the roof only and have no cover limit.
                rules.Add(new Rule { Kind = "smelter", Point = (smelter.m_roofCheckPoint ? smelter.m_roofCheckPoint : smelter.transform).position,
                    NeedsRoof = true, Note = blockedSmoke ? "smoke is blocked: it also stops for that" : null });
            }

            var mill = piece.GetComponent<Windmill>();
            // Windmills have no roof need and no limits. Setting Mill adds the power fields.
            if (mill != null && mill.m_propeller != null)
                rules.Add(new Rule { Kind = "windmill", Point = mill.m_propeller.position, Mill = mill,
                    Note = "grinds at (1 - cover) x LerpStep(m_minWindSpeed, 1, wind): each blocked ray costs 1/17 of its speed" });

            var hive = piece.GetComponent<Beehive>();
            // Beehives use only an upper limit, taken from the hive's own m_maxCover.
            if (hive != null && hive.m_maxCover > 0f)
                rules.Add(new Rule { Kind = "beehive", Point = (hive.m_coverPoint ? hive.m_coverPoint : hive.transform).position,
                    MaxCover = hive.m_maxCover, Note = "bees need open space: remove what the hit rays show" });

            return rules;
        }

        /// <summary>
        /// Case-insensitive substring match on either the prefab name or the localized display
        /// name, so "bed" matches any piece whose name contains it.
        /// </summary>
        private static bool Matches(Piece piece, string filter) {
            string needle = filter.ToLowerInvariant();
            return Utils.GetPrefabName(piece.gameObject).ToLowerInvariant().Contains(needle)
                || Localization.instance.Localize(piece.m_name).ToLowerInvariant().Contains(needle);
        }

        /// Names what a cast hit: the piece with its position, terrain, or else the prefab of the
        /// hit object's root.
        private static string What(Collider c) {
            // A hit on any collider under a piece names that piece with its position. That lets
            // the hit rays point at the exact wall to move.
            var piece = c.GetComponentInParent<Piece>();
            if (piece != null) {
                Vector3 p = piece.transform.position;
                return Utils.GetPrefabName(piece.gameObject) + " (" + N(p.x) + "," + N(p.y) + "," + N(p.z) + ")";
            }
            if (c.GetComponentInParent<Heightmap>() != null) return "terrain";
            return Utils.GetPrefabName(c.transform.root != null ? c.transform.root.gameObject : c.gameObject);
        }

        /// Compass label of a ray direction, such as "NE-up".
        private static string Label(Vector3 v) {
            // z picks N or S first, then x adds E or W. (-1,1,1) becomes "NW-up" and (0,1,0)
            // becomes "up". No ray points downward, so y ≤ 0 means horizontal.
            string horizontal = (v.z > 0f ? "N" : v.z < 0f ? "S" : "") + (v.x > 0f ? "E" : v.x < 0f ? "W" : "");
            return v.y > 0f ? (horizontal.Length == 0 ? "up" : horizontal + "-up") : horizontal;
        }

        /// <summary>
        /// Horizontal distance only, so pieces on other floors sort by their x and z.
        /// </summary>
        private static float Dist(Piece p, Vector3 centre) {
            Vector3 d = p.transform.position - centre;
            d.y = 0f;
            return d.magnitude;
        }

        private static string V(Vector3 v) { return "{\"x\":" + N(v.x) + ",\"y\":" + N(v.y) + ",\"z\":" + N(v.z) + "}"; }
        private static string B(bool b) { return b ? "true" : "false"; }
        /// <summary>
        /// At most two decimals, with trailing zeros dropped (2.50 becomes "2.5"). Invariant
        /// culture keeps a dot as the decimal separator in the JSON.
        /// </summary>
        private static string N(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// The 17 cover rays: straight up, the eight horizontal compass directions and the eight
        /// upward diagonals.
        private static readonly Vector3[] Rays = {
            new Vector3( 0f, 1f,  0f),                                                                           // straight up
            new Vector3( 1f, 0f,  0f), new Vector3(-1f, 0f,  0f), new Vector3( 0f, 0f,  1f), new Vector3( 0f, 0f, -1f),
            new Vector3(-1f, 0f, -1f), new Vector3( 1f, 0f, -1f), new Vector3(-1f, 0f,  1f), new Vector3( 1f, 0f,  1f),
            new Vector3(-1f, 1f,  0f), new Vector3( 1f, 1f,  0f), new Vector3( 0f, 1f,  1f), new Vector3( 0f, 1f, -1f),
            new Vector3(-1f, 1f, -1f), new Vector3( 1f, 1f, -1f), new Vector3(-1f, 1f,  1f), new Vector3( 1f, 1f,  1f),
        };

        /// The smelter's private blocked-smoke flag, read by reflection.
        private static readonly FieldInfo? SmelterBlockedSmoke = typeof(Smelter).GetField("m_blockedSmoke", BindingFlags.Instance | BindingFlags.NonPublic);

        /// Hit buffer for the roof sphere cast.
        private static readonly RaycastHit[] SphereHits = new RaycastHit[128];

        /// A cover rule. Cover limits are fractions of the 17 rays; -1 means no limit.
        private sealed class Rule {
            public string Kind = "";
            public Vector3 Point;
            public bool NeedsRoof;
            public float MinCover = -1f, MaxCover = -1f;
            public string? Note;
            /// <summary>
            /// Set only for windmill rules. A non-null value is what adds the power fields.
            /// </summary>
            public Windmill? Mill;
        }
    }
}
