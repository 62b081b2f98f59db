/*
 * Builds a JSON list of the inventory items that use durability, each with its drain per use and
 * its remaining uses for attack, secondary and place. Read picks the uses by the kind of item: an
 * item with build pieces gets only a place use, taken from the game's GetPlaceDurability through
 * reflection, and any other item gets its primary and secondary attacks through AttackUse. UseJson
 * turns each use into JSON. Through its ref arguments it also keeps the single lowest remaining
 * count across every tool and use, for the lowest summary.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace ValheimMCP
{
    // Durability of every tool in the inventory (motive: a screen reader cannot see the small bar on each tool's
    // icon): what one use drains, computed from the engine's own values, and how many uses are left:
    //   - a swing: Game.m_durabilityRate * item.m_shared.m_useDurabilityDrain;
    //   - an area attack: one full point per swing, times the rate;
    //   - a shot: the same drain per shot fired, hit or miss;
    //   - placing: the build piece's own cost (Player.GetPlaceDurability);
    //   - constant drain: item.m_shared.m_durabilityDrain per second while equipped.
    internal static class ToolState
    {
        /// <summary>
        /// Looked up once. If the method cannot be found this stays null, and placing then reports
        /// no use.
        /// </summary>
        private static readonly MethodInfo PlayerGetPlaceDurability =
            AccessTools.Method(typeof(Player), "GetPlaceDurability");

        public static string Read(Dictionary<string, object> args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return Json.Error("not in game");

            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"tools\":[");
            bool first = true;
            string lowestPrefab = null, lowestKind = null;
            // -1 means no use with a positive drain has been seen yet; any real count is 0 or
            // more.
            int lowestLeft = -1;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                ItemDrop.ItemData.SharedData s = item.m_shared;
                // Items that do not use durability are skipped outright.
                if (!s.m_useDurability)
                    continue;

                Use primary = null, secondary = null, place = null;
                // Having build pieces decides the kind: such an item is never checked for attacks.
                if (s.m_buildPieces != null)
                    place = PlaceUse(player, item);
                else
                {
                    if (item.HavePrimaryAttack())
                        primary = AttackUse(item, s.m_attack);
                    if (item.HaveSecondaryAttack())
                        secondary = AttackUse(item, s.m_secondaryAttack);
                }
                // An item with no defined use (a shield: no attack of its own) would only be noise.
                if (primary == null && secondary == null && place == null)
                    continue;

                string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                // Durability can be zero or below; broken is derived from it, and UseJson treats
                // anything below zero as zero before dividing.
                float durability = item.m_durability;

                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"item\":").Append(Json.Str(Localize(s.m_name)))
                    .Append(",\"prefab\":").Append(Json.Str(prefab))
                    .Append(",\"equipped\":").Append(item.m_equipped ? "true" : "false")
                    .Append(",\"durability\":").Append(Containers.N(durability))
                    .Append(",\"maxDurability\":").Append(Containers.N(item.GetMaxDurability()))
                    .Append(",\"broken\":").Append(durability <= 0 ? "true" : "false")
                    .Append(",\"uses\":{\"attack\":").Append(UseJson(primary, durability, prefab, "attack", ref lowestPrefab, ref lowestKind, ref lowestLeft))
                    .Append(",\"secondary\":").Append(UseJson(secondary, durability, prefab, "secondary", ref lowestPrefab, ref lowestKind, ref lowestLeft))
                    .Append(",\"place\":").Append(UseJson(place, durability, prefab, "place", ref lowestPrefab, ref lowestKind, ref lowestLeft))
                    .Append("}}");
            }
            sb.Append("],\"lowest\":");
            if (lowestLeft < 0)
                sb.Append("null");
            else
                sb.Append("{\"prefab\":").Append(Json.Str(lowestPrefab))
                    .Append(",\"kind\":").Append(Json.Str(lowestKind))
                    .Append(",\"left\":").Append(Containers.N(lowestLeft)).Append('}');
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// PerUse is the durability lost per use after the global rate is applied; Note says when
        /// that drain happens.
        /// </summary>
        private sealed class Use { public float PerUse; public string Note; }

        private static Use AttackUse(ItemDrop.ItemData item, Attack a)
        {
            if (a == null)
                return null;
            // Every durability figure here is multiplied by this global rate, so all the per-use
            // values scale with it.
            float rate = Game.m_durabilityRate;
            float drain = item.m_shared.m_useDurabilityDrain;
            Use u;
            switch (a.m_attackType)
            {
                case Attack.AttackType.Horizontal:
                case Attack.AttackType.Vertical:
                    u = new Use { PerUse = drain * rate,
                        Note = HitNote("swing", a) };
                    break;
                case Attack.AttackType.Area:
                    // Area attacks use a flat 1 before the rate, not the item's own drain.
                    u = new Use { PerUse = 1f * rate,
                        Note = HitNote("area attack", a) };
                    break;
                case Attack.AttackType.Projectile:
                    u = new Use { PerUse = drain * rate,
                        Note = "drained per shot fired, hit or miss" };
                    break;
                case Attack.AttackType.None:
                    u = new Use { PerUse = drain * rate,
                        Note = null };
                    break;
                // Any other attack type gets zero drain, so its left is reported as null and no
                // division by zero happens.
                default:
                    u = new Use { PerUse = 0, Note = "the engine drains no durability for this attack type (" + a.m_attackType + ")" };
                    break;
            }
            // Time drain is added for every attack type, including the zero-drain default.
            u.Note = WithTimeDrain(item, u.Note);
            return u;
        }

        private static Use PlaceUse(Player p, ItemDrop.ItemData item)
        {
            object o = PlayerGetPlaceDurability != null ? PlayerGetPlaceDurability.Invoke(p, new object[] { item }) : null;
            // A missing method or a result that is not a float gives no place use, and an item
            // with no other use is then left out of the list.
            if (!(o is float per))
                return null;
            return new Use
            {
                PerUse = per * Game.m_durabilityRate,
                Note = WithTimeDrain(item, "drained per piece placed and per piece removed with the Remove button (middle click), only when it succeeds; "
                    + "removing with the tool's remove piece selected drains nothing; a repair drains "
                    + Containers.N(item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate))
            };
        }

        private static string HitNote(string what, Attack a)
        {
            // m_hitTerrain changes only the wording; the drain per use is the same either way.
            return a.m_hitTerrain
                ? "drained only when the " + what + " hits something (terrain, rock, tree, piece or creature); a miss costs nothing"
                : "drained only when the " + what + " hits something other than terrain (this attack does not hit terrain); a miss costs nothing";
        }

        // A tool whose m_shared.m_durabilityDrain is above zero also loses durability over time while equipped.
        private static string WithTimeDrain(ItemDrop.ItemData item, string note)
        {
            if (item.m_shared.m_durabilityDrain <= 0f)
                return note;
            string t = "also drains " + Containers.N(item.m_shared.m_durabilityDrain * Game.m_durabilityRate)
                + " per second while equipped";
            // With no other note (the None attack type) the time-drain text stands alone.
            return note != null ? note + "; " + t : t;
        }

        private static string UseJson(Use use, float durability, string prefab, string kind,
            ref string lowPrefab, ref string lowKind, ref int lowLeft)
        {
            if (use == null)
                return "null";
            string left;
            if (use.PerUse > 0)
            {
                // Only whole uses count. Durability 50 with PerUse 0.5 gives 100, 50 with 3 gives
                // 16, and a negative durability counts as 0 and gives 0.
                int usesLeft = UnityEngine.Mathf.FloorToInt(UnityEngine.Mathf.Max(0, durability) / use.PerUse);
                left = Containers.N(usesLeft);
                if (lowLeft < 0 || usesLeft < lowLeft)
                {
                    lowLeft = usesLeft;
                    lowPrefab = prefab;
                    lowKind = kind;
                }
            }
            else
                left = "null";
            return "{\"perUse\":" + Containers.N(use.PerUse) + ",\"left\":" + left
                + ",\"note\":" + Json.Str(use.Note) + "}";
        }

        private static string Localize(string token)
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
    }
}
