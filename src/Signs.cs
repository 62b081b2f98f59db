/*
 * Finds the loaded Sign objects that have a valid network view and reads their text from network
 * data. It serves two tool calls whose replies are JSON strings built by hand. GetSigns filters
 * signs by distance and by a substring of the tag-free text, then returns them nearest first.
 * SetOne and SetMany pass each Edit through Apply, which resolves a sign by id or by position,
 * checks reach, length and ward access in that order, writes, and verifies the write by reading it
 * back. Every lookup rescans the scene, so nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// Sign primitives: `get_signs` lists the loaded signs near the player from their ZDO text, and
// `set_signs` rewrites existing ones. `s_text` holds a sign's whole text, `Sign.SetText` is the
// writer, and `m_characterLimit` is checked here before writing.
namespace ValheimMCP
{
    internal static class Signs
    {
        /// <summary>
        /// The scan radius when none is given, and its cap.
        /// </summary>
        public const float DefaultRadius = 20f;
        public const float MaxRadius = 60f;

        /// <summary>
        /// set_signs' reach limit: a sign is written only within this distance of the player.
        /// </summary>
        public const float MaxEditDistance = 60f;

        /// <summary>
        /// How close a `pos` must be to a loaded sign's position to match it.
        /// </summary>
        public const float MatchDistance = 0.5f;

        /// <summary>
        /// The most entries one set_signs call takes.
        /// </summary>
        public const int MaxPerCall = 50;

        /// <summary>
        /// get_signs — the loaded signs within `radius` of the player, nearest first; `contains`
        /// (when given) filters case-insensitively on the text without rich-text tags.
        /// </summary>
        public static string GetSigns(float radius, string contains)
        {
            // Without a local player there is nothing to measure from, so the reply is an error
            // before any search.
            Player player = Player.m_localPlayer;
            if (player == null)
                return Json.Error("not_in_game");
            Vector3 origin = player.transform.position;
            var found = new List<KeyValuePair<float, string>>();
            // Scans every loaded Sign, unsorted. Signs without a valid ZNetView are skipped,
            // because their text cannot be read.
            foreach (Sign sign in UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None))
            {
                ZNetView view = View(sign);
                if (view == null)
                    continue;
                Vector3 at = sign.transform.position;
                // Distance is 3D, so a height difference counts toward radius, and a sign exactly
                // at radius is kept.
                float distance = Vector3.Distance(origin, at);
                if (distance > radius)
                    continue;
                string text = Text(sign, view);
                string stripped = Strip(text);
                // The filter runs on the tag-free text while the reply carries both forms. A null
                // contains keeps every sign in range.
                if (contains != null
                    && stripped.IndexOf(contains, System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // Each entry is serialized here and keyed by its distance, so the later sort
                // orders finished JSON fragments.
                found.Add(new KeyValuePair<float, string>(distance, "{\"id\":"
                    + Json.Str(Containers.Id(view.GetZDO()))
                    + ",\"pos\":" + Containers.Vec(at) + ",\"distance\":" + Containers.N(distance)
                    + ",\"text\":" + Json.Str(text) + ",\"textStripped\":" + Json.Str(stripped) + "}"));
            }
            // List.Sort is not stable, so signs at equal distance may come out in any order.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            var result = new StringBuilder();
            result.Append("{\"ok\":true,\"radius\":").Append(Containers.N(radius))
                .Append(",\"origin\":").Append(Containers.Vec(origin))
                .Append(",\"count\":").Append(Containers.N(found.Count)).Append(",\"signs\":[");
            for (int i = 0; i < found.Count; i++)
            {
                if (i > 0)
                    result.Append(',');
                result.Append(found[i].Value);
            }
            result.Append("]}");
            return result.ToString();
        }

        /// <summary>
        /// set_signs for a single entry.
        /// </summary>
        public static string SetOne(Edit edit)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return Json.Error("not_in_game");
            return Apply(edit, player);
        }

        /// <summary>
        /// set_signs — each entry rewrites one sign's text (`id`, or `pos` matched within
        /// MatchDistance), bounded by `m_characterLimit`, MaxEditDistance from the player, and
        /// ward access; one verdict per entry.
        /// </summary>
        public static string SetMany(List<Edit> edits)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return Json.Error("not_in_game");
            // An empty list still yields ok true, an empty results array, and written and failed
            // both 0.
            var results = new StringBuilder();
            int written = 0;
            results.Append("{\"ok\":true,\"results\":[");
            for (int i = 0; i < edits.Count; i++)
            {
                string reply = Apply(edits[i], player);
                // Success is read from the prefix of the reply Apply builds after a write, so
                // every other reply counts as failed.
                if (reply.StartsWith("{\"ok\":true"))
                    written++;
                if (i > 0)
                    results.Append(',');
                results.Append("{\"index\":").Append(Containers.N(i));
                // Drops the leading brace of the entry's reply so its fields follow index inside
                // one object. At i = 2, {"ok":false,...} becomes {"index":2,"ok":false,...}.
                results.Append(',').Append(reply, 1, reply.Length - 1);
            }
            results.Append("],\"written\":").Append(Containers.N(written))
                .Append(",\"failed\":").Append(Containers.N(edits.Count - written)).Append('}');
            return results.ToString();
        }

        private static string Apply(Edit e, Player p)
        {
            string err;
            // An id takes precedence over pos. Either finder returns null together with a ready
            // error reply when no loaded sign matches.
            Sign sign = e.Id != null ? FindById(e.Id, p, out err) : FindAt(e.Pos.Value, out err);
            if (sign == null)
                return err;
            ZNetView view = View(sign);
            // Both finders return only signs whose view is valid, so view is non-null here.
            string id = Containers.Id(view.GetZDO());
            Vector3 at = sign.transform.position;
            float distance = Vector3.Distance(p.transform.position, at);
            // The checks run reach, then length, then ward, and all of them come before the write,
            // so a rejected entry leaves the sign unchanged.
            if (distance > MaxEditDistance)
                return Fail("too_far", id + " is " + Containers.N(distance)
                    + " m away (max " + Containers.N(MaxEditDistance) + ")");
            // Length is the .NET string length in UTF-16 units, compared with this sign's own
            // limit.
            if (e.Text.Length > sign.m_characterLimit)
                return Fail("too_long", e.Text.Length + " characters (limit "
                    + sign.m_characterLimit + ")");
            if (!PrivateArea.CheckAccess(at, 0f, false, false))
                return Fail("no_ownership", id + " is inside a ward this player has no access to");
            // The old text is read before the write so the reply can show it.
            string old = Text(sign, view);
            sign.SetText(e.Text);
            // The write is confirmed by ownership of the view and by reading s_text back. If
            // either check fails, the reply is no_ownership, and the old text is not put back.
            if (!view.IsOwner() || view.GetZDO().GetString(ZDOVars.s_text, "") != e.Text)
                return Fail("no_ownership", id + ": the game did not accept the write");
            return "{\"ok\":true,\"id\":" + Json.Str(id) + ",\"pos\":" + Containers.Vec(at)
                + ",\"old\":" + Json.Str(old) + ",\"new\":" + Json.Str(e.Text) + "}";
        }

        private static Sign FindById(string id, Player p, out string err)
        {
            // Linear scan over loaded signs, where the first matching id wins.
            foreach (Sign sign in UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None))
            {
                ZNetView view = View(sign);
                if (view != null && Containers.Id(view.GetZDO()) == id)
                {
                    err = null;
                    return sign;
                }
            }
            // When the id is not loaded, KnownZdoPosition tells a known object out of range
            // (reported with its distance) apart from an unknown id.
            Vector3? known = Containers.KnownZdoPosition(id);
            err = known != null
                ? Fail("not_loaded", id + " is " + Containers.N(Vector3.Distance(
                    p.transform.position, known.Value)) + " m away and not loaded")
                : Fail("not_found", id + " is not a known sign id");
            return null;
        }

        private static Sign FindAt(Vector3 at, out string err)
        {
            Sign best = null;
            // Starting at MatchDistance means only signs within it match, including one exactly at
            // it. Each sign that is closer or equally close replaces the previous best.
            float bestDistance = MatchDistance;
            foreach (Sign sign in UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None))
            {
                if (View(sign) == null)
                    continue;
                float distance = Vector3.Distance(sign.transform.position, at);
                if (distance > bestDistance)
                    continue;
                bestDistance = distance;
                best = sign;
            }
            err = best == null ? Fail("not_found", "no loaded sign within "
                + Containers.N(MatchDistance) + " m of " + Containers.Vec(at)) : null;
            return best;
        }

        private static ZNetView View(Sign s)
        {
            // Returns null for a null sign, a missing view or an invalid one, and callers treat
            // all three as not loaded.
            ZNetView view = s != null ? s.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view : null;
        }

        /// <summary>The sign text — the stored ZDO value, else the default text.</summary>
        private static string Text(Sign s, ZNetView view)
        {
            return view.GetZDO().GetString(ZDOVars.s_text, s.m_defaultText);
        }

        private static string Strip(string text)
        {
            // Tags are removed before trimming, so spaces left beside a removed tag at either end
            // are trimmed too.
            return Containers.RichTextTag.Replace(text, "").Trim();
        }

        private static string Fail(string error, string detail)
        {
            // Every error reply has this shape, and SetMany relies on it when it counts writes.
            return "{\"ok\":false,\"error\":" + Json.Str(error) + ",\"detail\":" + Json.Str(detail) + "}";
        }

        /// <summary>
        /// One set_signs entry: `id` wins over `pos` (matched within MatchDistance of a loaded
        /// sign); `text` is the whole new sign text.
        /// </summary>
        public sealed class Edit
        {
            public string Id;
            /// <summary>
            /// Nullable, and read only when Id is null.
            /// </summary>
            public Vector3? Pos;
            public string Text;
        }
    }
}
