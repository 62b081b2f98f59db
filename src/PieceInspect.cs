/*
 * Reads building pieces around a point and reports them as hand-built JSON strings, and predicts
 * structural support with the game's own WearNTear logic reached through reflection. Inspect
 * collects pieces by radius, sorts them by distance and writes each one through AppendPiece, which
 * adds material, support, colour tier, the pieces a placed piece leans on, health and snap points.
 * Predict and SupportedByJson both go through PassAt: Gather turns overlapping colliders into
 * contacts in a SupportGeometry, then SupportCascade.Pass turns the live supports of the
 * neighbours into one value. PredictRemoval gathers contacts for every piece in range and hands
 * them to SupportCascade.Predict, which replays the collapse round by round. The ray mask, the
 * terrain layer and one overlap buffer are static state shared by all calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    /// <summary>
    /// Support and snap-point data for pieces, read from the game's own WearNTear.
    /// </summary>
    internal static class PieceInspect
    {
        /// <summary>
        /// Inspect applies neither these defaults nor these caps itself; it uses whatever radius
        /// and limit it is given.
        /// </summary>
        public const float DefaultRadius = 20f;
        public const float MaxRadius = 50f;
        public const int DefaultLimit = 50;
        public const int MaxLimit = 200;

        /// <summary>
        /// Size of the shared OverlapBuffer: Physics.OverlapBoxNonAlloc writes at most this many
        /// colliders per box and drops the rest.
        /// </summary>
        private const int OverlapBufferSize = 128;

        /// <summary>
        /// Layer mask for the overlap queries, built in Gather on first use; zero means it has not
        /// been built yet.
        /// </summary>
        private static int _rayMask;
        /// <summary>
        /// Index of the terrain layer, looked up once in Gather; -1 means it has not been looked up
        /// yet.
        /// </summary>
        private static int _terrainLayer = -1;

        /// <summary>
        /// Lists pieces within radius of a point, nearest first, as one JSON object. Each of x, y
        /// and z that is null falls back to the local player's coordinate, so a call with all three
        /// null centres on the player, and one with only y null keeps the player's height. Returns
        /// an error string when there is no local player.
        /// </summary>
        public static string Inspect(float? x, float? y, float? z, float radius, string nameFilter, int limit)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return Json.Error("not in game");

            Vector3 center = player.transform.position;
            Vector3 point = new Vector3(x ?? center.x, y ?? center.y, z ?? center.z);

            var found = new List<Piece>();
            // Fills found with every piece the game indexes within radius of the point.
            Piece.GetAllPiecesInRadius(point, radius, found);

            var ordered = new List<KeyValuePair<float, Piece>>();
            foreach (Piece p in found)
            {
                // Unity's overloaded equality makes a destroyed piece compare equal to null, so
                // such entries are skipped.
                if (p == null) continue;
                // Only pieces with a network id can be addressed by later commands.
                if (IdOf(p) == null) continue;
                // The filter is a case-insensitive substring match on the prefab name, so a filter
                // of "wall" keeps any prefab whose name contains wall in any case.
                if (nameFilter != null &&
                    Utils.GetPrefabName(p.gameObject).IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                ordered.Add(new KeyValuePair<float, Piece>(Vector3.Distance(point, p.transform.position), p));
            }
            // Sorting by distance, ascending, makes the limit drop the farthest pieces.
            ordered.Sort((a, b) => a.Key.CompareTo(b.Key));

            StringBuilder sb = new StringBuilder();
            // count is the number written, not the number found: with 80 matches and a limit of 50
            // it is 50 and truncated is true.
            sb.Append("{\"ok\":true,\"center\":").Append(Containers.Vec(point))
              .Append(",\"radius\":").Append(Containers.N(radius))
              .Append(",\"count\":").Append(Containers.N(Math.Min(ordered.Count, limit)))
              .Append(",\"truncated\":").Append(ordered.Count > limit ? "true" : "false")
              .Append(",\"pieces\":[");

            // One snap list serves as scratch space for every piece; AppendPiece clears it before
            // each use.
            var snaps = new List<Transform>();
            // The loop stops at limit, so a limit of zero or less writes an empty array.
            for (int i = 0; i < ordered.Count && i < limit; i++)
            {
                if (i > 0) sb.Append(',');
                AppendPiece(sb, ordered[i].Value, ordered[i].Key, snaps);
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one piece object: identity and exact pose first, then the support fields only
        /// when the piece has a WearNTear, then its snap points. The caller writes the separators
        /// between pieces.
        /// </summary>
        private static void AppendPiece(StringBuilder sb, Piece pc, float dist, List<Transform> snaps)
        {
            Transform tr = pc.transform;
            // Both the yaw and the raw quaternion are written, so a reader can use the simple
            // heading or rebuild the exact rotation including any tilt.
            Quaternion rot = tr.rotation;

            // IdOf is not null here, because Inspect dropped every piece without an id.
            sb.Append("{\"id\":").Append(Json.Str(IdOf(pc)))
              .Append(",\"prefab\":").Append(Json.Str(Utils.GetPrefabName(pc.gameObject)))
              .Append(",\"distance\":").Append(Containers.N(dist))
              .Append(",\"position\":").Append(Exact(tr.position))
              .Append(",\"yaw\":").Append(F(rot.eulerAngles.y))
              .Append(",\"rotation\":{\"x\":").Append(F(rot.x))
              .Append(",\"y\":").Append(F(rot.y))
              .Append(",\"z\":").Append(F(rot.z))
              .Append(",\"w\":").Append(F(rot.w)).Append('}');

            WearNTear wnt = pc.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // The number behind the vanilla support colour and the colour itself.
                float max, min, hLoss, vLoss;
                // Only the max and min support are reported here; the two losses are read but not
                // written.
                MaterialProperties(wnt, out max, out min, out hLoss, out vLoss);
                // The engine's own colour value for this piece; the ported HighlightColor turns it
                // into a colour and Tier turns that colour into a name.
                float value = (float)GetSupportColorValueMethod.Invoke(wnt, null);
                Color color = HighlightColor(value);

                // supportedBy runs a full support pass with overlap queries for each piece
                // written. health is percentage times m_health, so 0.25 of 400 gives 100.
                sb.Append(",\"material\":").Append(Json.Str(wnt.m_materialType.ToString()))
                  .Append(",\"support\":").Append(Containers.N(SupportOf(wnt)))
                  .Append(",\"maxSupport\":").Append(Containers.N(max))
                  .Append(",\"minSupport\":").Append(Containers.N(min))
                  .Append(",\"supportColor\":{\"tier\":").Append(Json.Str(Tier(value, color)))
                  .Append(",\"value\":").Append(Containers.N(value))
                  .Append(",\"rgb\":").Append(Json.Str(Hex(color))).Append('}')
                  .Append(",\"supports\":").Append(wnt.m_supports ? "true" : "false")
                  .Append(",\"noSupportWear\":").Append(wnt.m_noSupportWear ? "true" : "false")
                  .Append(",\"supportedBy\":").Append(SupportedByJson(wnt))
                  .Append(",\"health\":").Append(Containers.N(wnt.GetHealthPercentage() * wnt.m_health))
                  .Append(",\"maxHealth\":").Append(Containers.N(wnt.m_health));
            }

            // The shared list still holds the previous piece's snap points until it is cleared.
            snaps.Clear();
            pc.GetSnapPoints(snaps);
            sb.Append(",\"snapPoints\":[");
            for (int i = 0; i < snaps.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // index is the position in the list GetSnapPoints filled, so it only has meaning
                // against that order.
                sb.Append("{\"index\":").Append(Containers.N(i))
                  .Append(",\"name\":").Append(Json.Str(snaps[i].name))
                  .Append(",\"position\":").Append(Exact(snaps[i].position)).Append('}');
            }
            sb.Append("]}");
        }

        // Raw, round-trippable.
        private static string F(float v)
        {
            // NaN and infinity have no JSON number form, so they become null.
            if (float.IsNaN(v) || float.IsInfinity(v)) return "null";
            // Up to four decimals in the invariant culture, so the separator is always a dot:
            // 1.23456 becomes 1.2346, 2.5 stays 2.5 and 3 becomes 3, with no trailing zeros.
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string Exact(Vector3 v)
        {
            // Each axis goes through F, so a non-finite axis becomes null instead of breaking the
            // JSON.
            return "{\"x\":" + F(v.x) + ",\"y\":" + F(v.y) + ",\"z\":" + F(v.z) + "}";
        }

        // -------- support prediction ------------------------------------------------------------

        // GetSupport/GetSupportColorValue/GetMaterialProperties/GetCOM/FindSupportPoint/m_bounds are
        // private on WearNTear and are reached by reflection.
        private static readonly MethodInfo GetSupportMethod =
            AccessTools.Method(typeof(WearNTear), "GetSupport");
        /// <summary>
        /// Like the others, this is resolved once during static initialisation and shared by every
        /// call.
        /// </summary>
        private static readonly MethodInfo GetSupportColorValueMethod =
            AccessTools.Method(typeof(WearNTear), "GetSupportColorValue");
        private static readonly MethodInfo GetMaterialPropertiesMethod =
            AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
        private static readonly MethodInfo GetComMethod =
            AccessTools.Method(typeof(WearNTear), "GetCOM");
        private static readonly MethodInfo FindSupportPointMethod =
            AccessTools.Method(typeof(WearNTear), "FindSupportPoint");
        private static readonly FieldInfo BoundsField =
            AccessTools.Field(typeof(WearNTear), "m_bounds");
        /// <summary>
        /// This is the engine's nested BoundData type, distinct from the private struct of the same
        /// name below; InstanceBounds copies its three fields into that struct.
        /// </summary>
        private static readonly Type EngineBoundType =
            AccessTools.Inner(typeof(WearNTear), "BoundData");
        private static readonly FieldInfo BoundPosField =
            AccessTools.Field(EngineBoundType, "m_pos");
        private static readonly FieldInfo BoundRotField =
            AccessTools.Field(EngineBoundType, "m_rot");
        private static readonly FieldInfo BoundSizeField =
            AccessTools.Field(EngineBoundType, "m_size");

        /// <summary>
        /// One distinct neighbouring piece in a prediction, merged from all of its contacts:
        /// Support is its live support, Distance and Value come from its best contact, and Point is
        /// a support point below the centre of mass when any of its contacts had one.
        /// </summary>
        internal sealed class SupportNeighbour
        {
            public WearNTear Piece;
            public float Support;
            public float Distance;
            public float Value;
            public Vector3? Point;
        }

        /// <summary>
        /// Everything one support pass learns, filled in by Gather and PassAt. When the prefab
        /// cannot be resolved, only Error is set and the other fields keep their defaults.
        /// </summary>
        internal sealed class SupportPrediction
        {
            public string Error;

            public string Material;
            /// <summary>
            /// The per-material parameters from GetMaterialProperties.
            /// </summary>
            public float MaxSupport, MinSupport, HorizontalLoss, VerticalLoss;
            public bool NoSupportWear;

            /// <summary>
            /// Gather sets this for static and terrain contacts; otherwise PassAt sets it from the
            /// outcome of the cascade.
            /// </summary>
            public string Source;     // ground | bridge | neighbours | terrain | static | none
            /// <summary>
            /// The name of the static object's GameObject, set only when Source is static.
            /// </summary>
            public string StaticName;
            public bool OutsideActiveArea;

            // The two bridging pieces; BridgeLeft/BridgeRight are the contact indices they came from.
            public WearNTear BridgeA, BridgeB;
            /// <summary>
            /// Both start at -1 and receive the out values of SupportCascade.Pass.
            /// </summary>
            public int BridgeLeft = -1, BridgeRight = -1;

            public readonly List<SupportNeighbour> Neighbours = new List<SupportNeighbour>();

            /// <summary>
            /// Set by Finish.
            /// </summary>
            public bool WouldStand;

            // The contacts of one pass, their values, the distinct pieces they point at and the
            // support point of each contact below the centre of mass.
            public readonly SupportGeometry Geometry = new SupportGeometry();
            /// <summary>
            /// One value per contact, at the same index as in Geometry.Contacts and ContactPoints.
            /// </summary>
            public float[] ContactValues;
            /// <summary>
            /// Pieces[i] is the piece that every contact with Piece equal to i refers to.
            /// </summary>
            public readonly List<WearNTear> Pieces = new List<WearNTear>();
            /// <summary>
            /// Null where the contact does not lie below the centre of mass.
            /// </summary>
            public readonly List<Vector3?> ContactPoints = new List<Vector3?>();
        }

        /// <summary>
        /// Shared by every overlap query, so Gather reads each result before the next box
        /// overwrites it.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[OverlapBufferSize];

        /// <summary>
        /// This class's own copy of a box: centre, orientation and Size, which OverlapBoxNonAlloc
        /// takes as half-extents.
        /// </summary>
        private struct BoundData
        {
            public Vector3 Pos;
            public Quaternion Rot;
            public Vector3 Size;
        }

        /// <summary>
        /// Search radius around each removed piece, and also the radius that Truncated is told the
        /// rows cover.
        /// </summary>
        public const float RemovalRadius = 40f;
        /// <summary>
        /// At most this many pieces, nearest first, have their contacts gathered.
        /// </summary>
        public const int RemovalMaxPieces = 2000;
        public const int RemovalMaxIds = 50;
        /// <summary>
        /// Round cap passed to SupportCascade.Predict.
        /// </summary>
        public const int RemovalMaxRounds = 1000;
        /// <summary>
        /// Margin passed to SupportCascade.Truncated together with the radius.
        /// </summary>
        private const float RemovalEdgeMargin = 8f;

        // What a piece of this prefab would get placed here.
        internal static float PredictSupport(string prefab, Vector3 pos, Quaternion rot)
        {
            // A short form that discards the details and excludes nothing; a NaN result means the
            // prefab could not be resolved.
            SupportPrediction ignored;
            return PredictSupport(prefab, pos, rot, null, out ignored);
        }

        /// <summary>
        /// Resolves the prefab, places its collider boxes at pos and rot, and runs one pass. The
        /// colliders of exclude are ignored, so a placed piece at the same spot can be left out.
        /// Returns NaN with info.Error set on failure.
        /// </summary>
        internal static float PredictSupport(string prefab, Vector3 pos, Quaternion rot,
            GameObject exclude, out SupportPrediction info)
        {
            info = new SupportPrediction();
            GameObject go;
            WearNTear wnt;
            string resolved = PrefabOf(prefab, out go, out wnt);
            // PrefabOf returns null on success and an error text otherwise; Fail records that text
            // and returns NaN.
            if (resolved != null) return Fail(info, resolved);
            return PassAt(info, wnt, Bounds(go, wnt, pos, rot), pos, rot, exclude);
        }

        // The same pass for a piece already placed, with its own colliders left out.
        internal static float PlacedSupport(WearNTear w, out SupportPrediction info)
        {
            info = new SupportPrediction();
            Transform tr = w.transform;
            // InstanceBounds uses the piece's live boxes instead of prefab geometry, and its own
            // gameObject is excluded so its colliders never count as contacts.
            return PassAt(info, w, InstanceBounds(w), tr.position, tr.rotation, w.gameObject);
        }

        // One support pass for a piece at the given place: the contacts are gathered, then the
        // cascade in SupportCascade computes the support and what each neighbour gives.
        private static float PassAt(SupportPrediction info, WearNTear wnt,
            List<BoundData> bounds, Vector3 pos, Quaternion rot, GameObject exclude)
        {
            // Maps each neighbouring piece to its slot in info.Pieces, so several contacts on one
            // piece share one index and one support lookup.
            Dictionary<WearNTear, int> found = new Dictionary<WearNTear, int>();
            List<WearNTear> others = info.Pieces;
            // Gather calls this for every contact. Returning the existing index for a known piece
            // keeps Pieces distinct: two colliders of one wall that both touch the bounds give two
            // contacts, both with index 0.
            Gather(wnt, bounds, pos, rot, exclude, info, delegate(WearNTear other) {
                int idx;
                if (!found.TryGetValue(other, out idx))
                {
                    idx = others.Count;
                    found.Add(other, idx);
                    others.Add(other);
                }
                return idx;
            });

            // Live support for each distinct neighbour, once, however many contacts it owns.
            float[] supports = new float[others.Count];
            for (int i = 0; i < others.Count; i++)
            {
                supports[i] = SupportOf(others[i]);
            }

            SupportGeometry g = info.Geometry;
            info.ContactValues = new float[g.Contacts.Count];
            // Pass fills one value per contact and hands back two contact indices for a bridge;
            // BridgeLeft is tested against zero below to tell whether one was used.
            float sup = SupportCascade.Pass(g, supports, info.ContactValues,
                out info.BridgeLeft, out info.BridgeRight);

            // Folds the contacts into one SupportNeighbour per piece, where the contact with the
            // highest value sets Distance and Value. For example, contacts worth 3 and 7 on one
            // beam give Value 7 with the distance of the 7-contact. A support point from either
            // contact is kept when the better contact has none.
            for (int i = 0; i < g.Contacts.Count; i++)
            {
                SupportContact c = g.Contacts[i];
                WearNTear other = others[c.Piece];
                float value = info.ContactValues[i];
                Vector3? point = info.ContactPoints[i];

                // A linear search by piece over the neighbours found so far.
                SupportNeighbour n = info.Neighbours.Find(delegate(SupportNeighbour x) {
                    return x.Piece == other;
                });
                if (n == null)
                {
                    info.Neighbours.Add(new SupportNeighbour {
                        Piece = other, Support = supports[c.Piece],
                        Distance = c.Distance, Value = value, Point = point,
                    });
                }
                else if (value > n.Value)
                {
                    n.Distance = c.Distance;
                    n.Value = value;
                    if (point != null) n.Point = point;
                }
                else if (n.Point == null && point != null)
                {
                    n.Point = point;
                }
            }

            // Gather has already set terrain or static when the piece is grounded; only otherwise
            // is the source taken from the cascade.
            if (info.Source == null)
            {
                if (info.BridgeLeft >= 0)
                {
                    info.Source = "bridge";
                    info.BridgeA = others[g.Contacts[info.BridgeLeft].Piece];
                    // Contacts carry piece indices, so the two bridge contacts are mapped back to
                    // pieces through others.
                    info.BridgeB = others[g.Contacts[info.BridgeRight].Piece];
                }
                else
                {
                    // Positive support without a bridge counts as coming from neighbours; zero or
                    // less counts as none.
                    info.Source = sup > 0f ? "neighbours" : "none";
                }
            }
            return Finish(info, sup);
        }

        /// <summary>
        /// Looks up a prefab by name and then its WearNTear. Returns null on success or a readable
        /// error, with go and wnt set as far as the lookup got.
        /// </summary>
        private static string PrefabOf(string prefab, out GameObject go, out WearNTear wnt)
        {
            go = null;
            wnt = null;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return "not in game";
            go = scene.GetPrefab(prefab);
            if (go == null) return "unknown prefab '" + prefab + "'";
            wnt = go.GetComponent<WearNTear>();
            if (wnt == null) return prefab + " has no WearNTear: it takes no structural support";
            return null;
        }

        // The contact loop: every supporting piece overlapping the bounds becomes a contact, with
        // its distance from the centre of mass and, when it lies below, its slope loss and the
        // point where it supports the piece.
        private static void Gather(WearNTear wnt, List<BoundData> bounds, Vector3 pos, Quaternion rot,
            GameObject exclude, SupportPrediction info, Func<WearNTear, int> indexOf)
        {
            SupportGeometry g = info.Geometry;

            // The per-material parameters, for the caller and for this pass's own loss formulas.
            MaterialProperties(wnt, out info.MaxSupport, out info.MinSupport,
                out info.HorizontalLoss, out info.VerticalLoss);
            // Copied into the geometry so that SupportCascade, and PredictRemoval's minSupport
            // column, can read them from the geometry alone.
            g.MaxSupport = info.MaxSupport;
            g.MinSupport = info.MinSupport;
            g.HorizontalLoss = info.HorizontalLoss;
            g.VerticalLoss = info.VerticalLoss;
            info.Material = wnt.m_materialType.ToString();
            info.NoSupportWear = wnt.m_noSupportWear;
            info.OutsideActiveArea = ZNetScene.instance.OutsideActiveArea(pos);

            // Collects the colliders of the excluded object, inactive children included, so that
            // piece never counts as touching itself.
            HashSet<Collider> skip = exclude != null
                ? new HashSet<Collider>(exclude.GetComponentsInChildren<Collider>(true))
                : null;

            if (_rayMask == 0)
                _rayMask = LayerMask.GetMask(
                    "piece", "Default", "static_solid", "Default_small", "terrain");
            if (_terrainLayer < 0) _terrainLayer = LayerMask.NameToLayer("terrain");

            // World centre of mass: the local offset rotated by the placement rotation. With
            // m_comOffset (0,1,0), pos (10,0,5) and any yaw, com is (10,1,5), because a yaw leaves
            // the up axis unchanged.
            Vector3 com = pos + rot * wnt.m_comOffset;
            // supportPoints and touched run in parallel: touched[i] is the contact index of
            // supportPoints[i].
            var supportPoints = new List<Vector3>();
            var touched = new List<int>();
            bool onTerrain = false;

            foreach (BoundData data in bounds)
            {
                // A half-extents box query; colliders beyond the buffer size are never seen.
                int cnt = Physics.OverlapBoxNonAlloc(data.Pos, data.Size, OverlapBuffer, data.Rot, _rayMask);
                for (int j = 0; j < cnt; j++)
                {
                    Collider c = OverlapBuffer[j];
                    // Only solid colliders with no attached rigidbody count; triggers and the
                    // excluded piece's own colliders are ignored.
                    if (c.attachedRigidbody == null && !c.isTrigger &&
                        (skip == null || !skip.Contains(c)))
                    {
                        // A terrain contact wins outright; pieces gathered first stay in.
                        if (c.gameObject.layer == _terrainLayer) { onTerrain = true; continue; }

                        // A collider belongs to a piece when the collider or one of its parents
                        // carries a WearNTear.
                        WearNTear other = c.GetComponentInParent<WearNTear>();
                        if (other == null)
                        {
                            // A static object: the piece is grounded on it.
                            info.Source = "static";
                            info.StaticName = c.gameObject.name;
                            g.Grounded = true;
                            // Returning here stops the loop; contacts gathered so far stay in the
                            // geometry, which now has Grounded set.
                            return;
                        }
                        // A piece with m_supports false is not a contact at all.
                        if (!other.m_supports) continue;

                        // The distance is taken to the neighbour's centre of mass, or to its
                        // origin when that is nearer, unless this piece forces the centre-of-mass
                        // distance; 0.1 is added to both. A centre of mass 2.0 away and an origin
                        // 1.5 away give f = 1.6 without the flag and 2.1 with it.
                        Vector3 otherCom = (Vector3)GetComMethod.Invoke(other, null);
                        float f = Vector3.Distance(com, otherCom) + 0.1f;
                        float f2 = Vector3.Distance(com, other.transform.position) + 0.1f;
                        if (f2 < f && !wnt.m_forceCorrectCOMCalculation) f = f2;

                        // indexOf registers the piece and returns its slot; the contact is
                        // recorded even when it lies above the centre of mass.
                        SupportContact contact = new SupportContact { Piece = indexOf(other), Distance = f };
                        // FindSupportPoint is invoked as a static method with the centre of mass,
                        // the neighbour and the collider.
                        Vector3 supportPoint = (Vector3)FindSupportPointMethod.Invoke(
                            null, new object[] { com, other, c });
                        Vector3? point = null;
                        // A support point no more than 0.05 above the centre of mass counts as
                        // below.
                        if (supportPoint.y < com.y + 0.05f)
                        {
                            Vector3 dir = (supportPoint - com).normalized;
                            if (dir.y < 0f)
                            {
                                // Maps the steepness of the direction to t in 0..1, which picks
                                // the loss between horizontal and vertical. Straight down (dir.y =
                                // -1) gives Acos(0) = pi/2, so t = 1 and the vertical loss; dir.y
                                // = -0.5 gives pi/3 and t = 2/3; a nearly flat direction gives t
                                // near 0 and the horizontal loss.
                                float t = Mathf.Acos(1f - Mathf.Abs(dir.y)) / (Mathf.PI / 2f);
                                contact.AngledLoss = Mathf.Lerp(
                                    info.HorizontalLoss, info.VerticalLoss, t);
                            }
                            contact.Below = true;
                            supportPoints.Add(supportPoint);
                            // This is the index the contact is about to receive, since the contact
                            // is added just after.
                            touched.Add(g.Contacts.Count);
                            point = supportPoint;
                        }
                        g.Contacts.Add(contact);
                        // Keeps ContactPoints at the same index as Contacts.
                        info.ContactPoints.Add(point);
                    }
                }
            }

            // Terrain grounding also skips the search for opposite pairs below.
            if (onTerrain)
            {
                info.Source = "terrain";
                g.Grounded = true;
                return;
            }

            // Marks pairs of support points below the centre of mass that lie on opposing sides
            // when seen from above, 100 degrees or more apart; both contacts go into Opposite,
            // once for each pair they are in. Points due east and due west (180 degrees) qualify,
            // while east and north (90 degrees) do not.
            for (int i = 0; i < supportPoints.Count - 1; i++)
            {
                Vector3 a = supportPoints[i] - com; a.y = 0f;
                for (int k = i + 1; k < supportPoints.Count; k++)
                {
                    Vector3 b = supportPoints[k] - com; b.y = 0f;
                    if (Vector3.Angle(a, b) >= 100f)
                    {
                        g.Opposite.Add(touched[i]);
                        g.Opposite.Add(touched[k]);
                    }
                }
            }
        }

        private static float Finish(SupportPrediction info, float support)
        {
            // A piece without support wear always stands; otherwise it needs at least MinSupport,
            // so MinSupport 5 with support 4.9 gives false.
            info.WouldStand = !info.NoSupportWear || support >= info.MinSupport;
            return support;
        }

        private static float Fail(SupportPrediction info, string error)
        {
            info.Error = error;
            // NaN marks failure for callers that read only the number.
            return float.NaN;
        }

        // A piece instance's own bounds: the engine's m_bounds when it has computed them, otherwise
        // rebuilt from the piece's colliders.
        private static List<BoundData> InstanceBounds(WearNTear w)
        {
            var result = new List<BoundData>();
            // m_bounds is read as a list of the engine's BoundData; while it is null, the collider
            // fallback below runs.
            IList engine = BoundsField.GetValue(w) as IList;
            if (engine != null)
            {
                // Engine boxes are copied as they are, with no padding added here.
                foreach (object data in engine)
                {
                    result.Add(new BoundData {
                        Pos = (Vector3)BoundPosField.GetValue(data),
                        Rot = (Quaternion)BoundRotField.GetValue(data),
                        Size = (Vector3)BoundSizeField.GetValue(data),
                    });
                }
                return result;
            }

            // A BoxCollider keeps its oriented box; any other collider uses its world bounds.
            foreach (Collider c in w.GetComponentsInChildren<Collider>(true))
            {
                // Triggers and colliders on moving bodies are left out, as in the filter in
                // Gather.
                if (c.isTrigger) continue;
                if (c.attachedRigidbody != null) continue;
                BoundData d;
                BoxCollider box = c as BoxCollider;
                if (box != null)
                {
                    Transform t = box.transform;
                    d.Rot = t.rotation;
                    // TransformVector applies rotation and scale to the box's local centre offset.
                    d.Pos = t.position + t.TransformVector(box.center);
                    Vector3 s = t.lossyScale;
                    d.Size = new Vector3(s.x * box.size.x, s.y * box.size.y, s.z * box.size.z);
                }
                else
                {
                    Bounds raw = c.bounds;
                    d.Rot = Quaternion.identity;
                    d.Pos = raw.center;
                    d.Size = raw.size;
                }
                // Pads each full size by 0.3 and then halves it to the half-extents the overlap
                // query takes: a 2 by 1 by 4 box becomes 1.15, 0.65 and 2.15.
                d.Size.x += 0.3f; d.Size.y += 0.3f; d.Size.z += 0.3f;
                d.Size *= 0.5f;
                result.Add(d);
            }
            return result;
        }

        // The bounds a prefab would have if placed at pos with rot.
        private static List<BoundData> Bounds(GameObject prefab, WearNTear wnt, Vector3 pos, Quaternion rot)
        {
            var result = new List<BoundData>();
            Transform tr = prefab.transform;
            // Maps the prefab's world space onto the placed pose.
            Matrix4x4 world = Matrix4x4.TRS(pos, rot, tr.localScale) * tr.worldToLocalMatrix;
            // The placed rotation composed with whatever the prefab's own root carries.
            Quaternion relative = rot * Quaternion.Inverse(tr.rotation);

            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Walks up the parents looking for a Rigidbody component instead of reading
                // attachedRigidbody.
                if (c.isTrigger || HasRigidbody(c.transform, tr)) continue;
                Transform t = c.transform;
                // Maps the collider's local space to where it would be once placed; a box centre
                // goes through this matrix.
                Matrix4x4 relTo = world * t.localToWorldMatrix;

                BoundData d;
                BoxCollider box = c as BoxCollider;
                if (box != null)
                {
                    // The box orientation is computed apart from the matrix, so it stays a pure
                    // rotation.
                    d.Rot = relative * t.rotation;
                    d.Pos = relTo.MultiplyPoint3x4(box.center);
                    Vector3 s = t.lossyScale;
                    d.Size = new Vector3(s.x * box.size.x, s.y * box.size.y, s.z * box.size.z);
                }
                else
                {
                    Bounds raw;
                    // Only non-box colliders are tested here: they are dropped when disabled,
                    // inactive after placement, or of a shape WorldAabb cannot bound.
                    if (!c.enabled || !ActiveAfterAwake(t, tr, wnt) || !WorldAabb(c, relTo, out raw))
                        continue;
                    d.Rot = Quaternion.identity;
                    d.Pos = raw.center;
                    d.Size = raw.size;
                }
                // The same padding and halving as in InstanceBounds, so predicted and placed boxes
                // are sized alike.
                d.Size.x += 0.3f; d.Size.y += 0.3f; d.Size.z += 0.3f;
                d.Size *= 0.5f;
                result.Add(d);
            }
            return result;
        }

        // A rigidbody anywhere between the collider and the prefab root.
        private static bool HasRigidbody(Transform t, Transform root)
        {
            // The walk stops after testing root, so parents above the prefab root are never
            // checked; a null parent also ends it.
            while (t != null)
            {
                if (t.GetComponent<Rigidbody>() != null) return true;
                t = t == root ? null : t.parent;
            }
            return false;
        }

        // Whether the object would be active once placed: of the meshes WearNTear swaps between,
        // the new one is kept and the worn and broken ones are not.
        private static bool ActiveAfterAwake(Transform t, Transform root, WearNTear wnt)
        {
            // When the piece names any of its swap meshes, the new mesh counts as active and the
            // worn and broken ones as inactive, whatever their activeSelf; otherwise each object's
            // own activeSelf decides.
            bool explicitSwap = wnt.m_worn != null || wnt.m_broken != null || wnt.m_new != null;
            // Every object from t up to root must be kept, so one inactive ancestor makes the
            // whole collider inactive.
            while (t != null)
            {
                GameObject go = t.gameObject;
                bool kept;
                if (explicitSwap && go == wnt.m_new) kept = true;
                else if (explicitSwap && (go == wnt.m_worn || go == wnt.m_broken)) kept = false;
                else kept = go.activeSelf;
                if (!kept) return false;
                t = t == root ? null : t.parent;
            }
            return true;
        }

        // The axis-aligned box around the transformed collider; for a mesh, the union of its
        // transformed corners.
        private static bool WorldAabb(Collider c, Matrix4x4 m, out Bounds aabb)
        {
            aabb = new Bounds();
            Vector3 ls = c.transform.lossyScale;
            // Absolute scale keeps radii and lengths positive on mirrored axes.
            Vector3 a = new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
            switch (c)
            {
                case SphereCollider sphere:
                    // The sphere radius scales by the largest axis: radius 0.5 with scale (1,2,1)
                    // gives r = 1 and a cube 2 units wide.
                    float r = sphere.radius * Mathf.Max(a.x, Mathf.Max(a.y, a.z));
                    aabb = new Bounds(m.MultiplyPoint3x4(sphere.center), Vector3.one * (2f * r));
                    return true;
                case CapsuleCollider cap:
                    // A direction of 0, 1 or 2 is the capsule's X, Y or Z axis.
                    Vector3 axis = cap.direction == 0 ? Vector3.right
                        : (cap.direction == 1 ? Vector3.up : Vector3.forward);
                    float along = cap.direction == 0 ? a.x : (cap.direction == 1 ? a.y : a.z);
                    float across = cap.direction == 0 ? Mathf.Max(a.y, a.z)
                        : (cap.direction == 1 ? Mathf.Max(a.x, a.z) : Mathf.Max(a.x, a.y));
                    float cr = cap.radius * across;
                    // The distance from the centre to the centre of each end sphere, never
                    // negative: height 4 and radius 0.5 at unit scale give 1.5, so the two 1-unit
                    // cubes sit 3 apart.
                    float offset = Mathf.Max(cap.height * along * 0.5f - cr, 0f);
                    Vector3 o = m.MultiplyPoint3x4(cap.center);
                    Vector3 s = m.MultiplyVector(axis).normalized * offset;
                    // The result is the union of the boxes around the two end spheres.
                    aabb = new Bounds(o + s, Vector3.one * (2f * cr));
                    aabb.Encapsulate(new Bounds(o - s, Vector3.one * (2f * cr)));
                    return true;
                case MeshCollider mesh:
                    // A mesh collider with no mesh gives no box, and Bounds skips that collider.
                    if (mesh.sharedMesh == null) return false;
                    Bounds bb = mesh.sharedMesh.bounds;
                    aabb = new Bounds(m.MultiplyPoint3x4(bb.center), Vector3.zero);
                    // Each of the eight corners takes its sign on x, y and z from bits 0, 1 and 2
                    // of i, so i = 5 gives (+x, -y, +z).
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = bb.center + Vector3.Scale(bb.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        aabb.Encapsulate(m.MultiplyPoint3x4(corner));
                    }
                    return true;
            }
            // Any other collider type gives false.
            return false;
        }

        // GetSupport is private on WearNTear.
        private static float SupportOf(WearNTear w)
        {
            // Returns whatever support value the engine reports for the piece at the time of the
            // call.
            return (float)GetSupportMethod.Invoke(w, null);
        }

        private static void MaterialProperties(WearNTear w,
            out float max, out float min, out float hLoss, out float vLoss)
        {
            // Out parameters come back through the args array after Invoke, in the order max, min,
            // horizontal loss, vertical loss.
            object[] args = new object[] { 0f, 0f, 0f, 0f };
            GetMaterialPropertiesMethod.Invoke(w, args);
            max = (float)args[0]; min = (float)args[1];
            hLoss = (float)args[2]; vLoss = (float)args[3];
        }

        // --- the vanilla support colours, ported -------------------------------------------------
        //
        // Red to green over the support value, with saturation and brightness shifted as the value
        // grows; a negative value is the light blue of full support.
        private static Color HighlightColor(float v)
        {
            Color color = new Color(0.6f, 0.8f, 1f);
            if (v >= 0f)
            {
                // v = 0.5 blends to (0.5,0.5,0), a hue of 60 degrees, which is then drawn with
                // saturation 0.75 and brightness 1.05; v = 0 stays pure red.
                color = Color.Lerp(new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), v);
                float h, s, val;
                Color.RGBToHSV(color, out h, out s, out val);
                color = Color.HSVToRGB(h, Mathf.Lerp(1f, 0.5f, v), Mathf.Lerp(1.2f, 0.9f, v));
            }
            return color;
        }

        // 0-15 red, 15-45 orange, 45-75 yellow, 75-360 green; negative blue.
        private static string Tier(float v, Color c)
        {
            if (v < 0f) return "blue";
            float h, s, val;
            Color.RGBToHSV(c, out h, out s, out val);
            // The tier comes from the hue of the colour, not from the raw value: v = 0.5 gives hue
            // 60 and yellow, and v = 1 gives green at hue 120.
            float hue = h * 360f;
            if (hue < 15f) return "red";
            if (hue < 45f) return "orange";
            if (hue < 75f) return "yellow";
            return "green";
        }

        private static string Hex(Color c)
        {
            // Lower-case six-digit hex with no alpha.
            return "#" + ColorUtility.ToHtmlStringRGB(c).ToLowerInvariant();
        }

        /// <summary>
        /// The support a piece of this prefab would get at pos with the given yaw, optionally
        /// ignoring one placed piece.
        /// </summary>
        public static string Predict(string prefab, Vector3 pos, float yaw, string excludeId)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return Json.Error("not in game");

            // With an id, that placed piece is resolved and its colliders are left out of the
            // pass.
            GameObject exclude = null;
            if (excludeId != null)
            {
                string failure = Interaction.Resolve<WearNTear>(player, excludeId, null, out exclude);
                if (failure != null) return failure;
            }

            // Only a yaw is applied, so the predicted piece is always upright.
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            SupportPrediction info;
            float support = PredictSupport(prefab, pos, rot, exclude, out info);
            // An unresolved prefab becomes an error object, so the NaN support is never written.
            if (info.Error != null) return Json.Error(info.Error);

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"piece\":").Append(Json.Str(prefab))
              .Append(",\"position\":").Append(Exact(pos))
              .Append(",\"yaw\":").Append(F(yaw))
              .Append(",\"material\":").Append(Json.Str(info.Material))
              .Append(",\"support\":").Append(Containers.N(support))
              .Append(",\"maxSupport\":").Append(Containers.N(info.MaxSupport))
              .Append(",\"minSupport\":").Append(Containers.N(info.MinSupport))
              .Append(",\"wouldStand\":").Append(info.WouldStand ? "true" : "false")
              .Append(",\"noSupportWear\":").Append(info.NoSupportWear ? "true" : "false")
              .Append(",\"source\":").Append(Json.Str(info.Source));

            // The colour value a placed piece with this support would show.
            float value = support >= info.MaxSupport
                ? -1f
                : Mathf.Clamp01((support - info.MinSupport) / (info.MaxSupport * 0.5f - info.MinSupport));
            // The value is -1 (blue) at or above max support; otherwise it is the position of the
            // support between min and half of max, clamped to 0..1. With min 5, max 100 and
            // support 30 it is (30-5)/(50-5), about 0.56.
            sb.Append(",\"supportColor\":{\"tier\":").Append(Json.Str(Tier(value, HighlightColor(value))))
              .Append(",\"value\":").Append(Containers.N(value)).Append('}');

            if (info.StaticName != null)
                sb.Append(",\"static\":").Append(Json.Str(info.StaticName));
            if (info.OutsideActiveArea)
                sb.Append(",\"outsideActiveArea\":true");
            // The two bridge pieces as a pair of ids, in contact order.
            if (info.BridgeA != null)
            {
                sb.Append(",\"bridge\":[").Append(Json.Str(IdOf(info.BridgeA)))
                  .Append(',').Append(Json.Str(IdOf(info.BridgeB))).Append(']');
            }

            // gives is capped at the material's max support.
            sb.Append(",\"neighbours\":[");
            for (int i = 0; i < info.Neighbours.Count; i++)
            {
                SupportNeighbour n = info.Neighbours[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(Json.Str(IdOf(n.Piece)))
                  .Append(",\"prefab\":").Append(Json.Str(Utils.GetPrefabName(n.Piece.gameObject)))
                  .Append(",\"position\":").Append(Exact(n.Piece.transform.position))
                  .Append(",\"support\":").Append(Containers.N(n.Support))
                  .Append(",\"distance\":").Append(Containers.N(n.Distance))
                  .Append(",\"gives\":").Append(Containers.N(Mathf.Min(n.Value, info.MaxSupport)))
                  .Append(",\"below\":").Append(n.Point != null ? "true" : "false");
                // A supportPoint is written only for neighbours that had a contact below the
                // centre of mass.
                if (n.Point != null)
                    sb.Append(",\"supportPoint\":").Append(Exact(n.Point.Value));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // The pieces (or the ground) a placed piece takes its support from; null when it needs none.
        private static string SupportedByJson(WearNTear w)
        {
            Transform tr = w.transform;
            // The engine skips the whole pass when the condition fails; there are no sources to read.
            if (!SupportCascade.RunsSupportPass(w.enabled, w.m_noSupportWear,
                    ZNetScene.instance.OutsideActiveArea(tr.position)))
                return "null";

            SupportPrediction info;
            // Reruns the pass on the placed piece, so the answer reflects its current neighbours.
            float support = PlacedSupport(w, out info);

            List<int> taken = new List<int>();
            // TakenFrom fills taken with piece indices, or with -1, which is written as ground.
            SupportCascade.TakenFrom(info.Geometry, support, info.ContactValues,
                info.BridgeLeft, info.BridgeRight, taken);
            // With no sources and a live support that meets the minimum there is nothing to
            // report, so the result is null; with too little support an empty array is written
            // instead.
            if (taken.Count == 0 && SupportOf(w) >= info.MinSupport) return "null";

            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < taken.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Json.Str(taken[i] == SupportCascade.Ground ? "ground" : IdOf(info.Pieces[taken[i]])));
            }
            return sb.Append(']').ToString();
        }

        // --- removal -----------------------------------------------------------------------------

        /// <summary>
        /// Whether the pieces a request removes settle, and what they take down: the same support
        /// predictor aimed at the standing pieces, replayed cascade by cascade, nothing removed.
        /// </summary>
        public static string PredictRemoval(Dictionary<string, object> args)
        {
            Player player = Player.m_localPlayer;
            ZNetScene scene = ZNetScene.instance;
            if (player == null || scene == null) return Json.Error("not in game");

            object raw;
            List<object> ids;
            // ids must arrive as a non-empty List<object> holding strings.
            if (args == null || !args.TryGetValue("ids", out raw) ||
                (ids = raw as List<object>) == null || ids.Count == 0)
                return Json.Error("'ids' must be a non-empty array of piece ids (from inspect_pieces)");
            if (ids.Count > RemovalMaxIds)
                return Json.Error("at most " + RemovalMaxIds + " ids");

            List<WearNTear> sources = new List<WearNTear>();
            foreach (object o in ids)
            {
                string id = o as string;
                // Any bad id fails the whole request, and nothing partial is returned.
                if (string.IsNullOrEmpty(id)) return Json.Error("'ids' must hold piece id strings (from inspect_pieces)");
                GameObject resolved;
                string failure = Interaction.Resolve<WearNTear>(player, id, null, out resolved);
                if (failure != null) return failure;
                WearNTear wnt = resolved.GetComponent<WearNTear>();
                if (wnt == null) return Json.Error(id + " is not a building piece (no WearNTear)");
                // Duplicate ids collapse to one source.
                if (!sources.Contains(wnt)) sources.Add(wnt);
            }

            // One bounded lookup around each source; each piece keeps its smallest distance.
            Dictionary<WearNTear, float> distanceOf = new Dictionary<WearNTear, float>();
            List<Piece> hits = new List<Piece>();
            foreach (WearNTear source in sources)
            {
                hits.Clear();
                Piece.GetAllPiecesInRadius(source.transform.position, RemovalRadius, hits);
                foreach (Piece pc in hits)
                {
                    WearNTear w = pc != null ? pc.GetComponent<WearNTear>() : null;
                    if (w == null) continue;
                    float d = Vector3.Distance(pc.transform.position, source.transform.position);
                    float known;
                    if (!distanceOf.TryGetValue(w, out known) || d < known) distanceOf[w] = d;
                }
            }
            // Sources get distance 0, so they sort first and the clip never removes them.
            foreach (WearNTear source in sources) distanceOf[source] = 0f;

            List<KeyValuePair<WearNTear, float>> pool = new List<KeyValuePair<WearNTear, float>>(distanceOf);
            pool.Sort(delegate(KeyValuePair<WearNTear, float> a, KeyValuePair<WearNTear, float> b)
                { return a.Value.CompareTo(b.Value); });
            // Keeps the nearest RemovalMaxPieces; clipped is later passed to Truncated.
            bool clipped = pool.Count > RemovalMaxPieces;
            if (clipped) pool.RemoveRange(RemovalMaxPieces, pool.Count - RemovalMaxPieces);

            // The pieces in range, nearest first; pieces outside it that contacts reach are appended.
            List<WearNTear> nodes = new List<WearNTear>();
            Dictionary<WearNTear, int> index = new Dictionary<WearNTear, int>();
            // Every piece gets an index the first time it is seen; contact pieces outside the pool
            // get indices from poolCount onward and no geometry of their own.
            Func<WearNTear, int> indexOf = delegate(WearNTear w) {
                int at;
                if (!index.TryGetValue(w, out at)) { at = nodes.Count; index[w] = at; nodes.Add(w); }
                return at;
            };
            foreach (KeyValuePair<WearNTear, float> pair in pool) indexOf(pair.Key);
            // poolCount counts the pool pieces, whose indices match their places in the sorted pool.
            int poolCount = nodes.Count;

            HashSet<WearNTear> removed = new HashSet<WearNTear>(sources);

            // The contacts of each piece in range, gathered as the engine's support pass would.
            List<SupportGeometry> geometry = new List<SupportGeometry>();
            // Contacts are gathered only for pool pieces; removed sources and pieces the engine
            // would not update get null geometry.
            for (int i = 0; i < poolCount; i++)
            {
                WearNTear w = nodes[i];
                Transform tr = w.transform;
                if (removed.Contains(w) ||
                    !SupportCascade.RunsSupportPass(w.enabled, w.m_noSupportWear,
                        scene.OutsideActiveArea(tr.position)))
                {
                    // A piece with nothing to compute.
                    geometry.Add(null);
                    continue;
                }
                SupportPrediction gathered = new SupportPrediction();
                // indexOf is shared, so contact indices point into nodes and may append new pieces
                // while this loop runs; the loop bound stays poolCount.
                Gather(w, InstanceBounds(w), tr.position, tr.rotation, w.gameObject, gathered, indexOf);
                geometry.Add(gathered.Geometry);
            }
            while (geometry.Count < nodes.Count) geometry.Add(null);

            // With the no-support-loss world key set, nothing is marked standing.
            bool noSupportLoss = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoSupportLoss);
            // geometry was padded with null up to nodes.Count, so every array here is indexed
            // alike, and the appended pieces have no geometry and are never standing.
            float[] supportOf = new float[nodes.Count];
            bool[] removedFlags = new bool[nodes.Count];
            bool[] standing = new bool[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                WearNTear w = nodes[i];
                // The engine's live support is the starting value for every node.
                supportOf[i] = SupportOf(w);
                removedFlags[i] = removed.Contains(w);

                // Only pieces that can actually be removed can fall.
                Piece piece = w.GetComponent<Piece>();
                standing[i] = !noSupportLoss && geometry[i] != null &&
                    (piece == null || piece.CanBeRemoved());
            }

            SupportCascade.Result res = SupportCascade.Predict(geometry, supportOf, removedFlags,
                standing, RemovalMaxRounds, poolCount);

            // The rows: standing pieces among the volume the reporting radius vouches for.
            float[] dist = new float[poolCount];
            // dist[i] is the pool distance of node i, since nodes were filled in pool order.
            for (int i = 0; i < poolCount; i++) dist[i] = pool[i].Value;
            bool truncated = SupportCascade.Truncated(res, dist, clipped, RemovalRadius,
                RemovalEdgeMargin);

            // A row needs a round above zero and the Reached flag, and only pool pieces are
            // considered.
            List<int> ordered = new List<int>();
            for (int i = 0; i < poolCount; i++)
                if (res.Round[i] > 0 && res.Reached[i]) ordered.Add(i);
            // Rows are ordered by collapse round, then nearest first within a round.
            ordered.Sort(delegate(int a, int b) {
                if (res.Round[a] != res.Round[b]) return res.Round[a].CompareTo(res.Round[b]);
                return pool[a].Value.CompareTo(pool[b].Value);
            });

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"removed\":[");
            for (int i = 0; i < sources.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Json.Str(IdOf(sources[i])));
            }
            sb.Append("],\"wouldFall\":[");
            for (int k = 0; k < ordered.Count; k++)
            {
                int node = ordered[k];
                WearNTear w = nodes[node];
                if (k > 0) sb.Append(',');
                // support is the value FellAt holds for the piece, and minSupport comes from its
                // gathered geometry.
                sb.Append("{\"id\":").Append(Json.Str(IdOf(w)))
                  .Append(",\"prefab\":").Append(Json.Str(Utils.GetPrefabName(w.gameObject)))
                  .Append(",\"position\":").Append(Exact(w.transform.position))
                  .Append(",\"support\":").Append(Containers.N(res.FellAt[node]))
                  .Append(",\"minSupport\":").Append(Containers.N(geometry[node].MinSupport))
                  .Append(",\"round\":").Append(Containers.N(res.Round[node])).Append('}');
            }
            // count is the number of rows written.
            return sb.Append("],\"count\":").Append(Containers.N(ordered.Count))
                     .Append(",\"truncated\":").Append(truncated ? "true" : "false")
                     .Append(",\"pinned\":").Append(Containers.N(res.PinnedCount))
                     .Append('}').ToString();
        }

        // The id of the piece's ZDO; null for a piece without one.
        private static string IdOf(Component w)
        {
            // A piece without a ZNetView, or whose view has no ZDO, gives null; Inspect uses this
            // to skip it.
            ZNetView view = w.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null) return null;
            return Containers.Id(zdo);
        }
    }
}
