/*
 * The plugin's settings, bound to the BepInEx config file (BepInEx/config/com.valheimmcp.server.cfg):
 * whether the HUD shows the agent's status, whether the safe-spot check starts automatic, and the
 * address and port the MCP server listens on. The server controls the player, so it binds to the
 * loopback address unless the file says otherwise.
 */
using BepInEx.Configuration;

namespace ValheimMCP
{
    internal static class ModConfig
    {
        private static ConfigEntry<bool> _hudAgentStatus;
        private static ConfigEntry<bool> _safeSpotAuto;
        private static ConfigEntry<string> _bindAddress;
        private static ConfigEntry<int> _port;

        public static void Init(ConfigFile cfg)
        {
            _hudAgentStatus = cfg.Bind("HUD", "AgentStatus", true, "Show the agent's status line at the top of the screen.");
            _safeSpotAuto = cfg.Bind("SafeSpot", "Auto", false, "Check the safe spot by itself when the player has stood still.");
            _bindAddress = cfg.Bind("Server", "BindAddress", "127.0.0.1", "Address the MCP server listens on.");
            _port = cfg.Bind("Server", "Port", 8765, "Port the MCP server listens on.");
        }

        // Read every frame, so a change applies at once.
        public static bool HudAgentStatus => _hudAgentStatus == null || _hudAgentStatus.Value;
        public static bool SafeSpotAuto => _safeSpotAuto != null && _safeSpotAuto.Value;
        public static string BindAddress => _bindAddress?.Value ?? "127.0.0.1";
        public static int Port => _port?.Value ?? 8765;
    }
}
