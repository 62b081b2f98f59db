/*
 * Builds a JSON report on the local player's worn items for the assistant. For each item it says
 * whether repair is allowed, which station type the item's recipe ties it to, and which loaded
 * station of that type is within use range ("here") or within NearestRange ("nearest"). Read
 * gathers the worn list and one snapshot of stations from LoadedStations, then AppendItem writes
 * one object per item. AppendItem uses Matches to filter stations, LevelOk to test their level and
 * Better to rank them. Usable and StationName turn a station's refusal and its name into the
 * game's own localized text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    // Read-only: how each worn item could be repaired, rebuilt from the item's
    // recipe and the loaded crafting stations.
    internal static class RepairStatus
    {
        /// <summary>
        /// Radius for the "nearest" candidate, compared with Vector3.Distance from the player; a
        /// matching station farther away is never reported as nearest.
        /// </summary>
        public const float NearestRange = 300f;
        /// <summary>
        /// Cap applied in LevelOk before the level is compared with the recipe's minimum.
        /// </summary>
        private const int MaxStationLevel = 4;

        // The two statics are declared non-public, so AccessTools turns a typo
        // into the same controlled text as absence.
        private static readonly FieldInfo AllStations =
            AccessTools.Field(typeof(CraftingStation), "m_allStations");
        /// <summary>
        /// Read per station in Usable; a null FieldInfo makes the fire check count as no fire.
        /// </summary>
        private static readonly FieldInfo HaveFire =
            AccessTools.Field(typeof(CraftingStation), "m_haveFire");

        /// <summary>
        /// Returns not_in_game before touching the inventory when there is no local player or no
        /// ObjectDB, since AppendItem needs ObjectDB for recipes. The station list is taken once
        /// and shared by every item, so all items are judged against the same snapshot. The args
        /// dictionary is not read.
        /// </summary>
        public static string Read(Dictionary<string, object> args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null)
                return Json.Error("not_in_game");

            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            player.GetInventory().GetWornItems(worn);

            List<CraftingStation> stations = LoadedStations();

            StringBuilder sb = new StringBuilder();
            // worn is the item count, so an empty list gives "worn":0 and "items":[].
            sb.Append("{\"ok\":true,\"worn\":").Append(Containers.N(worn.Count)).Append(",\"items\":[");
            for (int i = 0; i < worn.Count; i++)
            {
                if (i > 0) sb.Append(',');
                AppendItem(sb, worn[i], player, stations);
            }
            return sb.Append("]}").ToString();
        }

        private static void AppendItem(StringBuilder sb, ItemDrop.ItemData item,
            Player p, List<CraftingStation> stations)
        {
            sb.Append("{\"item\":").Append(Json.Str(Name(item.m_shared.m_name)))
              .Append(",\"prefab\":").Append(Json.Str(Consume.PrefabName(item)))
              .Append(",\"durability\":").Append(Containers.N(item.m_durability))
              .Append(",\"maxDurability\":").Append(Containers.N(item.GetMaxDurability()));

            // deny stays null only when the item may be repaired, has a recipe and the recipe
            // names a station; the first failing check sets the reason and skips the later ones.
            string deny = null;
            CraftingStation required = null;
            Recipe recipe = null;

            if (!item.m_shared.m_canBeReparied)
                deny = "the item cannot be repaired (m_canBeReparied is false)";
            else
            {
                recipe = ObjectDB.instance.GetRecipe(item);
                if (recipe == null)
                    deny = "the item has no recipe, so no station is tied to it";
                else
                {
                    // The repair station wins over the crafting station here, but required is only
                    // reported; Matches accepts either name.
                    required = recipe.m_repairStation != null
                        ? recipe.m_repairStation : recipe.m_craftingStation;
                    if (required == null)
                        deny = "the item's recipe names no crafting or repair station";
                }
            }

            if (deny != null)
            {
                // The denied branch closes the item object itself and returns, so the station scan
                // and the closing brace at the end are skipped.
                sb.Append(",\"repairable\":false,\"reason\":").Append(Json.Str(deny))
                  .Append(",\"station\":null,\"minLevel\":null,\"here\":null,\"nearest\":null}");
                return;
            }

            Vector3 pos = p.transform.position;
            CraftingStation here = null, near = null;
            // The starting values of bestD, nearD, hereOk and nearOk are never compared, because
            // Better takes the first candidate whenever here or near is still null.
            float bestD = float.MaxValue, nearD = float.MaxValue;
            bool hereOk = false, nearOk = false;

            foreach (CraftingStation st in stations)
            {
                if (!Matches(st, recipe, item)) continue;

                // Distance and level are measured once and reused for both slots, so one station
                // can become both here and near.
                float d = Vector3.Distance(st.transform.position, pos);
                bool ok = LevelOk(st.GetLevel(true), recipe);
                // Ranked by level rather than distance: a level-1 stone cutter
                // 2 m away would otherwise hide the level-2 forge 10 m away,
                // which is the one the agent can act on.
                if (st.InUseDistance(p) && Better(ok, d, hereOk, bestD, here != null))
                    { here = st; bestD = d; hereOk = ok; }
                // Near uses only distance and ranking, not InUseDistance, so it can name a station
                // the player still has to walk to.
                if (d <= NearestRange && Better(ok, d, nearOk, nearD, near != null))
                    { near = st; nearD = d; nearOk = ok; }
            }

            sb.Append(",\"repairable\":true,\"reason\":null,")
              .Append("\"station\":{\"prefab\":").Append(Json.Str(Prefab(required)))
              .Append(",\"name\":").Append(Json.Str(StationName(required))).Append("},")
              .Append("\"minLevel\":").Append(Containers.N(recipe.m_minStationLevel)).Append(',');

            if (here == null)
                sb.Append("\"here\":null");
            else
            {
                // Level and levelOk are recomputed for the chosen station; usable runs the game's
                // CheckUsable, and the refusal reason Usable recovers is dropped here.
                int lvl = here.GetLevel(true);
                sb.Append("\"here\":{\"id\":").Append(Json.Str(Interaction.IdOf(here.gameObject)))
                  .Append(",\"level\":").Append(Containers.N(lvl))
                  .Append(",\"levelOk\":").Append(LevelOk(lvl, recipe) ? "true" : "false")
                  .Append(",\"usable\":").Append(Usable(here, p, out _) ? "true" : "false").Append('}');
            }
            sb.Append(',');

            if (near == null)
                sb.Append("\"nearest\":null");
            else
            {
                int lvl = near.GetLevel(true);
                Vector3 sp = near.transform.position;
                // nearest adds name and position so the assistant can go there; distance is the
                // value saved when the station was chosen.
                sb.Append("\"nearest\":{\"id\":").Append(Json.Str(Interaction.IdOf(near.gameObject)))
                  .Append(",\"name\":").Append(Json.Str(StationName(near)))
                  .Append(",\"level\":").Append(Containers.N(lvl))
                  .Append(",\"levelOk\":").Append(LevelOk(lvl, recipe) ? "true" : "false")
                  .Append(",\"position\":{\"x\":").Append(Containers.N(sp.x))
                  .Append(",\"y\":").Append(Containers.N(sp.y))
                  .Append(",\"z\":").Append(Containers.N(sp.z))
                  .Append("},\"distance\":").Append(Containers.N(nearD)).Append('}');
            }
            sb.Append('}');
        }

        /// <summary>
        /// The first candidate always wins; with equal level-ok the closer one wins and a tie keeps
        /// the earlier one; otherwise the level-ok one wins. Example: the best is not ok at 2 and
        /// the candidate is ok at 10, so ok is true and the candidate replaces it; swapped, the
        /// result is false.
        /// </summary>
        private static bool Better(bool ok, float d, bool bestOk, float bestD, bool haveBest)
        {
            if (!haveBest) return true;
            return ok == bestOk ? d < bestD : ok;
        }

        // A station serves when it can repair and is either one the recipe
        // names or the item comes from a lower world level.
        private static bool Matches(CraftingStation st, Recipe recipe, ItemDrop.ItemData item)
        {
            // Stations that cannot repair never match, whatever their name.
            if (!st.m_canRepair) return false;
            if (recipe.m_repairStation != null && recipe.m_repairStation.m_name == st.m_name)
                return true;
            if (recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == st.m_name)
                return true;
            // When neither name matches, any repair-capable station is accepted if the item's
            // world level is below the game's.
            return item.m_worldLevel < Game.m_worldLevel;
        }

        // Levels above the maximum count as the maximum.
        private static bool LevelOk(int level, Recipe recipe)
        {
            // Example: level 6 counts as 4 and meets minimum 4; level 2 fails minimum 3.
            return Mathf.Min(level, MaxStationLevel) >= recipe.m_minStationLevel;
        }

        // m_allStations is declared non-public; destroyed entries are skipped,
        // and an empty or missing registry is an answer rather than an error.
        internal static List<CraftingStation> LoadedStations()
        {
            var list = new List<CraftingStation>();
            // A missing field gives a null FieldInfo, and a value of another type gives null
            // through the as cast; both fall through to an empty list. The list returned is new,
            // not the game's own.
            IEnumerable<CraftingStation> all = AllStations?.GetValue(null) as List<CraftingStation>;
            if (all != null)
                foreach (CraftingStation st in all)
                    if (st != null) list.Add(st);
            return list;
        }

        // When CheckUsable refuses, recover the game's reason: roof, exposure,
        // then fire. The result says whether it succeeds and, when it does not, why.
        internal static bool Usable(CraftingStation st, Player p, out string reason)
        {
            reason = null;
            // When the game accepts the station, reason stays null.
            if (st.CheckUsable(p, false)) return true;

            // The roof test is skipped with the no-cost cheat on or when there is no roof check
            // point. Example: a point under a roof with cover 0.5 gives the exposed message.
            if (st.m_craftRequireRoof && !p.NoCostCheat() && st.m_roofCheckPoint != null)
            {
                Cover.GetCoverForPoint(st.m_roofCheckPoint.position, out float cover, out bool under);
                if (!under) { reason = Msg("$msg_stationneedroof"); return false; }
                if (cover < 0.7f) { reason = Msg("$msg_stationtooexposed"); return false; }
            }
            // A missing field or a null value counts as no fire. Returning false with reason still
            // null means the game refused for a cause not recovered here.
            if (st.m_craftRequireFire && !p.NoCostCheat() && !(bool)(HaveFire?.GetValue(st) ?? false))
                reason = Msg("$msg_needfire");
            return false;
        }

        // m_name is a localization key, not display text.
        internal static string StationName(CraftingStation st)
            => st == null ? null : Localization.instance == null ? st.m_name : Localization.instance.Localize(st.m_name);

        // The game's own messages rather than invented text, so they read
        // exactly as they would in-client.
        private static string Msg(string key)
            => Localization.instance == null ? key : Localization.instance.Localize(key);

        /// <summary>
        /// Strips the suffix Unity adds to instantiated objects, so a loaded station reports its
        /// prefab name.
        /// </summary>
        private static string Prefab(CraftingStation st)
            => st == null ? null : st.gameObject.name.Replace("(Clone)", "");

        /// <summary>
        /// Falls back to the raw key when localization is not loaded, as StationName and Msg do.
        /// </summary>
        private static string Name(string shared)
        {
            if (Localization.instance == null) return shared;
            return Localization.instance.Localize(shared);
        }
    }
}
