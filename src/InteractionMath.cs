namespace IsometricView;

/// <summary>
/// Facing, cursor-ray and fade arithmetic shared by the cursor controllers and the natural reveal.
/// </summary>
internal static class InteractionMath
{
    /// <summary>
    /// A squared movement length at or below this (a stick or key magnitude of 0.01) counts as
    /// standing still.
    /// </summary>
    private const float StillSqrMagnitude = 0.0001f;

    /// <summary>
    /// The character faces the cursor while aiming or standing still, and the movement direction
    /// while moving without aiming.
    /// </summary>
    internal static bool FaceCursor(float moveSqrMagnitude, bool aiming)
    {
        return aiming || moveSqrMagnitude <= StillSqrMagnitude;
    }

    /// <summary>
    /// Moves the ray's start along the ray to the point nearest the eye, less the reach distance.
    /// A point closer to the camera than that is farther than the reach from the eye, so nothing
    /// within reach is skipped, while native range limits measured from the ray's start hold as if
    /// the camera stood beside the player. The start never moves backwards.
    /// </summary>
    internal static System.Numerics.Vector3 NearRayOrigin(System.Numerics.Vector3 origin,
        System.Numerics.Vector3 direction, System.Numerics.Vector3 eye)
    {
        float length = direction.Length();
        if (length <= 0f || float.IsNaN(length) || float.IsInfinity(length)) return origin;
        System.Numerics.Vector3 unit = direction / length;
        float along = System.Numerics.Vector3.Dot(eye - origin, unit) - ScreenSpaceMath.ReachDistance;
        return along > 0f ? origin + unit * along : origin;
    }

    /// <summary>
    /// Moves progress toward 1 while wanted and toward 0 otherwise, by delta / duration per call.
    /// A duration of zero or less jumps straight to the end.
    /// </summary>
    internal static float FadeProgress(float progress, bool wanted, float delta, float duration)
    {
        float target = wanted ? 1f : 0f;
        if (duration <= 0f) return target;
        float step = System.Math.Max(0f, delta) / duration;
        float next = wanted ? progress + step : progress - step;
        return System.Math.Clamp(next, 0f, 1f);
    }

    /// <summary>
    /// Opacity of what fades: 1 at progress 0, falling linearly to minimum at progress 1.
    /// </summary>
    internal static float Opacity(float progress, float minimum)
    {
        float amount = System.Math.Clamp(progress, 0f, 1f);
        return 1f + (minimum - 1f) * amount;
    }
}
