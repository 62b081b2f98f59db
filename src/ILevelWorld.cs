/*
 * Declares the world operations that LevelLoop calls. An implementation supplies measuring,
 * reading the player's position, bisection between two x/z points, batched placing, waiting,
 * walking, swing planning and swinging. It also reports cancellation and elapsed time, which
 * callers can check between steps.
 */
using System.Collections.Generic;

namespace ValheimMCP
{
    // Everything LevelLoop needs the world to do: measuring, reading the player back, placing, walking and swinging.
    internal interface ILevelWorld
    {
        bool Cancelled { get; }
        long ElapsedMs { get; }
        string Measure(TerrainGrid g);
        bool PlayerPos(out float x, out float y, out float z);
        bool Bisect(float ax, float az, float bx, float bz, float y, float eps, out float qx, out float qz, out float qh);
        string Place(bool raise, List<LevelOp> batch, int timeoutMs, out string detail);
        string RaiseRefused(out string detail);
        void Sleep(int ms);
        SwingPlan PlanSwing(SwingQuery q);
        string WalkTo(float x, float z, int timeoutMs);
        string Swing(float yaw, out string detail);
    }
}
