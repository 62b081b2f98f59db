/*
 * Drops part of an inventory stack at a ground point or in front of a loaded creature and answers
 * in JSON. DropItem resolves the item, and the creature if one is given. It works out the spot and
 * grounds it with GroundY. Then it arms the PreciseDrop spot through methods that Bind finds by
 * reflection and caches, and only after that asks the game to drop. Success is checked by
 * recounting the inventory. For a creature the reply also tells whether it eats that item and is
 * hungry.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimMCP
{
    internal static class Drop
    {
        // Drops are placed through the PreciseDrop mod: ArmAt names the spot before the game
        // drops the item, and Disarm clears it again when the drop fails.

        private const string PreciseDropGuid = "zenmeria.precisedrop";
        private const string NotInstalled = "the PreciseDrop mod (zenmeria.precisedrop) is not installed";

        // A fed creature gets this fraction of its reach, between its head and the player.
        private const float FeedRangeFraction = 0.6f;
        private const float DefaultConsumeRange = 2f;

        /// <summary>
        /// Set together by Bind, and only on success, so a failed lookup is retried on the next
        /// call.
        /// </summary>
        private static MethodInfo _armAt;
        private static MethodInfo _disarm;

        /// <summary>Takes 'amount' of an item out of the inventory and drops it on the ground, or,
        /// with 'target', in front of a creature.</summary>
        public static string DropItem(string query, int amount, float x, float z, string targetId)
        {
            // There is no local player outside a running game, so every later step needs this.
            Player p = Player.m_localPlayer;
            if (p == null) return Json.Error("not_in_game");
            if (!Bind()) return Json.Error(NotInstalled);

            Inventory inv = p.GetInventory();
            ItemDrop.ItemData item = null;
            // Takes the first inventory item the query matches, in inventory order.
            foreach (ItemDrop.ItemData it in inv.GetAllItems()) { if (Consume.Matches(it, query)) { item = it; break; } }
            if (item == null) return Json.Error("no item matching '" + query + "' in the inventory");

            // Quest items stay put.
            if (item.m_shared.m_questItem) return Json.Error(Consume.PrefabName(item) + " cannot be dropped");

            // Caps the request at the stack size: asking for 50 from a stack of 20 drops 20.
            int want = Mathf.Min(amount, item.m_stack);

            Character target = null;
            float groundHint = p.transform.position.y;
            if (targetId != null)
            {
                string err = FindCreature(targetId, out target);
                if (err != null) return Json.Error(err);

                // In front of its head, between it and the player, within its own feeding reach.
                Vector3 tp = target.transform.position;
                // Example: reach 2 puts the item 2 × 0.6 = 1.2 units from the creature. With the
                // creature at (0,0) and the player at (10,0), the spot is (1.2,0).
                float consumeRange = target.GetComponent<MonsterAI>()?.m_consumeRange ?? DefaultConsumeRange;
                Vector3 toPlayer = p.transform.position - tp;
                toPlayer.y = 0f;
                // When the player stands on the creature's spot there is no direction to use, so
                // world forward stands in rather than normalizing a zero vector.
                Vector3 dir = toPlayer.sqrMagnitude > 0.0001f ? toPlayer.normalized : Vector3.forward;
                x = tp.x + dir.x * consumeRange * FeedRangeFraction;
                z = tp.z + dir.z * consumeRange * FeedRangeFraction;
                // The ground search then starts from the creature's height instead of the
                // player's.
                groundHint = tp.y;
            }
            else if (float.IsNaN(x) || float.IsNaN(z))
            {
                return Json.Error("drop_item needs x and z, or a target id");
            }

            // Given x and z are used as they are; only the height is looked up.
            Vector3 at = new Vector3(x, GroundY(x, z, groundHint), z);
            // A non-null string from ArmAt is its refusal, passed back as the error.
            string arm = (string)_armAt.Invoke(null, new object[] { at.x, at.y, at.z });
            if (arm != null) return Json.Error(arm);

            int before = inv.CountItems(item.m_shared.m_name);
            bool dropped = p.DropItem(inv, item, want);
            // Success needs both the game's answer and a real drop in the count of that item name.
            // Otherwise the armed spot is cleared so it cannot apply to a later drop.
            if (!dropped || inv.CountItems(item.m_shared.m_name) >= before)
            {
                _disarm.Invoke(null, null);
                return Json.Error("the game did not drop " + Consume.PrefabName(item));
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"dropped\":").Append(Json.Str(Consume.PrefabName(item)))
              .Append(",\"amount\":").Append(want.ToString(CultureInfo.InvariantCulture))
              .Append(",\"position\":{\"x\":").Append(N(at.x))
              .Append(",\"y\":").Append(N(at.y))
              .Append(",\"z\":").Append(N(at.z)).Append('}');
            if (target != null) sb.Append(",\"target\":").Append(TargetJson(target, item));
            return sb.Append('}').ToString();
        }

        /// <summary>Who will eat the item you drop for them, and how hungry they are.</summary>
        private static string TargetJson(Character c, ItemDrop.ItemData item)
        {
            MonsterAI mai = c.GetComponent<MonsterAI>();
            bool likes = false;
            // Compares shared item names, so any prefab with the same display name counts as food.
            if (mai != null && mai.m_consumeItems != null)
                foreach (ItemDrop d in mai.m_consumeItems)
                    if (d.m_itemData.m_shared.m_name == item.m_shared.m_name) likes = true;

            // Only tameables have a hunger state.
            Tameable tame = c.GetComponent<Tameable>();
            // Null when the creature is not tameable.
            bool? hungry = tame != null ? tame.IsHungry() : (bool?)null;

            return "{\"id\":" + Json.Str(c.GetZDOID().ToString())
                 + ",\"name\":" + Json.Str(Utils.GetPrefabName(c.gameObject))
                 + ",\"eatsItem\":" + (likes ? "true" : "false")
                 + ",\"hungry\":" + (hungry.HasValue ? (hungry.Value ? "true" : "false") : "null")
                 + ",\"willEat\":" + (likes && hungry != false ? "true" : "false") + "}";
        }

        /// <summary>
        /// Returns an error message, or null with c set to the loaded creature.
        /// </summary>
        private static string FindCreature(string id, out Character c)
        {
            c = null;
            string[] parts = id.Split(':');
            long userID; uint zid;
            // Example: "123:456" gives userID 123 and id 456. NumberStyles.None rejects a sign or
            // spaces in the second part.
            if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out userID)
                || !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out zid))
                return "target must look like '<userID>:<id>', as in get_nearby";
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(userID, zid)) : null;
            // Only objects that currently exist in the scene and carry a Character are found.
            c = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo)?.GetComponent<Character>() : null;
            return c == null ? "no creature with that id loaded" : null;
        }

        /// <summary>Where the ground is at this point: a short ray down from just above refY,
        /// else the terrain height, else refY itself.</summary>
        private static float GroundY(float x, float z, float refY)
        {
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // Casts from 3 units above refY down to 7 below it, ignoring triggers. The 0.1 lift
            // keeps the item off the surface.
            if (Physics.Raycast(new Vector3(x, refY + 3f, z), Vector3.down, out RaycastHit hit, 10f,
                    mask, QueryTriggerInteraction.Ignore))
                return hit.point.y + 0.1f;
            if (!ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float g))
                return refY;
            return g + 0.1f;
        }

        /// <summary>
        /// Up to three decimals with a dot in any locale: 1.23456 gives "1.235", 2 gives "2".
        /// </summary>
        private static string N(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>Looks PreciseDrop up at run time, so there is no compile-time dependency.</summary>
        private static bool Bind()
        {
            if (_armAt != null) return true;
            if (!Chainloader.PluginInfos.TryGetValue(PreciseDropGuid, out BepInEx.PluginInfo info)
                || info.Instance == null) return false;
            Type api = info.Instance.GetType().Assembly.GetType("PreciseDrop.DropApi");
            MethodInfo arm = api?.GetMethod("ArmAt", new[] { typeof(float), typeof(float), typeof(float) });
            MethodInfo dis = api?.GetMethod("Disarm", Type.EmptyTypes);
            if (arm == null || dis == null)
            {
                Plugin.Log.LogWarning("PreciseDrop is loaded but its DropApi does not match; drop_item is off.");
                return false;
            }
            _armAt = arm; _disarm = dis;
            return true;
        }
    }
}
