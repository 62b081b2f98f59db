/*
 * Binds lazily to the RouteLines route API through reflection and turns its results into JSON
 * strings for the draw, clear and list tools. Each public entry calls Bind first. Bind stores the
 * four method handles in static fields only when all four resolve, so a failed lookup is retried
 * on the next call. Draw confirms storage by reading the list back, and both Draw and List format
 * route dictionaries through RouteJson.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimMCP
{
    // Optional bridge to the RouteLines mod, which draws the routes on the minimap; this mod only
    // asks for them. RouteLines is discovered at runtime and bound with reflection so this mod still
    // loads when it is absent — tools then answer with an error instead of the plugin failing to start.
    internal static class Routes
    {
        private const string RouteLinesGuid = "zenmeria.routelines";

        private const string NotInstalled =
            "the RouteLines mod (" + RouteLinesGuid + ") is not installed";

        /// <summary>
        /// Set together only by Bind, after all four resolve, so a non-null _list marks the bridge
        /// as bound.
        /// </summary>
        private static MethodInfo _draw, _clear, _clearAll, _list;

        public static string Draw(string name, float[] xz, string color, string label)
        {
            // Only Draw requires a local player and the minimap. Clear and List work whenever
            // RouteLines is bound.
            if (Player.m_localPlayer == null || Minimap.instance == null)
                return Json.Error("not_in_game");
            if (!Bind())
                return Json.Error(NotInstalled);

            // RouteLines returns an error message, or null on success; it is passed through verbatim.
            string err = (string)_draw.Invoke(null, new object[] { name, xz, color, label });
            if (err != null)
                return Json.Error(err);

            // A null result is not taken as proof on its own. The route is found again by exact,
            // case-sensitive name, and the first listed match wins.
            foreach (IDictionary<string, object> r in ListRaw())
                if ((string)r["name"] == name)
                    return "{\"ok\":true,\"route\":" + RouteJson(r) + "}";
            return Json.Error("route was not stored");
        }

        public static string Clear(string name)
        {
            if (!Bind())
                return Json.Error(NotInstalled);

            List<string> cleared = new List<string>();
            List<string> notFound = new List<string>();
            // A null name clears every route. The names returned by ClearAll become the cleared
            // list, and notFound stays empty.
            if (name == null)
            {
                cleared.AddRange((string[])_clearAll.Invoke(null, null));
            }
            else if ((bool)_clear.Invoke(null, new object[] { name }))
            {
                cleared.Add(name);
            }
            else
            {
                notFound.Add(name);
            }
            return "{\"ok\":true,\"cleared\":" + Json.Array(cleared) +
                ",\"notFound\":" + Json.Array(notFound) + "}";
        }

        public static string List()
        {
            if (!Bind())
                return Json.Error(NotInstalled);
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"routes\":[");
            bool first = true;
            foreach (IDictionary<string, object> r in ListRaw())
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(RouteJson(r));
            }
            return sb.Append("]}").ToString();
        }

        private static IEnumerable<IDictionary<string, object>> ListRaw()
        {
            // Casts happen lazily as the caller enumerates, so an entry that is not a string-keyed
            // dictionary throws InvalidCastException mid-loop.
            foreach (object o in (IEnumerable)_list.Invoke(null, null))
                yield return (IDictionary<string, object>)o;
        }

        private static string RouteJson(IDictionary<string, object> r)
        {
            return "{\"name\":" + Json.Str((string)r["name"]) +
                ",\"color\":" + Json.Str((string)r["color"]) +
                ",\"label\":" + Json.Str((string)r["label"]) +
                ",\"points\":" + ((int)r["points"]).ToString(CultureInfo.InvariantCulture) +
                ",\"length\":" + N(r["length"]) +
                ",\"start\":{\"x\":" + N(r["startX"]) + ",\"z\":" + N(r["startZ"]) + "}" +
                ",\"end\":{\"x\":" + N(r["endX"]) + ",\"z\":" + N(r["endZ"]) + "}}";
        }

        private static string N(object v)
        {
            // The value must be a boxed float, or unboxing throws. The output has up to three
            // decimals with trailing zeros dropped, and always uses '.' as the decimal point:
            // 12.5f gives "12.5" and 3.14159f gives "3.142".
            return ((float)v).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool Bind()
        {
            if (_list != null)
                return true;

            BepInEx.PluginInfo info;
            // A registered plugin without a live instance counts as absent, so the tools report
            // NotInstalled.
            if (!Chainloader.PluginInfos.TryGetValue(RouteLinesGuid, out info) || info.Instance == null)
                return false;

            Type api = info.Instance.GetType().Assembly.GetType("RouteLines.RouteApi");
            if (api == null)
                return false;

            // The lookups require these exact parameter types. Any other signature leaves the
            // result null and leads to the mismatch warning below.
            MethodInfo draw = api.GetMethod("Draw", new Type[] { typeof(string), typeof(float[]), typeof(string), typeof(string) });
            MethodInfo clear = api.GetMethod("Clear", new Type[] { typeof(string) });
            MethodInfo clearAll = api.GetMethod("ClearAll", Type.EmptyTypes);
            MethodInfo list = api.GetMethod("List", Type.EmptyTypes);

            // Nothing is cached on failure, so every later tool call repeats the lookup and logs
            // this warning again.
            if (draw == null || clear == null || clearAll == null || list == null)
            {
                Plugin.Log.LogWarning("RouteLines is loaded but its RouteApi does not match; route tools are off.");
                return false;
            }

            _draw = draw;
            _clear = clear;
            _clearAll = clearAll;
            _list = list;
            return true;
        }
    }
}
