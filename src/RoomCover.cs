using System.Numerics;

namespace IsometricView;

/// <summary>
/// The horizontal footprint of a floor or roof piece over a room, as a closed box in x and z.
/// </summary>
internal readonly struct RoomCover
{
    internal readonly Vector2 Min;
    internal readonly Vector2 Max;

    internal RoomCover(Vector2 min, Vector2 max)
    {
        Min = min;
        Max = max;
    }

    // Points on the edge count as covered.
    internal bool Contains(Vector2 point) =>
        point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y;
}
