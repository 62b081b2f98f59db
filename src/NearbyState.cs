/*
 * Builds JSON fragments that describe one game object for an automation interface: a trimmed hover
 * string, a piece-health field and a station object. Station checks components in a fixed order
 * (crafting, smelter, fermenter, beehive, cooking, fire, portal) and emits only the first match.
 * It reads persisted values from the supplied ZDO and configuration from the component itself.
 * Private game methods are resolved once into static fields and called with null-conditional
 * Invoke, so a missing method turns the affected values into JSON null instead of throwing. The
 * health and station fragments begin with a comma so they can follow an existing field in an
 * enclosing object.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimMCP
{
    // Per-object detail: an interaction description, piece health and the live state of the interactive
    // ones (crafting station, smelter, fermenter, beehive, cooking station, campfire, portal), read from the object's ZDO and components.
    internal static class NearbyState
    {
        private const int MaxHoverLength = 300; // per object, so a scan of many things stays bounded

        /// <summary>
        /// Looks on the object first and then in its children. It returns null when there is no
        /// Hoverable, when the getter throws, or when the text is empty. Tags are stripped before
        /// measuring, so a 450-character hover becomes its first 300 characters.
        /// </summary>
        public static string Hover(GameObject go)
        {
            var h = go.GetComponent<Hoverable>() ?? go.GetComponentInChildren<Hoverable>();
            if (h == null) return null;
            string t;
            try { t = h.GetHoverText(); } catch (System.Exception) { return null; }
            if (string.IsNullOrEmpty(t)) return null;
            t = Containers.RichTextTag.Replace(t, "").Trim(); // strip the <color>/<size>/<i> markup the game colors hover flavor with
            return t.Length <= MaxHoverLength ? t : t.Substring(0, MaxHoverLength);
        }

        /// <summary>
        /// Only pieces with a WearNTear component produce output; anything else gets an empty
        /// string, which adds nothing to the caller's JSON.
        /// </summary>
        public static string PieceHealth(GameObject go)
        {
            var wnt = go.GetComponent<WearNTear>();
            return wnt == null ? "" : ",\"healthRatio\":" + Containers.N(wnt.GetHealthPercentage());
        }

        /// <summary>
        /// Returns an empty string when no known component is present, otherwise
        /// ",\"station\":{...}". Every branch except crafting reads from z, so z must be non-null
        /// for those objects.
        /// </summary>
        public static string Station(GameObject go, ZDO z)
        {
            var sb = new StringBuilder();
            var crafting = go.GetComponent<CraftingStation>();
            if (crafting != null)
            {
                var player = Player.m_localPlayer;
                string reason = null;
                // With no local player, usable is written as JSON null rather than false and
                // reason stays null, so "unknown" is kept apart from "not usable".
                bool usable = player != null && RepairStatus.Usable(crafting, player, out reason);
                sb.Append("{\"type\":\"crafting\",\"name\":").Append(Json.Str(RepairStatus.StationName(crafting)))
                    .Append(",\"level\":").Append(Containers.N(crafting.GetLevel(true)))
                    .Append(",\"canRepair\":").Append(crafting.m_canRepair ? "true" : "false")
                    .Append(",\"usable\":").Append(player == null ? "null" : (usable ? "true" : "false"))
                    .Append(",\"reason\":").Append(Json.Str(reason))
                    .Append('}');
            }
            else
            {
                var smelter = go.GetComponent<Smelter>();
                if (smelter != null)
                {
                    // The count is read once and used both for the reported value and as the loop
                    // bound, so "queued" always equals the length of "queue".
                    int queued = z.GetInt(ZDOVars.s_queued, 0);
                    sb.Append("{\"type\":\"smelter\",\"queued\":").Append(Containers.N(queued))
                        .Append(",\"maxQueued\":").Append(Containers.N(smelter.m_maxOre))
                        .Append(",\"fuel\":").Append(Containers.N(z.GetFloat(ZDOVars.s_fuel, 0f))).Append(",\"maxFuel\":").Append(Containers.N(smelter.m_maxFuel))
                        .Append(",\"fuelItem\":").Append(Json.Str(smelter.m_fuelItem != null ? smelter.m_fuelItem.name : null))
                        .Append(",\"processed\":").Append(Containers.N(z.GetInt(ZDOVars.s_spawnAmount, 0)))
                        .Append(",\"processedItem\":").Append(Json.Str(NullIfEmpty(z.GetString(ZDOVars.s_spawnOre, ""))))
                        .Append(",\"queue\":[");
                    for (int i = 0; i < queued; i++) // queued items are stored in order as "item0..item{n-1}"
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(Json.Str(z.GetString("item" + i, "")));
                    }
                    sb.Append("],\"accepts\":[");
                    AppendNames(sb, smelter.m_conversion, c => c.m_from);
                    sb.Append("]}");
                }
                else
                {
                    var fermenter = go.GetComponent<Fermenter>();
                    if (fermenter != null)
                    {
                        // Status is the ToString of whatever GetStatus returns; if the lookup
                        // failed it is null and progress falls back to null. Progress is time
                        // divided by duration, clamped, so 1200 of 2400 gives 0.5 and an overrun
                        // gives 1.
                        string status = (FermenterStatus?.Invoke(fermenter, null))?.ToString();
                        double time = FermenterTime?.Invoke(fermenter, null) is double d ? d : double.NaN;
                        sb.Append("{\"type\":\"fermenter\",\"status\":").Append(Json.Str(status))
                            .Append(",\"content\":").Append(Json.Str(NullIfEmpty(FermenterContentName?.Invoke(fermenter, null) as string)))
                            .Append(",\"progress\":").Append(status == "Fermenting" && fermenter.m_fermentationDuration > 0f ? Containers.N(Mathf.Clamp01((float)(time / fermenter.m_fermentationDuration))) : "null")
                            .Append(",\"accepts\":[");
                        AppendNames(sb, fermenter.m_conversion, c => c.m_from);
                        sb.Append("]}");
                    }
                    else
                    {
                        var hive = go.GetComponent<Beehive>();
                        if (hive != null)
                        {
                            // If the reflected call is missing or returns anything but an int,
                            // honey is written as null while maxHoney is still reported.
                            sb.Append("{\"type\":\"beehive\",\"honey\":").Append(BeehiveHoney?.Invoke(hive, null) is int h ? Containers.N(h) : "null")
                                .Append(",\"maxHoney\":").Append(Containers.N(hive.m_maxHoney)).Append('}');
                        }
                        else
                        {
                            var cooking = go.GetComponent<CookingStation>();
                            if (cooking != null)
                            {
                                sb.Append("{\"type\":\"cooking\",\"slots\":[");
                                for (int i = 0; i < cooking.m_slots.Length; i++)
                                {
                                    if (i > 0) sb.Append(',');
                                    // Slot index at position 0 and four placeholders; reflection
                                    // writes out-parameters back into this array, and the item
                                    // name is read from position 1 and the status from position 3.
                                    // If the method was not found, the array is never filled, so
                                    // the slot reports null item and null status.
                                    var args = new object[] { i, null, null, null, null };
                                    CookingSlot?.Invoke(cooking, args);
                                    string item = args[1] as string;
                                    // Status is emitted only for occupied slots, so an empty slot
                                    // never reports a leftover state.
                                    sb.Append("{\"item\":").Append(Json.Str(NullIfEmpty(item))).Append(",\"status\":")
                                        .Append(string.IsNullOrEmpty(item) ? "null" : Json.Str(args[3]?.ToString())).Append('}');
                                }
                                sb.Append(']');
                                // Fuel fields are left out entirely, not written as null, for
                                // stations that do not burn fuel.
                                if (cooking.m_useFuel)
                                    sb.Append(",\"fuel\":").Append(Containers.N(z.GetFloat(ZDOVars.s_fuel, 0f))).Append(",\"maxFuel\":").Append(Containers.N(cooking.m_maxFuel))
                                        .Append(",\"fuelItem\":").Append(Json.Str(cooking.m_fuelItem != null ? cooking.m_fuelItem.name : null));
                                sb.Append(",\"accepts\":[");
                                AppendNames(sb, cooking.m_conversion, c => c.m_from);
                                sb.Append("]}");
                            }
                            else
                            {
                                var fire = go.GetComponent<Fireplace>();
                                if (fire != null) // campfires, bonfires, Hestia
                                    sb.Append("{\"type\":\"fire\",\"fuel\":").Append(fire.m_infiniteFuel ? "null" : Containers.N(z.GetFloat(ZDOVars.s_fuel, 0f)))
                                        .Append(",\"maxFuel\":").Append(Containers.N(fire.m_maxFuel))
                                        .Append(",\"infinite\":").Append(fire.m_infiniteFuel ? "true" : "false")
                                        .Append(",\"burning\":").Append(fire.IsBurning() ? "true" : "false")
                                        .Append(",\"fuelItem\":").Append(Json.Str(fire.m_fuelItem != null ? fire.m_fuelItem.name : null)).Append('}');
                                else
                                {
                                    var portal = go.GetComponent<TeleportWorld>();
                                    if (portal != null)
                                        sb.Append("{\"type\":\"portal\",\"tag\":").Append(Json.Str(portal.GetText()))
                                            .Append(",\"connected\":").Append(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None ? "true" : "false").Append('}');
                                }
                            }
                        }
                    }
                }
            }
            // The builder stays empty only when no branch matched, including an object with none
            // of the listed components.
            return sb.Length == 0 ? "" : ",\"station\":" + sb;
        }

        /// <summary>
        /// Writes the JSON-quoted prefab names of each entry's source item, with no brackets. Null
        /// entries and entries whose selector yields null are skipped, and commas go only between
        /// written names, so [A, null, B] gives "A","B".
        /// </summary>
        private static void AppendNames<T>(StringBuilder sb, List<T> list, System.Func<T, ItemDrop> from)
        {
            bool first = true;
            foreach (var item in list)
            {
                var drop = item == null ? null : from(item);
                if (drop == null) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Json.Str(drop.name));
            }
        }

        /// <summary>
        /// Turns ZDO string defaults of "" into null so they are reported the same way as truly
        /// absent values.
        /// </summary>
        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        // looked up by reflection; a failed lookup leaves the field null
        private static readonly MethodInfo FermenterStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
        /// <summary>
        /// These static readonly fields are filled once, when the class is first used, and are only
        /// read after that.
        /// </summary>
        private static readonly MethodInfo FermenterContentName = AccessTools.Method(typeof(Fermenter), "GetContentName");
        private static readonly MethodInfo FermenterTime = AccessTools.Method(typeof(Fermenter), "GetFermentationTime");
        private static readonly MethodInfo BeehiveHoney = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
        private static readonly MethodInfo CookingSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
    }
}
