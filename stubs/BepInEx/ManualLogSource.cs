// Stand-in for BepInEx's log source (console only; not BepInEx's code).
using System;

namespace BepInEx.Logging
{
    /// <summary>Writes BepInEx console-style lines: "[Info   :GladiatorArena] text".</summary>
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
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            // Console.Out is read at each call because tests redirect it after the source exists.
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}
