/*
 * Geometry tests for deciding what hides the player from the camera, both on a top-down 2D plane
 * and in 3D. Walls are slabs defined by a center, a normal, a half width and a half depth.
 */
using System;
using System.Numerics;

namespace IsometricView;

internal static class ViewOcclusion
{
    /// <summary>
    /// True when the player stands clearly on one side of the wall and the camera is on the other.
    /// "Clearly" means beyond the half depth (at least 0.02) plus 0.04; for example, a half depth
    /// of 0.1 gives a 0.14 band.
    /// </summary>
    internal static bool WallBetween(RoomWall wall, Vector2 player, Vector2 camera)
    {
        float playerSide = Vector2.Dot(player - wall.Center, wall.Normal);
        float cameraSide = Vector2.Dot(camera - wall.Center, wall.Normal);
        float thickness = Math.Max(0.02f, wall.HalfDepth) + 0.04f;
        return Math.Abs(playerSide) > thickness && playerSide * cameraSide < 0f;
    }

    internal static float DistanceSquared(RoomWall wall, Vector2 point)
    {
        Vector2 offset = point - wall.Center;
        Vector2 tangent = new(-wall.Normal.Y, wall.Normal.X);
        float depth = Vector2.Dot(offset, wall.Normal);
        // Distance past the wall's edge along its face. Within the half width this is zero, so
        // only depth counts.
        float width = Math.Max(0f, Math.Abs(Vector2.Dot(offset, tangent)) - wall.HalfWidth);
        return depth * depth + width * width;
    }

    internal static bool NearSegment(
        Vector3 point,
        Vector3 player,
        Vector3 camera,
        float margin)
    {
        Vector3 directionVector = camera - player;
        float lengthSquared = directionVector.LengthSquared();
        // Projects the point onto the player-to-camera segment, clamped to its ends. A near-zero
        // segment measures from the player alone.
        float amount = lengthSquared <= 0.0001f
            ? 0f
            : Math.Clamp(Vector3.Dot(point - player, directionVector) / lengthSquared, 0f, 1f);
        return Vector3.DistanceSquared(point, player + directionVector * amount) <= margin * margin;
    }

    /// <summary>
    /// Flags a large occluder well in front of the player once the camera is at least 6 units away.
    /// Its rectangle, clipped to 0.05–0.95 on both axes, must have an area of at least 0.15, and it
    /// must either contain the camera or lie nearer than 80% of the player's depth.
    /// </summary>
    internal static bool CameraCanopy(
        Vector4 rectangle,
        float nearest,
        float playerDepth,
        float distanceFromPlayer,
        bool containsCamera)
    {
        if (nearest >= playerDepth - 0.25f || distanceFromPlayer < 6f)
            return false;
        float width = Math.Max(
            0f,
            Math.Min(0.95f, rectangle.Z) - Math.Max(0.05f, rectangle.X));
        float height = Math.Max(
            0f,
            Math.Min(0.95f, rectangle.W) - Math.Max(0.05f, rectangle.Y));
        return width * height >= 0.15f
            && (containsCamera || nearest < playerDepth * 0.8f);
    }
}
