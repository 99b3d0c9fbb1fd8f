namespace IsometricView;

/// <summary>
/// Fades other players' nameplates with their distance from the local player.
/// </summary>
internal static class RemotePlayerVisibility
{
    /// <summary>
    /// 1 when always is set or within fadeStart, 0 at or beyond fadeEnd, and linear between. For
    /// example, 20 m with a fade from 10 to 30 gives 0.5.
    /// </summary>
    internal static float Opacity(float distance, bool always, float fadeStart, float fadeEnd)
    {
        if (always || distance <= fadeStart) return 1f;
        if (distance >= fadeEnd) return 0f;
        return 1f - (distance - fadeStart) / (fadeEnd - fadeStart);
    }
}
