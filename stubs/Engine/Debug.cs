// Stand-in for the engine (not the real engine): Debug logging to the console; safe from any thread.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object s_lock = new object();

        public static void Log(object message) { Write("Log", message?.ToString() ?? "Null"); }
        public static void LogError(object message) { Write("Error", message?.ToString() ?? "Null"); }
        public static void LogException(Exception exception) { Write("Exception", exception?.ToString() ?? "Null"); }

        private static void Write(string level, string text)
        {
            lock (s_lock)
            {
                if (level == "Log") Console.Out.WriteLine(text);
                else Console.Error.WriteLine("[" + level + "] " + text);
            }
        }
    }
}
