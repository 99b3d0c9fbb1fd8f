namespace IsometricView;

/// <summary>
/// Decides which nearby characters get their sight line to the camera traced for blockers.
/// </summary>
internal static class OcclusionRules
{
    /// <summary>
    /// Metres from the player; the same as the target selection range, so any character that can
    /// be picked keeps a clear view.
    /// </summary>
    private const float TraceRange = 18f;

    /// <summary>
    /// A character qualifies when its centre is on screen in front of the camera and it stands
    /// within TraceRange of the player.
    /// </summary>
    internal static bool Eligible(float viewportX, float viewportY, float depth, float distance)
    {
        return new System.Numerics.Vector3(viewportX, viewportY, depth).InViewport() && distance <= TraceRange;
    }
}
