// Stand-in for the engine (not the real engine): Time, advanced by StandInHost.Frame; safe to read from any thread.
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        private static float s_time;
        private static float s_deltaTime;
        private static int s_frameCount;

        // Seconds of game time since the start (or the last StandInHost.Reset).
        public static float time => Volatile.Read(ref s_time);
        // Nothing scales time in the stand-in, so unscaled time is game time.
        public static float unscaledTime => time;
        public static float deltaTime => Volatile.Read(ref s_deltaTime);
        public static int frameCount => Volatile.Read(ref s_frameCount);

        internal static void Advance(float dt)
        {
            Volatile.Write(ref s_deltaTime, dt);
            Volatile.Write(ref s_time, s_time + dt);
            Interlocked.Increment(ref s_frameCount);
        }

        internal static void Restart()
        {
            Volatile.Write(ref s_time, 0f);
            Volatile.Write(ref s_deltaTime, 0f);
            Volatile.Write(ref s_frameCount, 0);
        }
    }
}
