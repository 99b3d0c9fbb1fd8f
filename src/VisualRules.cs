/*
 * Name and size heuristics for classifying scene objects. Prefab names match by case-insensitive
 * substring, and a null name matches nothing.
 */
using System;

namespace IsometricView;

internal static class VisualRules
{
    internal static bool Bush(string prefab, bool tree, bool character)
    {
        return !tree && !character
            && (Contains(prefab, "bush") || Contains(prefab, "shrub"));
    }

    internal static bool Natural(string prefab, bool tree)
    {
        return tree
            || Contains(prefab, "bush")
            || Contains(prefab, "shrub")
            || Contains(prefab, "rock")
            || Contains(prefab, "boulder");
    }

    private static bool Contains(string value, string part)
    {
        return value != null
            && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static bool Backdrop(
        float width,
        float height,
        float screenWidth,
        float screenHeight)
    {
        // Both sides must reach 85% of the screen; on a 1920×1080 screen that means at least
        // 1632×918.
        return width >= screenWidth * 0.85f && height >= screenHeight * 0.85f;
    }

    internal static bool Foreground(
        bool hidden,
        bool natural,
        bool character,
        float depthFromPlayer)
    {
        // Characters are never foreground. Hidden objects always are, and natural objects are when
        // depthFromPlayer is below -1.
        return !character && (hidden || (natural && depthFromPlayer < -1f));
    }

    internal static bool CoversPlayer(
        float minX,
        float minY,
        float maxX,
        float maxY,
        float nearestDepth,
        float playerDepth,
        float x,
        float y,
        float radiusX,
        float radiusY)
    {
        // Only objects nearer than the player by more than 0.25 count. The rectangle's offset from
        // (x, y), scaled by the radii, is tested against a unit ellipse, and a point inside the
        // rectangle gives 0. For example, with radii 2 and 1 and the point 1 unit left of minX but
        // inside in y, the result is 0.25, so it covers.
        if (nearestDepth >= playerDepth - 0.25f || radiusX <= 0f || radiusY <= 0f)
            return false;
        float dx = Math.Max(minX - x, Math.Max(0f, x - maxX)) / radiusX;
        float dy = Math.Max(minY - y, Math.Max(0f, y - maxY)) / radiusY;
        return dx * dx + dy * dy <= 1f;
    }
}
