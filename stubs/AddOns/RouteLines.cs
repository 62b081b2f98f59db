// Stands in for the optional RouteLines mod (not the real mod): a BepInEx plugin that keeps named
// routes for the map. Its RouteApi has the methods the plugin's Routes bridge binds by reflection;
// routes are stored, listed with their length, start and end, and cleared. Nothing is drawn.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace RouteLines
{
    [BepInPlugin("zenmeria.routelines", "RouteLines", "1.0.0")]
    internal class RouteLinesPlugin : BaseUnityPlugin
    {
        // A game starts with no routes.
        private void Awake()
        {
            RouteApi.ClearAll();
        }
    }

    public static class RouteApi
    {
        private sealed class Route
        {
            public string Name, Color, Label;
            public float[] Xz;
        }

        // In drawing order; a route drawn again under its name replaces the old one in place.
        private static readonly List<Route> s_routes = new List<Route>();

        // null when stored, else why not. xz holds x0, z0, x1, z1, ...
        public static string Draw(string name, float[] xz, string color, string label)
        {
            if (string.IsNullOrEmpty(name)) return "a route needs a name";
            if (xz == null || xz.Length < 4 || xz.Length % 2 != 0) return "a route needs at least two points";
            var route = new Route { Name = name, Color = color, Label = label, Xz = (float[])xz.Clone() };
            int at = s_routes.FindIndex(r => r.Name == name);
            if (at >= 0) s_routes[at] = route;
            else s_routes.Add(route);
            return null;
        }

        public static bool Clear(string name)
        {
            return s_routes.RemoveAll(r => r.Name == name) > 0;
        }

        // The names of the routes cleared.
        public static string[] ClearAll()
        {
            string[] names = s_routes.ConvertAll(r => r.Name).ToArray();
            s_routes.Clear();
            return names;
        }

        public static List<Dictionary<string, object>> List()
        {
            var list = new List<Dictionary<string, object>>();
            foreach (Route r in s_routes)
            {
                float length = 0f;
                for (int i = 2; i < r.Xz.Length; i += 2)
                    length += Vector3.Distance(new Vector3(r.Xz[i - 2], 0f, r.Xz[i - 1]), new Vector3(r.Xz[i], 0f, r.Xz[i + 1]));
                int n = r.Xz.Length;
                list.Add(new Dictionary<string, object>
                {
                    { "name", r.Name }, { "color", r.Color }, { "label", r.Label }, { "points", n / 2 }, { "length", length },
                    { "startX", r.Xz[0] }, { "startZ", r.Xz[1] }, { "endX", r.Xz[n - 2] }, { "endZ", r.Xz[n - 1] },
                });
            }
            return list;
        }
    }
}
