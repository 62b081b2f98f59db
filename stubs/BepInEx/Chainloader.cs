// Stand-in for BepInEx (not the real loader): the chainloader's table of loaded plugins. Start puts each
// plugin class on the manager object, as the loader does, and lists it under its GUID.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static UnityEngine.GameObject ManagerObject;

        internal static void Start(params Type[] pluginTypes)
        {
            if (ManagerObject == null) ManagerObject = new UnityEngine.GameObject("BepInEx_Manager");
            foreach (Type t in pluginTypes)
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                PluginInfos[t.GetCustomAttribute<BepInPlugin>()?.GUID ?? t.FullName] = plugin.Info;
            }
        }

        internal static void Reset()
        {
            PluginInfos.Clear();
            ManagerObject = null;
        }
    }
}
