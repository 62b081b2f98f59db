/*
 * Answers item queries for the local player from the live game state. CountItems reports
 * per-prefab counts carried and held in nearby openable containers, LoadOptions lists the inputs
 * the aimed station accepts that the player can supply, and IconPng renders an item's icon as PNG
 * bytes. Each JSON reply is assembled by hand in a StringBuilder. The shared helpers work
 * together: Sources gathers the reachable containers once per request, and CountOf sums stack
 * sizes by prefab name over the player's inventory and each of those containers.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimMCP
{
    internal static class StationLoad
    {
        /// <summary>
        /// This is the distance limit for containers in Sources, compared against Vector3.Distance
        /// in world units, and it is echoed as "radius" in CountItems.
        /// </summary>
        const float Reach = 60f;

        // Counts per prefab on the player and in the accessible containers within reach. An
        // unknown name is reported with null name and zero counts, not as an error.
        public static string CountItems(List<string> items)
        {
            Player player = Player.m_localPlayer;
            // These checks come first because Sources, CountOf and ItemDropOf all rely on the
            // player and ObjectDB.
            if (player == null || ObjectDB.instance == null)
                return Json.Error("not_in_game");
            // The container list is gathered once and reused for every requested item; a null
            // holding means no filter.
            List<Container> sources = Sources(player, null);
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"radius\":").Append(Containers.N(Reach)).Append(",\"items\":[");
            for (int n = 0; n < items.Count; n++)
            {
                if (n > 0) sb.Append(',');
                ItemDrop drop = ItemDropOf(items[n]);
                sb.Append("{\"item\":").Append(Json.Str(items[n]));
                // An unknown item still gets an entry, so the output array matches the input list
                // one to one and in order, duplicates included.
                if (drop == null)
                {
                    sb.Append(",\"name\":null,\"inventory\":0,\"containers\":0,\"total\":0,\"error\":\"unknown_item\"}");
                    continue;
                }
                // Counting matches prefab names, not localised display names.
                int carried = CountOf(player.GetInventory(), items[n]);
                int stored = 0;
                foreach (Container container in sources)
                    stored += CountOf(container.GetInventory(), items[n]);
                sb.Append(",\"name\":").Append(Json.Str(Localize(drop.m_itemData.m_shared.m_name)))
                  .Append(",\"inventory\":").Append(Containers.N(carried))
                  .Append(",\"containers\":").Append(Containers.N(stored))
                  .Append(",\"total\":").Append(Containers.N(carried + stored))
                  .Append('}');
            }
            return sb.Append("]}").ToString();
        }

        // What the aimed station takes as its input (fuel or conversion sources), limited to
        // items the player has on hand or within reach, with the room the station has left.
        public static string LoadOptions()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null)
                return Json.Error("not_in_game");
            // When the aim lookup returns anything non-null, or no input kind comes back, the
            // reply is still ok but with a null station and no items.
            if (Actions.AimedInput(player, out MonoBehaviour station, out ZNetView view, out string input,
                    out _, out _) != null || input == null)
                return "{\"ok\":true,\"station\":null,\"items\":[]}";

            // Fuel input yields at most the one item from FuelItem, and a Smelter yields its
            // conversion sources. Any other station with non-fuel input leaves the list empty, so
            // the reply has no items.
            var candidates = new List<ItemDrop>();
            if (input == "fuel")
            {
                ItemDrop fuel = Actions.FuelItem(station);
                if (fuel != null) candidates.Add(fuel);
            }
            else if (station is Smelter smelter)
            {
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (conversion.m_from != null &&
                        !candidates.Exists(d => d.gameObject.name == conversion.m_from.gameObject.name))
                        candidates.Add(conversion.m_from);
                }
            }

            // Room is one value for the station and is repeated on every item entry.
            int room = Actions.InputRoom(station, view.GetZDO(), input);
            List<Container> sources = Sources(player, null);
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"station\":{\"prefab\":").Append(Json.Str(Interaction.PrefabOf(view.gameObject)))
              .Append(",\"name\":").Append(Json.Str(Localize(Actions.StationName(station))))
              .Append(",\"input\":").Append(Json.Str(input))
              .Append("},\"items\":[");
            bool first = true;
            foreach (ItemDrop drop in candidates)
            {
                string prefab = drop.gameObject.name;
                int total = CountOf(player.GetInventory(), prefab);
                foreach (Container container in sources)
                    total += CountOf(container.GetInventory(), prefab);
                // Items the player has none of, carried or stored, are left out.
                if (total < 1) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"item\":").Append(Json.Str(prefab))
                  .Append(",\"name\":").Append(Json.Str(Localize(drop.m_itemData.m_shared.m_name)))
                  .Append(",\"total\":").Append(Containers.N(total))
                  .Append(",\"room\":").Append(Containers.N(room))
                  .Append('}');
            }
            return sb.Append("]}").ToString();
        }

        // The item's icon as PNG. Sprite atlases are not CPU-readable as-is, so the sprite's
        // rect is blitted into a temporary RenderTexture and read back.
        public static byte[] IconPng(string item, out int status)
        {
            // The status is set before each possible null return: 503 when not in game, 404 when
            // the item or its icon is missing, and 200 only once encoding starts.
            status = 503;
            if (Player.m_localPlayer == null || ObjectDB.instance == null)
                return null;
            status = 404;
            ItemDrop drop = ItemDropOf(item);
            if (drop == null || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0)
                return null;
            Sprite icon = drop.m_itemData.GetIcon();
            if (icon == null || icon.texture == null)
                return null;

            Texture2D atlas = icon.texture;
            Rect rect = icon.textureRect;
            // The rect size is rounded and kept to at least 1 pixel, so a degenerate sprite still
            // gets a valid texture.
            int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D readback = null;
            try
            {
                // Scale and offset are the rect expressed as fractions of the atlas; for example,
                // a 64x64 rect at (128, 0) in a 1024x512 atlas gives scale (0.0625, 0.125) and
                // offset (0.125, 0).
                Graphics.Blit(atlas, target,
                    new Vector2(rect.width / atlas.width, rect.height / atlas.height),
                    new Vector2(rect.x / atlas.width, rect.y / atlas.height));
                // ReadPixels reads from the active RenderTexture, so the target must be active
                // before the readback.
                RenderTexture.active = target;
                readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                status = 200;
                return ImageConversion.EncodeToPNG(readback);
            }
            finally
            {
                // Whether the method returns or throws, the previous active target is restored,
                // the temporary texture is released and the readback texture is destroyed.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                if (readback != null)
                    UnityEngine.Object.Destroy(readback);
            }
        }

        // The valid containers within reach the player may open, nearest first; with `holding`
        // set, only those that hold some of that prefab.
        internal static List<Container> Sources(Player p, string holding)
        {
            Vector3 origin = p.transform.position;
            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            var found = new List<KeyValuePair<float, Container>>();
            // Every loaded container is scanned on each call, and nothing is cached between
            // requests.
            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                ZNetView view = Containers.NetView(container);
                // Containers without a valid network view or without an inventory are skipped.
                if (view == null || !view.IsValid() || container.GetInventory() == null) continue;
                float distance = Vector3.Distance(origin, container.transform.position);
                if (distance > Reach || !Containers.HasAccess(container, playerId)) continue;
                // With holding set, a container counts only if it has at least one of that prefab.
                if (holding != null && CountOf(container.GetInventory(), holding) <= 0) continue;
                found.Add(new KeyValuePair<float, Container>(distance, container));
            }
            // Sorting by the recorded distance puts the nearest container first.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            var result = new List<Container>(found.Count);
            foreach (KeyValuePair<float, Container> pair in found)
                result.Add(pair.Value);
            return result;
        }

        internal static int CountOf(Inventory inv, string prefab)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Items are matched by exact prefab name, and their stack sizes are summed, so an
                // inventory with stacks of 20 and 7 counts 27.
                if (Containers.ItemPrefab(item) == prefab)
                    count += item.m_stack;
            }
            return count;
        }

        internal static ItemDrop ItemDropOf(string prefab)
        {
            // The result is null when ObjectDB is missing, the prefab is unknown or the prefab has
            // no ItemDrop.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        internal static string Localize(string token)
        {
            Localization loc = Localization.instance;
            // Without a Localization instance, the token is returned unchanged.
            return loc == null ? token : loc.Localize(token);
        }
    }
}
