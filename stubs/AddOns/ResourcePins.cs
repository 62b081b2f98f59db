// Stands in for the optional ResourcePins mod (not the real mod): a BepInEx plugin that finds the
// world's resources. Its ResourceApi has the method the plugin's PinResources binds by reflection:
// the unpicked pickables, trees and rocks loaded within a radius of a point, nearest first, as JSON.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ResourcePins
{
    [BepInPlugin("zenmeria.resourcepins", "ResourcePins", "1.0.0")]
    internal class ResourcePinsPlugin : BaseUnityPlugin
    {
    }

    public static class ResourceApi
    {
        // filter, when not empty, keeps the names that hold it, ignoring case.
        public static string Query(float x, float z, float radius, string filter)
        {
            var centre = new Vector3(x, 0f, z);
            var found = new List<KeyValuePair<float, string>>();
            void Add(Component c, string kind)
            {
                string name = Utils.GetPrefabName(c.gameObject);
                Vector3 p = c.transform.position;
                float d = Utils.DistanceXZ(centre, p);
                if (d > radius || (c is Pickable pk && pk.GetPicked()) || (filter.Length > 0 && name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0)) return;
                found.Add(new KeyValuePair<float, string>(d, "{\"name\":\"" + name + "\",\"kind\":\"" + kind + "\",\"x\":" + N(p.x)
                    + ",\"y\":" + N(p.y) + ",\"z\":" + N(p.z) + ",\"distance\":" + N(d) + "}"));
            }
            foreach (Pickable p in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)) Add(p, "pickable");
            foreach (TreeBase t in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)) Add(t, "tree");
            foreach (MineRock r in Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None)) Add(r, "rock");
            foreach (MineRock5 r in Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None)) Add(r, "rock");
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            var sb = new StringBuilder("{\"ok\":true,\"count\":").Append(found.Count).Append(",\"resources\":[");
            for (int i = 0; i < found.Count; i++) sb.Append(i > 0 ? "," : "").Append(found[i].Value);
            return sb.Append("]}").ToString();
        }

        private static string N(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
