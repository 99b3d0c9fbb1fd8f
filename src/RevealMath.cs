namespace IsometricView;

/// <summary>
/// Works out the screen crop the natural reveal renders its background into.
/// </summary>
internal static class RevealMath
{
    /// <summary>
    /// The viewport rectangle (min x, min y, width, height) covering centre ± radius, widened to
    /// whole pixels, clamped to the screen and at least one pixel in each direction. For example,
    /// centre (.5, .5) and radius (.25, .25) on 1920×1080 give (.25, .25, .5, .5).
    /// </summary>
    internal static System.Numerics.Vector4 Crop(System.Numerics.Vector2 centre, System.Numerics.Vector2 radius, int pixelWidth, int pixelHeight)
    {
        (float x, float width) = Span(centre.X, System.Math.Abs(radius.X), System.Math.Max(1, pixelWidth));
        (float y, float height) = Span(centre.Y, System.Math.Abs(radius.Y), System.Math.Max(1, pixelHeight));
        return new System.Numerics.Vector4(x, y, width, height);
    }

    private static (float Min, float Size) Span(float centre, float radius, int pixels)
    {
        int low = (int)System.Math.Clamp(System.Math.Floor((centre - radius) * pixels), 0.0, pixels - 1.0);
        int high = (int)System.Math.Clamp(System.Math.Ceiling((centre + radius) * pixels), low + 1.0, pixels);
        return ((float)low / pixels, (float)(high - low) / pixels);
    }
}
