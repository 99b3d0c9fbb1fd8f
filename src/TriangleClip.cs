/*
 * Clips one triangle against a plane by walking its three edges in order, keeping the part below
 * or above the plane. Each corner starts with unit barycentric weights, which are interpolated
 * along cut edges so every output vertex maps back onto the original triangle. The result list is
 * cleared and refilled with zero to four points in winding order.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace IsometricView;

internal static class TriangleClip
{
    internal static void Clip(
        Vector3 a,
        Vector3 b,
        Vector3 c,
        Vector4 plane,
        bool below,
        List<ClipPoint> result)
    {
        result.Clear();
        ClipPoint[] corners =
        {
            new(a, Vector3.UnitX),
            new(b, Vector3.UnitY),
            new(c, Vector3.UnitZ)
        };
        for (int index = 0; index < 3; index++)
        {
            ClipPoint current = corners[index];
            ClipPoint next = corners[(index + 1) % 3];
            float currentDistance = Distance(current.Position, plane);
            float nextDistance = Distance(next.Position, plane);
            bool currentInside = below ? currentDistance <= 0f : currentDistance >= 0f;
            bool nextInside = below ? nextDistance <= 0f : nextDistance >= 0f;
            if (currentInside)
                result.Add(new(
                    current.Position,
                    current.Weights,
                    Math.Abs(currentDistance) <= 0.0001f));
            if (currentInside == nextInside)
                continue;
            // The fraction along the edge where the signed distance reaches zero; for example,
            // distances 2 and -1 give 2/3. The two ends lie on opposite sides here, so the divisor
            // is never zero.
            float amount = currentDistance / (currentDistance - nextDistance);
            result.Add(new(
                Vector3.Lerp(current.Position, next.Position, amount),
                Vector3.Lerp(current.Weights, next.Weights, amount),
                true));
        }
    }

    private static float Distance(Vector3 p, Vector4 plane)
    {
        return p.X * plane.X + p.Y * plane.Y + p.Z * plane.Z + plane.W;
    }
}
