/*
 * Holds two plain flags, Evaluated and Reachable, and has no logic of its own.
 */
namespace ValheimMCP
{
    internal struct CutAgentState
    {
        public bool Evaluated;
        public bool Reachable;
    }
}
