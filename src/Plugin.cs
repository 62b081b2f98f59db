/*
 * The BepInEx plugin: Awake sets the log, reads the config, applies the Harmony patches and starts
 * the MCP server; Update, once per frame on the main thread, runs the work the server queued for
 * the main thread, ticks the agent's job and the safe-spot check and draws the status line;
 * OnDestroy stops the server and takes the patches out.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimMCP
{
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Init(Config);
            _harmony = new Harmony(PluginInfo.Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            McpServer.Start(ModConfig.BindAddress, ModConfig.Port);
        }

        private void Update()
        {
            MainThreadDispatcher.Pump();
            // The agent's job ticks after the queued main-thread work, and the HUD after the job,
            // so a line that tells why a job ended shows in the frame it ended.
            Actions.Tick();
            SafeSpot.Tick();
            AgentHud.Update();
        }

        private void OnDestroy()
        {
            McpServer.Stop();
            _harmony?.UnpatchAll(PluginInfo.Guid);
        }
    }
}
