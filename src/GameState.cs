/*
 * Turns the live game state into JSON strings for tool results, building each object by hand with
 * StringBuilder rather than a serializer. Each public method first checks for the local player and
 * returns a "not in game" error object otherwise, so callers must handle both shapes. GetPlayer,
 * GetInventory and GetWorld read the player, its inventory and the environment manager directly.
 * GetNearby walks the networked objects from EnumerateNetViews, sorts each into one of the
 * requested kinds by its components, orders the matches by distance and caps them, and only then
 * appends per-entity fields from NearbyState. The private helpers N, B and Vec keep every number
 * culture-invariant and turn non-finite floats into JSON null.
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
    // Builds the JSON tool results from the live game state.
    internal static class GameState
    {
        /// <summary>
        /// Public limits for the nearby query radius, in world units; GetNearby itself compares
        /// each object's distance against whatever radius it receives.
        /// </summary>
        public const float NearbyDefaultRadius = 30f;
        public const float NearbyMaxRadius = 300f;
        /// <summary>
        /// Cap on returned entities, applied after sorting, so the nearest 200 matches survive and
        /// the rest are dropped with "truncated" set.
        /// </summary>
        private const int NearbyMaxResults = 200;

        // Private game fields read via reflection.
        private static readonly FieldInfo InstancesField =
            typeof(ZNetScene).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic);
        // Used to compute ground slope; may be null if the field cannot be found.
        private static readonly FieldInfo LastGroundNormal =
            typeof(Character).GetField("m_lastGroundNormal", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Kind names that GetNearby recognises; each must match a string tested there exactly, and
        /// the order of those tests, not of this array, decides which kind an object gets.
        /// </summary>
        public static readonly string[] NearbyKinds = { "characters", "pickables", "trees", "logs", "items", "tombstones", "pieces", "destructibles" };
        private const string NotInGame = "not in game";

        /// <summary>
        /// Reports the local player's vitals, movement, status effects, foods, skills, equipment
        /// and guardian power as one JSON object.
        /// </summary>
        public static string GetPlayer()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return Json.Error(NotInGame);
            }

            var sb = new StringBuilder();
            sb.Append("{\"ok\":true");
            sb.Append(",\"name\":").Append(Json.Str(p.GetPlayerName()));
            sb.Append(",\"position\":").Append(Vec(p.transform.position));
            // Unity's eulerAngles gives the heading in degrees, in the range 0 to 360.
            sb.Append(",\"yaw\":").Append(N(p.transform.eulerAngles.y));
            sb.Append(",\"biome\":").Append(Json.Str(p.GetCurrentBiome().ToString()));
            sb.Append(",\"health\":").Append(N(p.GetHealth()));
            sb.Append(",\"maxHealth\":").Append(N(p.GetMaxHealth()));
            sb.Append(",\"stamina\":").Append(N(p.GetStamina()));
            sb.Append(",\"maxStamina\":").Append(N(p.GetMaxStamina()));
            sb.Append(",\"eitr\":").Append(N(p.GetEitr()));
            sb.Append(",\"maxEitr\":").Append(N(p.GetMaxEitr()));
            sb.Append(",\"carryWeight\":").Append(N(p.GetInventory().GetTotalWeight()));
            sb.Append(",\"maxCarryWeight\":").Append(N(p.GetMaxCarryWeight()));
            sb.Append(",\"inWater\":").Append(B(p.InWater()));
            sb.Append(",\"isDead\":").Append(B(p.IsDead()));
            sb.Append(",\"isEncumbered\":").Append(B(p.IsEncumbered()));
            sb.Append(",\"isSleeping\":").Append(B(p.IsSleeping()));
            sb.Append(",\"inInterior\":").Append(B(p.InInterior()));

            sb.Append(",\"velocity\":").Append(Vec(p.GetVelocity()));
            // Read once and reused, so the reported flag and the slope below always agree.
            bool onGround = p.IsOnGround();
            sb.Append(",\"onGround\":").Append(B(onGround));

            // The recorded ground normal is only meaningful while grounded,
            // so the slope is null otherwise.
            sb.Append(",\"groundSlopeDeg\":");
            // If the reflected field was not found, LastGroundNormal is null, the ?. yields null
            // and the slope is written as null instead of throwing.
            object groundNormal = onGround ? LastGroundNormal?.GetValue(p) : null;
            // The slope is the angle between the ground normal and straight up, acos(normal.y): a
            // normal.y of 1 gives 0°, 0.5 gives 60°. Clamp01 keeps the Acos input inside its
            // domain, since a rounded value just above 1 would give NaN, and a negative y clamps
            // to 0, giving 90°.
            sb.Append(groundNormal is Vector3 normal
                ? N(Mathf.Clamp(Mathf.Acos(Mathf.Clamp01(normal.y)) * Mathf.Rad2Deg, 0f, 90f))
                : "null");

            sb.Append(",\"statusEffects\":[");
            {
                // Each array tracks whether an element was already written, so commas go only
                // between elements and an empty list gives [].
                var first = true;
                var seman = p.GetSEMan();
                if (seman != null)
                {
                    foreach (var se in seman.GetStatusEffects())
                    {
                        // Null entries are skipped before any comma is written, so "first" stays
                        // correct.
                        if (se == null) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"name\":").Append(Json.Str(se.name));
                        sb.Append(",\"displayName\":").Append(Json.Str(se.m_name));
                        // Effects whose m_ttl is not positive report null rather than a countdown.
                        sb.Append(",\"remainingTime\":").Append(se.m_ttl > 0f ? N(se.GetRemaningTime()) : "null");
                        sb.Append('}');
                    }
                }
            }
            sb.Append(']');

            sb.Append(",\"foods\":[");
            {
                var first = true;
                foreach (var f in p.GetFoods())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"name\":").Append(Json.Str(f.m_name));
                    // Either link may be null; the ?. chain then passes null to Json.Str instead
                    // of throwing.
                    sb.Append(",\"prefab\":").Append(Json.Str(f.m_item?.m_dropPrefab?.name));
                    sb.Append(",\"remainingTime\":").Append(N(f.m_time));
                    sb.Append(",\"health\":").Append(N(f.m_health));
                    sb.Append(",\"stamina\":").Append(N(f.m_stamina));
                    sb.Append(",\"eitr\":").Append(N(f.m_eitr));
                    sb.Append('}');
                }
            }
            sb.Append(']');

            sb.Append(",\"skills\":[");
            {
                var first = true;
                var skills = p.GetSkills();
                if (skills != null)
                {
                    foreach (var s in skills.GetSkillList())
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // The skill name is the enum value's text, not a localised display name.
                        sb.Append("{\"name\":").Append(Json.Str(s.m_info.m_skill.ToString()));
                        sb.Append(",\"level\":").Append(N(s.m_level));
                        sb.Append(",\"progress\":").Append(N(s.GetLevelPercentage()));
                        sb.Append('}');
                    }
                }
            }
            sb.Append(']');

            sb.Append(",\"equipped\":[");
            {
                var first = true;
                foreach (var item in p.GetInventory().GetEquippedItems())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // The slot is the item's type, so two equipped items of the same type carry
                    // the same slot value.
                    sb.Append("{\"slot\":").Append(Json.Str(item.m_shared.m_itemType.ToString()));
                    sb.Append(",\"name\":").Append(Json.Str(item.m_shared.m_name));
                    sb.Append(",\"prefab\":").Append(Json.Str(item.m_dropPrefab?.name));
                    sb.Append('}');
                }
            }
            sb.Append(']');

            // Fills both out values; a null power is written as JSON null and its cooldown is then
            // not reported.
            p.GetGuardianPowerHUD(out var power, out var powerCooldown);
            sb.Append(",\"guardianPower\":").Append(power == null
                ? "null"
                : "{\"name\":" + Json.Str(power.name) + ",\"cooldown\":" + N(powerCooldown) + "}");

            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Lists every inventory item with its stack, quality, durability, weight and grid cell,
        /// plus slot and weight totals.
        /// </summary>
        public static string GetInventory()
        {
            var p = Player.m_localPlayer;
            if (p == null)
            {
                return Json.Error(NotInGame);
            }

            var inv = p.GetInventory();
            var width = inv.GetWidth();
            var height = inv.GetHeight();

            // Find each item's grid cell by scanning GetItemAt once; the
            // all-items list gives no positions, so entries are matched back
            // to the first cell where they appear.
            var positions = new Dictionary<ItemDrop.ItemData, KeyValuePair<int, int>>();
            // Scanning row by row means an item covering several cells is attributed to its
            // topmost, then leftmost cell. The scan costs width times height lookups, 32 for an 8
            // by 4 grid.
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var item = inv.GetItemAt(x, y);
                    // The ContainsKey check keeps the first cell found and ignores later cells of
                    // the same item.
                    if (item != null && !positions.ContainsKey(item))
                    {
                        positions[item] = new KeyValuePair<int, int>(x, y);
                    }
                }
            }

            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"items\":[");
            var firstItem = true;
            // Output order follows GetAllItems, not grid order; the grid position comes from the
            // dictionary built above.
            foreach (var item in inv.GetAllItems())
            {
                if (!firstItem) sb.Append(',');
                firstItem = false;

                var usesDurability = item.m_shared.m_useDurability;
                // Items the scan never met get null gridX and gridY rather than a made-up cell.
                var hasPos = positions.TryGetValue(item, out var pos);
                sb.Append("{\"prefab\":").Append(Json.Str(item.m_dropPrefab?.name));
                sb.Append(",\"name\":").Append(Json.Str(item.m_shared.m_name));
                sb.Append(",\"type\":").Append(Json.Str(item.m_shared.m_itemType.ToString()));
                sb.Append(",\"stack\":").Append(N(item.m_stack));
                sb.Append(",\"maxStack\":").Append(N(item.m_shared.m_maxStackSize));
                sb.Append(",\"quality\":").Append(N(item.m_quality));
                // Items that do not use durability report null for both durability fields rather
                // than zeros.
                sb.Append(",\"durability\":").Append(usesDurability ? N(item.m_durability) : "null");
                sb.Append(",\"maxDurability\":").Append(usesDurability ? N(item.GetMaxDurability()) : "null");
                sb.Append(",\"weight\":").Append(N(item.GetWeight(-1)));
                sb.Append(",\"gridX\":").Append(hasPos ? N(pos.Key) : "null");
                sb.Append(",\"gridY\":").Append(hasPos ? N(pos.Value) : "null");
                sb.Append(",\"equipped\":").Append(B(item.m_equipped));
                sb.Append('}');
            }
            sb.Append(']');
            // slotsUsed is NrOfItems while slotsTotal is width times height, so an 8 by 4 grid
            // with 5 items reports 5 of 32.
            sb.Append(",\"slotsUsed\":").Append(N(inv.NrOfItems()));
            sb.Append(",\"slotsTotal\":").Append(N(width * height));
            sb.Append(",\"totalWeight\":").Append(N(inv.GetTotalWeight()));
            sb.Append(",\"maxCarryWeight\":").Append(N(p.GetMaxCarryWeight()));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Reports day, time of day, current environment flags and wind; needs both a local player
        /// and the environment manager, else it returns the not-in-game error.
        /// </summary>
        public static string GetWorld()
        {
            var env = EnvMan.instance;
            if (Player.m_localPlayer == null || env == null)
            {
                return Json.Error(NotInGame);
            }

            // May be null; the environment name is then passed as null and the three weather flags
            // are written as null.
            var environment = env.GetCurrentEnvironment();
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true");
            sb.Append(",\"day\":").Append(N(env.GetDay()));
            sb.Append(",\"dayFraction\":").Append(N(env.GetDayFraction()));
            sb.Append(",\"isDay\":").Append(B(EnvMan.IsDay()));
            sb.Append(",\"isNight\":").Append(B(EnvMan.IsNight()));
            sb.Append(",\"environment\":").Append(Json.Str(environment?.m_name));
            sb.Append(",\"isWet\":").Append(environment != null ? B(environment.m_isWet) : "null");
            sb.Append(",\"isFreezing\":").Append(environment != null ? B(environment.m_isFreezing) : "null");
            sb.Append(",\"isCold\":").Append(environment != null ? B(environment.m_isCold) : "null");
            // Wind direction is written as a vector object through Vec, and its intensity
            // separately as a number.
            sb.Append(",\"windDir\":").Append(Vec(env.GetWindDir()));
            sb.Append(",\"windIntensity\":").Append(N(env.GetWindIntensity()));
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// One matched entity: Distance is the sort key and Json is its object with the closing
        /// brace left off. Go and Zdo are kept so the NearbyState fields are computed only for
        /// entries that survive the cap.
        /// </summary>
        private sealed class NearbyHit
        {
            public float Distance;
            public string Json;
            public GameObject Go;
            public ZDO Zdo;
        }

        // Networked objects loaded around the player, filtered by radius,
        // kind and name, sorted by distance and capped in count.
        public static string GetNearby(
            float radius,
            HashSet<string> kinds,
            string nameFilter)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return Json.Error(NotInGame);
            }

            // Distances are straight-line in 3D from this point, so height difference counts
            // toward the radius.
            var origin = player.transform.position;
            var scene = ZNetScene.instance;
            var hits = new List<NearbyHit>();
            foreach (var netView in EnumerateNetViews())
            {
                // Views that are null or have no ZDO are skipped before any position is read.
                if (netView == null) continue;
                var zdo = netView.GetZDO();
                if (zdo == null) continue;

                var go = netView.gameObject;
                var position = go.transform.position;
                var distance = Vector3.Distance(origin, position);
                // The test is inclusive: an object exactly at the radius is kept.
                if (distance > radius) continue;

                // ZDO prefab hashes resolve through the scene; display only.
                var prefab = scene != null ? scene.GetPrefab(zdo.GetPrefab()) : null;
                // The resolved prefab name is preferred; the GameObject's own name is the fallback
                // when the scene or prefab lookup gives nothing.
                var name = prefab != null ? prefab.name : go.name;
                // A null filter keeps everything; otherwise a case-insensitive substring test, so
                // "rasp" matches "RaspberryBush".
                if (nameFilter != null
                    && name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                var extra = new StringBuilder();
                // The kind is the first branch whose kind is requested and whose component is
                // present. An object with several components gets the earliest match, and if that
                // kind was not requested the later branches are still tried.
                string kind;
                if (kinds.Contains("characters")
                    && go.GetComponent<Character>() is { } character)
                {
                    // The local player is dropped outright with continue rather than falling
                    // through to the later kinds.
                    if (character == player) continue;
                    kind = "characters";
                    var ai = character.GetBaseAI();
                    extra.Append(",\"faction\":").Append(Json.Str(character.GetFaction().ToString()));
                    extra.Append(",\"level\":").Append(N(character.GetLevel()));
                    extra.Append(",\"health\":").Append(N(character.GetHealth()));
                    extra.Append(",\"maxHealth\":").Append(N(character.GetMaxHealth()));
                    extra.Append(",\"isPlayer\":").Append(B(character.IsPlayer()));
                    extra.Append(",\"isTamed\":").Append(B(character.IsTamed()));
                    extra.Append(",\"isBoss\":").Append(B(character.IsBoss()));
                    // Characters without a BaseAI report isAlerted as null.
                    extra.Append(",\"isAlerted\":").Append(ai != null ? B(ai.IsAlerted()) : "null");
                }
                else if (kinds.Contains("pickables")
                         && go.GetComponent<Pickable>() is { } pickable)
                {
                    kind = "pickables";
                    // Reads the picked state stored in the ZDO, falling back to the component's
                    // m_defaultPicked when nothing is stored.
                    extra.Append(",\"picked\":").Append(B(zdo.GetBool(ZDOVars.s_picked, pickable.m_defaultPicked)));
                    extra.Append(",\"item\":").Append(Json.Str(pickable.m_itemPrefab?.name));
                    extra.Append(",\"amount\":").Append(N(pickable.m_amount));
                }
                else if (kinds.Contains("trees")
                         && go.GetComponent<TreeBase>() is { } tree)
                {
                    kind = "trees";
                    // Current health comes from the ZDO, defaulting to the component's m_health,
                    // so an undamaged tree reports health equal to maxHealth.
                    extra.Append(",\"health\":").Append(N(zdo.GetFloat(ZDOVars.s_health, tree.m_health)));
                    extra.Append(",\"maxHealth\":").Append(N(tree.m_health));
                    extra.Append(",\"minToolTier\":").Append(N(tree.m_minToolTier));
                }
                else if (kinds.Contains("logs")
                         && go.GetComponent<TreeLog>() is { } log)
                {
                    kind = "logs";
                    extra.Append(",\"health\":").Append(N(zdo.GetFloat(ZDOVars.s_health, log.m_health)));
                    extra.Append(",\"maxHealth\":").Append(N(log.m_health));
                    extra.Append(",\"minToolTier\":").Append(N(log.m_minToolTier));
                }
                else if (kinds.Contains("items")
                         && go.GetComponent<ItemDrop>() is { } itemDrop)
                {
                    kind = "items";
                    var itemData = itemDrop.m_itemData;
                    extra.Append(",\"item\":").Append(Json.Str(itemData.m_shared.m_name));
                    extra.Append(",\"stack\":").Append(N(itemData.m_stack));
                    extra.Append(",\"quality\":").Append(N(itemData.m_quality));
                }
                else if (kinds.Contains("tombstones")
                         && go.GetComponent<TombStone>() is { } tombstone)
                {
                    kind = "tombstones";
                    var tombContainer = go.GetComponent<Container>();
                    var tombInventory = tombContainer?.GetInventory();
                    extra.Append(",\"owner\":").Append(Json.Str(tombstone.GetOwnerName()));
                    // "yours" compares the owner id stored in the ZDO, 0 when absent, with the
                    // local profile's player id.
                    extra.Append(",\"yours\":").Append(B(zdo.GetLong(ZDOVars.s_owner, 0L) == Game.instance.GetPlayerProfile().GetPlayerID()));
                    extra.Append(",\"items\":").Append(tombInventory != null ? N(tombInventory.NrOfItems()) : "null");
                }
                else if (kinds.Contains("pieces")
                         && go.GetComponent<Piece>() is { } piece)
                {
                    kind = "pieces";
                    extra.Append(",\"piece\":").Append(Json.Str(piece.m_name));
                    extra.Append(",\"category\":").Append(Json.Str(piece.m_category.ToString()));
                    // Plants are also pieces, so their growth status and grow radius are added to
                    // the piece fields.
                    if (go.GetComponent<Plant>() is { } plant)
                    {
                        extra.Append(",\"plantStatus\":").Append(Json.Str(plant.GetStatus().ToString()));
                        extra.Append(",\"growRadius\":").Append(N(plant.m_growRadius));
                    }
                }
                else if (kinds.Contains("destructibles")
                         && go.GetComponent<Destructible>() is { } destructible)
                {
                    kind = "destructibles";
                    // Three component types share the "destructibles" kind and are tested in this
                    // order; the type field tells them apart, and only Destructible reports
                    // health.
                    extra.Append(",\"type\":\"Destructible\"");
                    extra.Append(",\"health\":").Append(N(zdo.GetFloat(ZDOVars.s_health, destructible.m_health)));
                    extra.Append(",\"maxHealth\":").Append(N(destructible.m_health));
                    extra.Append(",\"minToolTier\":").Append(N(destructible.m_minToolTier));
                }
                else if (kinds.Contains("destructibles")
                         && go.GetComponent<MineRock5>() is { } rock5)
                {
                    kind = "destructibles";
                    extra.Append(",\"type\":\"MineRock5\"");
                    extra.Append(",\"displayName\":").Append(Json.Str(rock5.m_name));
                    extra.Append(",\"minToolTier\":").Append(N(rock5.m_minToolTier));
                }
                else if (kinds.Contains("destructibles")
                         && go.GetComponent<MineRock>() is { } rock)
                {
                    kind = "destructibles";
                    extra.Append(",\"type\":\"MineRock\"");
                    extra.Append(",\"displayName\":").Append(Json.Str(rock.m_name));
                    extra.Append(",\"minToolTier\":").Append(N(rock.m_minToolTier));
                }
                else
                {
                    // Objects that match no requested kind are dropped.
                    continue;
                }

                // The object is left open so the NearbyState fields can be appended after the cap,
                // before the brace is closed.
                var info = new StringBuilder();
                info.Append("{\"kind\":").Append(Json.Str(kind));
                // The id comes from Containers.Id on the object's ZDO.
                info.Append(",\"id\":").Append(Json.Str(Containers.Id(zdo)));
                info.Append(",\"name\":").Append(Json.Str(name));
                info.Append(",\"distance\":").Append(N(distance));
                info.Append(",\"position\":").Append(Vec(position));
                info.Append(extra);
                hits.Add(new NearbyHit { Distance = distance, Json = info.ToString(), Go = go, Zdo = zdo });
            }

            // Ascending by distance; List.Sort is not stable, so entries at equal distance may
            // come in any order.
            hits.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            // count is the number returned, not the number matched: 250 matches give count 200
            // with truncated true.
            var truncated = hits.Count > NearbyMaxResults;
            var count = truncated ? NearbyMaxResults : hits.Count;

            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"radius\":").Append(N(radius));
            // What the client is actually streaming, measured in the
            // horizontal plane.
            var znet = ZNet.instance;
            // When ZNet.instance is absent, loadedRadius is left out of the object entirely.
            if (znet != null)
            {
                var simulation = znet.GetSyncedSimulationDistance();
                var refPos = znet.GetReferencePosition();
                // Passes the horizontal x and z of the player and of the reference position, the
                // near simulation distance, the classic flag and the requested radius.
                sb.Append(",\"loadedRadius\":").Append(N(
                    NearbyLoadCore.LoadedRadius(
                        origin.x, origin.z,
                        refPos.x, refPos.z,
                        simulation.NearSimulationDistance,
                        simulation.IsClassic,
                        radius)));
            }
            sb.Append(",\"origin\":").Append(Vec(origin));
            sb.Append(",\"count\":").Append(N(count));
            sb.Append(",\"truncated\":").Append(B(truncated));
            sb.Append(",\"entities\":[");
            for (var i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(',');
                var hit = hits[i];
                sb.Append(hit.Json);

                // Unity's null comparison is also true for a destroyed object, so an entity
                // destroyed since it was collected gets no extra fields.
                if (hit.Go != null)
                {
                    sb.Append(NearbyState.PieceHealth(hit.Go));
                    sb.Append(NearbyState.Station(hit.Go, hit.Zdo));
                    var hoverText = NearbyState.Hover(hit.Go);
                    if (hoverText != null)
                    {
                        // Hover text is added only when NearbyState returns some.
                        sb.Append(",\"hover\":").Append(Json.Str(hoverText));
                    }
                }

                sb.Append('}');
            }
            // Closes the entities array and the root object.
            sb.Append("]}");
            return sb.ToString();
        }

        // ZNetScene keeps its instances in a private dictionary; if that
        // field cannot be read, fall back to a scene-wide search.
        private static IEnumerable<ZNetView> EnumerateNetViews()
        {
            // The reflected dictionary is read on every call, so it reflects the scene's current
            // instances.
            var scene = ZNetScene.instance;
            if (scene != null
                && InstancesField?.GetValue(scene) is Dictionary<ZDO, ZNetView> instances)
            {
                // Returns the dictionary's own value collection, enumerated directly by GetNearby.
                return instances.Values;
            }

            // The fallback finds the active ZNetView objects in the loaded scenes, unsorted, which
            // costs a full scene search per call.
            return UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
        }

        private static string N(float v)
        {
            // JSON has no NaN or Infinity literals, so non-finite values are written as null.
            if (float.IsNaN(v) || float.IsInfinity(v)) return "null";
            // At most three decimals with trailing zeros dropped, and always a dot separator:
            // 12.34567 becomes "12.346" and 5 becomes "5".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string N(int v)
        {
            // The invariant culture keeps integers free of locale-specific formatting.
            return v.ToString(CultureInfo.InvariantCulture);
        }

        private static string B(bool v)
        {
            return v ? "true" : "false";
        }

        private static string Vec(Vector3 v)
        {
            // Each component goes through N, so a non-finite coordinate becomes null inside the
            // object rather than breaking the JSON.
            return "{\"x\":" + N(v.x) + ",\"y\":" + N(v.y) + ",\"z\":" + N(v.z) + "}";
        }
    }
}
