namespace IsometricView;

/// <summary>
/// Viewport conversion, on-screen and reach tests, and the stealth indicator's stacking offsets.
/// </summary>
internal static class ScreenSpaceMath
{
    /// <summary>
    /// Interaction reach in metres, from the player's centre to the nearest point of the target.
    /// </summary>
    internal const float ReachDistance = 5f;

    /// <summary>
    /// Converts pixels to viewport coordinates; a zero screen size is treated as one pixel.
    /// </summary>
    internal static System.Numerics.Vector2 Viewport(System.Numerics.Vector2 pixels, int width, int height)
    {
        return new System.Numerics.Vector2(pixels.X / System.Math.Max(1, width), pixels.Y / System.Math.Max(1, height));
    }

    /// <summary>
    /// True for a viewport point in front of the camera and strictly inside the screen edges.
    /// </summary>
    internal static bool InViewport(this System.Numerics.Vector3 viewport)
    {
        return viewport.Z > 0f && viewport.X > 0f && viewport.X < 1f && viewport.Y > 0f && viewport.Y < 1f;
    }

    internal static bool InReach(float sqrDistance)
    {
        return sqrDistance <= ReachDistance * ReachDistance;
    }

    /// <summary>
    /// Centre heights above the health bar's pivot, in its local units: X for the stealth bar,
    /// which sits gap above the bar's top, and Y for the icons, which sit gap above the stealth
    /// bar (or gap above the health bar when there is no stealth bar). For example, health 20,
    /// gap 4, bar 6 and icons 16 give X 17 and Y 32.
    /// </summary>
    internal static System.Numerics.Vector2 StealthOffsets(float healthHeight, float gap, float barHeight, float iconHeight)
    {
        float top = healthHeight * 0.5f + gap;
        float bar = top + barHeight * 0.5f;
        float icons = (barHeight > 0f ? top + barHeight + gap : top) + iconHeight * 0.5f;
        return new System.Numerics.Vector2(bar, icons);
    }
}
