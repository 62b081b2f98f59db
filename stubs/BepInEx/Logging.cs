// Stand-in for BepInEx (not the real loader): a log source that writes each line to standard error
// with its level and source, as the loader's console does.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.Error.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
