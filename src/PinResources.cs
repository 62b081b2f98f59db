/*
 * Answers nearby-resource lookups by handing them to another loaded plugin, whose query method is
 * found by reflection on first use and then cached. Query checks that a local player exists and
 * binds the method. If either coordinate is NaN, it falls back to the player's own x and z. It
 * passes the radius and filter through as given and returns the plugin's string result unchanged.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimMCP
{
    // Resource discovery, delegated to the ResourcePins mod and reached through reflection.
    internal static class PinResources
    {
        public const float DefaultRadius = 100f;
        public const float MaxRadius = 500f;

        private const string ResourcePinsGuid = "zenmeria.resourcepins";
        private const string NotInstalled = "the ResourcePins mod (zenmeria.resourcepins) is not installed";

        /// <summary>
        /// Stays null until Bind succeeds, so a failed lookup is retried on every later call.
        /// </summary>
        private static MethodInfo _query; // ResourcePins.ResourceApi.Query(float,float,float,string)->string

        public static string Query(float x, float z, float radius, string filter)
        {
            var player = Player.m_localPlayer;
            if (player == null) return Json.Error("not_in_game");
            if (!Bind()) return Json.Error(NotInstalled);

            var here = player.transform.position;
            // NaN means "use the player's position", and both axes are replaced together, so (NaN,
            // 40) becomes the player's x and z.
            if (float.IsNaN(x) || float.IsNaN(z)) { x = here.x; z = here.z; }
            return (string)_query.Invoke(null, new object[] { x, z, radius, filter ?? "" });
        }

        private static bool Bind()
        {
            if (_query != null) return true;
            BepInEx.PluginInfo info;
            // A missing plugin entry and an entry without a live instance both count as not
            // installed.
            if (!Chainloader.PluginInfos.TryGetValue(ResourcePinsGuid, out info) || info.Instance == null)
                return false;

            var method = info.Instance.GetType().Assembly
                .GetType("ResourcePins.ResourceApi")?
                .GetMethod("Query", new Type[] { typeof(float), typeof(float), typeof(float), typeof(string) });
            if (method == null)
            {
                Plugin.Log.LogWarning("ResourcePins is loaded but its ResourceApi does not match; get_resources is off.");
                return false;
            }
            _query = method;
            return true;
        }
    }
}
