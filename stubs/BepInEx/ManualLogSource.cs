// Stand-in for BepInEx's log source: writes "[Level:Source] message" lines and raises Logged for listeners.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63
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

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
