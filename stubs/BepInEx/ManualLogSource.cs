// Stand-in for BepInEx's ManualLogSource: writes "[Level: Source] message" lines to the console.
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
            // BepInEx's ManualLogSource hands messages to registered listeners rather than writing
            // to the console.
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
