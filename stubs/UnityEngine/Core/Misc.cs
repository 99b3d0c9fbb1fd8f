// Stand-ins for Unity's engine-wide state: Time (advanced by EngineLoop), Screen, Cursor, Application, Debug (console output), QualitySettings and RenderSettings.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            deltaTime = delta * timeScale;
            unscaledTime += delta;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = 0f;
            unscaledTime = 0f;
            deltaTime = 1f / 60f;
            unscaledDeltaTime = 1f / 60f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are plain settable values that start at 1920 by 1080, whereas in Unity
        /// both are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public enum LogType
    {
        Error = 0,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        /// <summary>
        /// Writes to the process's standard output or standard error, with a bracketed type prefix
        /// on errors, where Unity sends messages to its own console and log file.
        /// </summary>
        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) System.Console.Out.WriteLine(text);
            else System.Console.Error.WriteLine("[" + type + "] " + text);
        }
    }

    public enum ShadowQuality
    {
        Disable = 0,
        All = 2
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
    }

    public enum FogMode
    {
        Linear = 1,
        ExponentialSquared = 3
    }

    public static class RenderSettings
    {
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }
}
