// Stand-in for BepInEx (not the real loader): the plugin base class and its attribute. A plugin gets a
// log source and a config file named after its GUID, as the loader would hand them.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            string guid = meta?.GUID ?? GetType().FullName;
            Info = new PluginInfo { Instance = this };
            Logger = new ManualLogSource(meta?.Name ?? guid);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        // The loader's folder; the example and the tests point it where they like.
        internal static string BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
