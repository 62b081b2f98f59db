/*
 * Holds the plugin's identity constants: its GUID, its display name and its version string.
 */
namespace ValheimMCP
{
    internal static class PluginInfo
    {
        public const string Guid = "com.valheimmcp.server";
        public const string Name = "Valheim MCP Server";
        public const string Version = "1.0.0";
    }
}
