/*
 * Scans the containers and signs loaded in the scene around the local player and reports them as
 * JSON. GetContainers collects sign positions and texts once. For each container within the
 * radius, it checks the net view, applies the prefab and item filters, pairs the container with
 * the best-placed sign above it and writes out contents, owner and in-use state. Entries are
 * sorted by distance before being joined. Other helpers find a loaded container by its ZDO id,
 * read a stored ZDO position, and decide access from ward and privacy settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    /// <summary>
    /// Reads the containers loaded around the player: their contents, owner,
    /// use state and the sign that labels them.
    /// </summary>
    internal static class Containers
    {
        public const float DefaultRadius = 20f;
        public const float MaxRadius = 60f;

        /// <summary>The farthest a container may be for a transfer.</summary>
        public const float MaxTransferDistance = 60f;

        /// <summary>Where a sign is searched for relative to a container: beside it or on the wall behind it, not across the room.</summary>
        private const float SignMaxHorizontal = 2.5f;
        /// <summary>
        /// With SignMaxHorizontal these bound the search: a sign counts only if it sits 0.25 to 3
        /// units higher than the container and at most 2.5 units away horizontally.
        /// </summary>
        private const float SignMinRise = 0.25f;
        private const float SignMaxRise = 3.0f;

        /// <summary>
        /// Lists the loaded containers within the radius, nearest first, filtered
        /// by prefab name and item, with their items and nearest sign.
        /// </summary>
        public static string GetContainers(float radius, string nameFilter, string itemFilter = null, bool withItems = true)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return Json.Error("not_in_game");

            Vector3 origin = player.transform.position;
            // Signs are gathered once per call, so every container is matched against the same
            // list instead of searching the scene again.
            List<KeyValuePair<Vector3, string>> signs = LoadedSigns();
            List<KeyValuePair<float, string>> found = new List<KeyValuePair<float, string>>();

            // FindObjectsByType sees only loaded objects, so unloaded chests never appear; no sort
            // is asked for because the results are ordered by distance later.
            foreach (Container c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                ZNetView view = NetView(c);
                Inventory inv = c != null ? c.GetInventory() : null;
                // Containers without a valid net view or an inventory are skipped.
                if (view == null || !view.IsValid() || inv == null) continue;

                ZDO zdo = view.GetZDO();
                Vector3 pos = c.transform.position;
                float dist = Vector3.Distance(origin, pos);
                // A container exactly at the radius is kept.
                if (dist > radius) continue;

                string prefab = PrefabName(zdo, view.gameObject);
                // Case-insensitive substring match: the filter may appear anywhere in the prefab
                // name.
                if (nameFilter != null && prefab.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                List<ItemDrop.ItemData> matched = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in inv.GetAllItemsInGridOrder())
                {
                    // An item passes when the filter occurs in its prefab name or in its localized
                    // display name.
                    if (itemFilter != null && !Contains(ItemPrefab(item), itemFilter)
                        && !Contains(Localize(item.m_shared.m_name), itemFilter)) continue;
                    matched.Add(item);
                }
                // With an item filter, a container holding nothing that matches is left out
                // entirely; without one, empty containers are listed too.
                if (itemFilter != null && matched.Count == 0) continue;

                string sign = NearestSign(signs, pos);

                StringBuilder o = new StringBuilder();
                o.Append("{\"id\":").Append(Json.Str(Id(zdo)))
                 .Append(",\"prefab\":").Append(Json.Str(prefab))
                 .Append(",\"name\":").Append(Json.Str(Localize(c.m_name)))
                 .Append(",\"pos\":").Append(Vec(pos))
                 .Append(",\"distance\":").Append(N(dist))
                 .Append(",\"inUse\":").Append(B(InUse(c, view)))
                 .Append(",\"owner\":").Append(Json.Str(view.IsOwner() ? "self" : (zdo.HasOwner() ? "other" : "none")))
                 .Append(",\"slotsUsed\":").Append(N(inv.NrOfItems()))
                 .Append(",\"slotsTotal\":").Append(N(inv.GetWidth() * inv.GetHeight()))
                 .Append(",\"sign\":").Append(sign != null ? Json.Str(RichTextTag.Replace(sign, "").Trim()) : "null")
                 .Append(",\"signRaw\":").Append(Json.Str(sign))
                 .Append(",\"items\":[");
                bool first = true;
                // When withItems is false, item filtering still decides which containers appear,
                // but an empty list is written.
                foreach (ItemDrop.ItemData item in withItems ? matched : new List<ItemDrop.ItemData>())
                {
                    if (!first) o.Append(',');
                    first = false;
                    o.Append("{\"prefab\":").Append(Json.Str(ItemPrefab(item)))
                     .Append(",\"name\":").Append(Json.Str(Localize(item.m_shared.m_name)))
                     .Append(",\"stack\":").Append(N(item.m_stack))
                     .Append(",\"quality\":").Append(N(item.m_quality))
                     .Append('}');
                }
                o.Append("]}");
                // The distance is kept as the key for the sort below.
                found.Add(new KeyValuePair<float, string>(dist, o.ToString()));
            }

            // List.Sort is not stable, so containers at equal distance may come out in any order.
            found.Sort(delegate (KeyValuePair<float, string> a, KeyValuePair<float, string> b) { return a.Key.CompareTo(b.Key); });
            StringBuilder result = new StringBuilder();
            result.Append("{\"ok\":true")
                  .Append(",\"radius\":").Append(N(radius))
                  .Append(",\"origin\":").Append(Vec(origin))
                  .Append(",\"item\":").Append(itemFilter != null ? Json.Str(itemFilter) : "null")
                  .Append(",\"withItems\":").Append(B(withItems))
                  .Append(",\"count\":").Append(N(found.Count))
                  .Append(",\"containers\":[");
            for (int i = 0; i < found.Count; i++)
            {
                if (i > 0) result.Append(',');
                result.Append(found[i].Value);
            }
            result.Append("]}");
            return result.ToString();
        }

        private static bool Contains(string text, string part)
        {
            // A null text counts as no match.
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The container's net view, taken from its root object when it has one.</summary>
        public static ZNetView NetView(Container c)
        {
            if (c == null) return null;
            // When a root object override is set, the net view is read from that object instead of
            // the container itself.
            return c.m_rootObjectOverride != null
                ? c.m_rootObjectOverride.GetComponent<ZNetView>()
                : c.GetComponent<ZNetView>();
        }

        /// <summary>The ZDO id as text, in the userId:objectId form KnownZdoPosition parses.</summary>
        public static string Id(ZDO zdo)
        {
            return zdo.m_uid.ToString();
        }

        /// <summary>
        /// Whether the container is in use: the owner asks the container and its
        /// wagon, everyone else reads the ZDO flag and whether the wagon is attached.
        /// </summary>
        public static bool InUse(Container c, ZNetView view)
        {
            if (view.IsOwner())
                return c.IsInUse() || (c.m_wagon != null && c.m_wagon.InUse());
            // Non-owners read the inUse value stored in the ZDO; only 1 counts, and a missing
            // value defaults to 0.
            return view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || (c.m_wagon != null && c.m_wagon.IsAttached());
        }

        /// <summary>The loaded container with this net id, or null.</summary>
        public static Container FindLoaded(string id)
        {
            // Linear scan using the same validity checks as GetContainers, so an id listed there
            // is found here while the container stays loaded.
            foreach (Container c in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                ZNetView view = NetView(c);
                if (view == null || !view.IsValid()) continue;
                if (c.GetInventory() == null) continue;
                if (Id(view.GetZDO()) == id) return c;
            }
            return null;
        }

        /// <summary>
        /// The position stored in the ZDO with this id, or null when the id does
        /// not parse or the ZDO is not known.
        /// </summary>
        public static Vector3? KnownZdoPosition(string id)
        {
            // Example: "12:34" splits into user 12 and object 34, while "12" or "a:b" fails to
            // parse and yields null.
            string[] parts = id.Split(':');
            long user; uint obj;
            if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
                || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out obj)
                || ZDOMan.instance == null) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, obj));
            if (zdo == null) return null;
            // The position comes from the ZDO itself, so no loaded object is needed.
            return zdo.GetPosition();
        }

        /// <summary>
        /// Whether `playerId` may use the chest: a guarded chest needs access to
        /// the ward area, a public chest is open to all, a private one only to its
        /// creator, and anything else is refused.
        /// Privacy ints are Private=0 Group=1 Public=2.
        /// </summary>
        public static bool HasAccess(Container c, long playerId)
        {
            // The ward check runs first, so even a public chest inside a ward the player cannot
            // access is refused.
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return false;
            switch (c.m_privacy)
            {
                case Container.PrivacySetting.Public: return true;
                case Container.PrivacySetting.Private:
                {
                    Piece p = c.GetComponent<Piece>();
                    // A private chest without a Piece component is refused.
                    return p != null && p.GetCreator() == playerId;
                }
                // Group, and any other setting, is refused.
                default: return false;
            }
        }

        /// <summary>The prefab's own name, which is what a request for an item means.</summary>
        public static string ItemPrefab(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        /// <summary>
        /// The name of the prefab the ZDO was spawned from, or the game object's
        /// name when the scene does not know it.
        /// </summary>
        internal static string PrefabName(ZDO zdo, GameObject fallback)
        {
            ZNetScene scene = ZNetScene.instance;
            // The scene is asked for the prefab by the id stored in the ZDO; a missing scene or an
            // unknown id falls back to the object's name.
            GameObject prefab = scene != null ? scene.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null ? prefab.name : fallback.name;
        }

        private static string Localize(string token)
        {
            // Without a Localization instance the raw token is returned.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>
        /// Every loaded sign with a valid net view: its position and the text
        /// stored in its ZDO, or the sign's default text.
        /// </summary>
        internal static List<KeyValuePair<Vector3, string>> LoadedSigns()
        {
            var result = new List<KeyValuePair<Vector3, string>>();
            foreach (Sign s in UnityEngine.Object.FindObjectsByType<Sign>(FindObjectsSortMode.None))
            {
                ZNetView view = s != null ? s.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) continue;
                // A sign with no text stored in its ZDO reports its default text.
                result.Add(new KeyValuePair<Vector3, string>(s.transform.position, view.GetZDO().GetString(ZDOVars.s_text, s.m_defaultText)));
            }
            return result;
        }

        /// <summary>
        /// The text of the sign closest to a point, among those a little above it
        /// and within a short horizontal distance; null when there is none.
        /// </summary>
        internal static string NearestSign(List<KeyValuePair<Vector3, string>> signs, Vector3 at)
        {
            string found = null;
            float best = float.MaxValue;
            foreach (KeyValuePair<Vector3, string> entry in signs)
            {
                float rise = entry.Key.y - at.y;
                // The rise is signed, so signs below or level with the container are skipped.
                if (rise < SignMinRise || rise > SignMaxRise) continue;
                float dx = entry.Key.x - at.x, dz = entry.Key.z - at.z;
                float horizontal = Mathf.Sqrt(dx * dx + dz * dz);
                if (horizontal > SignMaxHorizontal) continue;
                // Horizontal distance first, with a small weight on the rise.
                float score = horizontal + 0.25f * Mathf.Abs(rise);
                // Strict less-than keeps the earlier of two signs with equal scores.
                if (score < best) { best = score; found = entry.Value; }
            }
            return found;
        }

        /// <summary>
        /// NaN and infinities are written as null, since JSON has no literal for them.
        /// </summary>
        public static string N(float v) { return float.IsNaN(v) || float.IsInfinity(v) ? "null" : v.ToString("0.###", CultureInfo.InvariantCulture); }
        public static string N(int v) { return v.ToString(CultureInfo.InvariantCulture); }
        private static string B(bool v) { return v ? "true" : "false"; }
        internal static string Vec(Vector3 v) { return "{\"x\":" + N(v.x) + ",\"y\":" + N(v.y) + ",\"z\":" + N(v.z) + "}"; }

        /// <summary>
        /// Removes everything from a &lt; to the next &gt;, brackets included; a lone &lt; with no
        /// closing &gt; stays.
        /// </summary>
        internal static readonly Regex RichTextTag = new Regex("<[^>]*>", RegexOptions.Compiled);
    }
}
