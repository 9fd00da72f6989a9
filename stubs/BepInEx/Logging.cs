// Stand-in for BepInEx 5's logging (BepInEx.Logging), which can't be had here: a log source that
// prints "[Level: Source] message" lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; private set; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogDebug(object data) { Write("Debug", data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
