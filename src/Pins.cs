/*
 * Reads and changes the map's saved markers through a Harmony accessor to the minimap's private
 * pin list, and writes every result as a hand-built JSON string. Each public entry point first
 * checks that a local player and the minimap (or chat, for pings) exist, and otherwise returns
 * not_in_game. Listing, duplicate checks, removal and name resolution all ignore pins whose m_save
 * flag is off. Pin types travel as five lowercase names mapped to icon types. Numbers are
 * formatted with the invariant culture, so a comma decimal separator never reaches the JSON.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    internal static class Pins
    {
        public const int MaxPinsPerCall = 50;
        /// <summary>
        /// Caps how many pins are written into the response, not how many are counted: total still
        /// reports every match.
        /// </summary>
        private const int MaxListed = 500;
        /// <summary>
        /// Distance in world units on the XZ plane below which a pin with the same name and type
        /// counts as already present.
        /// </summary>
        private const float SimilarPinDistance = 1f;

        /// <summary>
        /// Gives direct access to the minimap's live pin list, the same list AddPin and RemovePin
        /// change; the code below never changes it while enumerating it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// Lookup ignores case, so "Fire" and "FIRE" both parse; TypeName walks this same table in
        /// reverse for output.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinType> TypesByName =
            new Dictionary<string, Minimap.PinType>(StringComparer.OrdinalIgnoreCase)
            {
                { "fire",   Minimap.PinType.Icon0 },
                { "house",  Minimap.PinType.Icon1 },
                { "hammer", Minimap.PinType.Icon2 },
                { "dot",    Minimap.PinType.Icon3 },
                { "portal", Minimap.PinType.Icon4 },
            };
        /// <summary>
        /// Kept by hand in step with the dictionary keys above, so adding a type means updating
        /// both.
        /// </summary>
        public static readonly string[] TypeNames = { "fire", "house", "hammer", "dot", "portal" };

        /// <summary>
        /// A null name throws ArgumentNullException from the dictionary rather than returning
        /// false.
        /// </summary>
        public static bool TryParseType(string name, out Minimap.PinType type)
            => TypesByName.TryGetValue(name, out type);

        public static string GetPins(string nameFilter, float? x, float? z, float radius)
        {
            var player = Player.m_localPlayer;
            var map = Minimap.instance;
            if (player == null || map == null) return Json.Error("not_in_game");

            // The given coordinates replace the player's position only when both are present; y is
            // zeroed because distances are measured on XZ only.
            var from = x.HasValue && z.HasValue
                ? new Vector3(x.Value, 0f, z.Value) : player.transform.position;

            var found = new List<KeyValuePair<float, Minimap.PinData>>();
            foreach (var pin in PinsRef(map))
            {
                if (!pin.m_save) continue; // temporary pins are not the player's data
                // A null filter matches every pin; otherwise the filter matches any substring of
                // the name, ignoring case.
                if (nameFilter != null && pin.m_name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                var d = Utils.DistanceXZ(from, pin.m_pos);
                // A radius of zero or less disables the distance cut; with radius 50 a pin 49.9
                // away is kept and one 50.1 away is dropped.
                if (radius > 0f && d > radius) continue;
                found.Add(new KeyValuePair<float, Minimap.PinData>(d, pin));
            }
            // Sorts nearest first; pins at equal distance have no guaranteed order because
            // List.Sort is unstable.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));

            var total = found.Count;
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"ok\":true,\"total\":").Append(N(total)).Append(",\"pins\":[");
            // With 620 matches, total is 620 but only the nearest 500 are listed.
            for (var i = 0; i < found.Count && i < MaxListed; i++)
            {
                var pin = found[i].Value;
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(Json.Str(pin.m_name))
                  .Append(",\"type\":").Append(Json.Str(TypeName(pin.m_type)))
                  .Append(",\"x\":").Append(N(pin.m_pos.x)).Append(",\"z\":").Append(N(pin.m_pos.z))
                  .Append(",\"distance\":").Append(N(found[i].Key))
                  .Append(",\"checked\":").Append(B(pin.m_checked))
                  .Append(",\"shared\":").Append(B(pin.m_ownerID != 0))
                  .Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        public struct PinSpec
        {
            public string Name;
            public float X, Z;
            public Minimap.PinType Type;
        }

        public static string AddPins(List<PinSpec> specs)
        {
            if (Player.m_localPlayer == null || Minimap.instance == null) return Json.Error("not_in_game");

            // A pin is only skipped when one already sits at that spot with the same name and
            // type, which makes re-running a batch a no-op instead of a pile of duplicates.
            var existing = PinsRef(Minimap.instance);
            var added = new List<string>();
            var skipped = new List<string>();
            foreach (var spec in specs)
            {
                var pos = new Vector3(spec.X, 0f, spec.Z);
                // Built before the duplicate check, so both lists echo the requested coordinates
                // rather than those of an existing pin.
                var entry = "{\"name\":" + Json.Str(spec.Name)
                    + ",\"x\":" + N(spec.X) + ",\"z\":" + N(spec.Z) + "}";
                // The name comparison is exact and case-sensitive, so "Camp" and "camp" at the
                // same spot are not duplicates.
                var duplicate = existing.Exists(pin => pin.m_save
                    && pin.m_name == spec.Name && pin.m_type == spec.Type
                    && Utils.DistanceXZ(pos, pin.m_pos) < SimilarPinDistance);
                if (duplicate) { skipped.Add(entry); continue; }

                // Owner id 0 is the value GetPins reports as shared false.
                Minimap.instance.AddPin(pos, spec.Type, spec.Name, true, false, 0L, default(Splatform.PlatformUserID));
                added.Add(entry);
            }
            // Both arrays are always present, possibly empty, e.g. "added":[] for a batch that is
            // already on the map.
            return "{\"ok\":true,\"added\":[" + string.Join(",", added) + "],\"skipped\":[" + string.Join(",", skipped) + "]}";
        }

        public static string RemovePins(List<string> names)
        {
            if (Player.m_localPlayer == null || Minimap.instance == null) return Json.Error("not_in_game");

            var existing = PinsRef(Minimap.instance);
            var removed = new List<string>();
            var notFound = new List<string>();
            foreach (var name in names)
            {
                // Every saved pin with this exact, case-sensitive name is removed, so one name can
                // remove several pins. FindAll returns a new list, so RemovePin never changes the
                // list being iterated.
                var matches = existing.FindAll(pin => pin.m_save && pin.m_name == name);
                // notFound holds plain JSON strings, while removed holds objects with coordinates.
                if (matches.Count == 0) { notFound.Add(Json.Str(name)); continue; }
                foreach (var pin in matches)
                {
                    Minimap.instance.RemovePin(pin);
                    removed.Add("{\"name\":" + Json.Str(pin.m_name)
                        + ",\"x\":" + N(pin.m_pos.x) + ",\"z\":" + N(pin.m_pos.z) + "}");
                }
            }
            return "{\"ok\":true,\"removed\":[" + string.Join(",", removed) + "],\"notFound\":[" + string.Join(",", notFound) + "]}";
        }

        public static string Ping(float x, float z)
        {
            if (Player.m_localPlayer == null || Chat.instance == null) return Json.Error("not_in_game");
            // Only x and z are given, and the height is sent as 0.
            Chat.instance.SendPing(new Vector3(x, 0f, z));
            return "{\"ok\":true,\"x\":" + N(x) + ",\"z\":" + N(z) + "}";
        }

        // Resolves a pin name to its position. Returns null when unique, otherwise the reason.
        public static string Resolve(string name, out Vector3 pos)
        {
            // pos stays zero on every failure path, so callers must check the returned reason
            // before using it.
            pos = Vector3.zero;
            if (Player.m_localPlayer == null || Minimap.instance == null) return "not_in_game";
            var matches = PinsRef(Minimap.instance).FindAll(pin => pin.m_save && pin.m_name == name);
            // When "Base" and "base" both exist, an exact request for "base" finds only the exact
            // one. Ambiguity is judged within whichever pass supplied the matches.
            if (matches.Count == 0)
            {
                // Exact case first, then anything that differs only in case.
                matches = PinsRef(Minimap.instance)
                    .FindAll(pin => pin.m_save && string.Equals(pin.m_name, name, StringComparison.OrdinalIgnoreCase));
            }
            if (matches.Count == 0) return "pin not found: " + name;
            // Two saved pins named "home" yield "ambiguous pin: 2 pins are named home" rather than
            // either one being picked.
            if (matches.Count > 1) return "ambiguous pin: " + matches.Count + " pins are named " + name;
            pos = matches[0].m_pos;
            return null;
        }

        /// <summary>
        /// Searches the five entries in order; a type that is not mapped falls back to its enum
        /// name.
        /// </summary>
        private static string TypeName(Minimap.PinType type)
        {
            foreach (var kv in TypesByName)
                if (kv.Value == type) return kv.Key;
            return type.ToString();
        }

        /// <summary>
        /// NaN and infinity become null because JSON has no literal for them. Other values round to
        /// at most three decimals with trailing zeros dropped, so 12.3456 gives 12.346 and 4.0
        /// gives 4.
        /// </summary>
        private static string N(float v) => float.IsNaN(v) || float.IsInfinity(v)
            ? "null" : v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        private static string N(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        private static string B(bool v) => v ? "true" : "false";
    }
}
