using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace IsometricView;

internal enum VisibilityStage
{
    RoomSelection,
    RoomGeometry,
    Discovery,
    ApplyRestore,
    RenderHalo,
    Restore
}

/// <summary>
/// Measures the time spent in each visibility stage and summarises it periodically for the log.
/// </summary>
internal sealed class VisibilityTiming
{
    /// <summary>
    /// Seconds of unscaled time between summaries.
    /// </summary>
    private const float ReportPeriod = 30f;
    private static readonly int StageCount = System.Enum.GetValues(typeof(VisibilityStage)).Length;
    private readonly long[] ticks = new long[StageCount];
    private readonly long[] peaks = new long[StageCount];
    private readonly int[] calls = new int[StageCount];
    private float windowStart = float.NaN;

    internal static long Begin() => Stopwatch.GetTimestamp();

    internal void End(VisibilityStage stage, long started)
    {
        long elapsed = System.Math.Max(0L, Stopwatch.GetTimestamp() - started);
        int index = (int)stage;
        ticks[index] += elapsed;
        peaks[index] = System.Math.Max(peaks[index], elapsed);
        calls[index]++;
        if (float.IsNaN(windowStart)) windowStart = Time.unscaledTime;
    }

    /// <summary>
    /// Returns one summary line once ReportPeriod has passed since the first measurement of the
    /// current window, and starts a new window; null while no summary is due.
    /// </summary>
    internal string Report(int snapshots, int localChanges, int hidden, int cutSources)
    {
        if (float.IsNaN(windowStart) || Time.unscaledTime - windowStart < ReportPeriod) return null;
        StringBuilder line = new StringBuilder("Visibility timing over ")
            .Append((Time.unscaledTime - windowStart).ToString("0")).Append(" s:");
        for (int index = 0; index < StageCount; index++)
        {
            double average = calls[index] > 0 ? Milliseconds(ticks[index]) / calls[index] : 0.0;
            line.Append(' ').Append((VisibilityStage)index).Append(' ')
                .Append(average.ToString("0.000")).Append('/').Append(Milliseconds(peaks[index]).ToString("0.000"))
                .Append(" ms x").Append(calls[index]).Append(';');
        }
        line.Append(" snapshots ").Append(snapshots).Append(", local changes ").Append(localChanges)
            .Append(", hidden ").Append(hidden).Append(", cut sources ").Append(cutSources);
        Reset();
        return line.ToString();
    }

    internal void Reset()
    {
        System.Array.Clear(ticks, 0, ticks.Length);
        System.Array.Clear(peaks, 0, peaks.Length);
        System.Array.Clear(calls, 0, calls.Length);
        windowStart = float.NaN;
    }

    private static double Milliseconds(long elapsed) => elapsed * 1000.0 / Stopwatch.Frequency;
}
