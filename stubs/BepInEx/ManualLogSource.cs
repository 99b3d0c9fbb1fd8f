// Stand-in for BepInEx's log source: writes "[Level:Source] message" lines and raises Logged for listeners.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    public class ManualLogSource
    {
        /// <summary>
        /// Raised for every line any source logs: the source, its level and the text.
        /// </summary>
        public static event Action<ManualLogSource, LogLevel, string> Logged;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString();
            System.Console.WriteLine("[" + level + ":" + SourceName + "] " + text);
            Logged?.Invoke(this, level, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
