using System.Collections.Generic;
using System.Numerics;

namespace IsometricView;

// One floor piece: its footprint in x and z, the bottom and top of its bounds, and whether the
// cut hides it.
internal readonly struct StoreyFloor
{
    internal readonly Vector2 Min;
    internal readonly Vector2 Max;
    internal readonly float Bottom;
    internal readonly float Top;
    internal readonly bool Hidden;

    internal StoreyFloor(Vector2 min, Vector2 max, float bottom, float top, bool hidden)
    {
        Min = min;
        Max = max;
        Bottom = bottom;
        Top = top;
        Hidden = hidden;
    }
}

/// <summary>
/// The test that hides furnishings standing on a storey the cut removes.
/// </summary>
internal static class StoreyVisibility
{
    /// <summary>
    /// The storey band, as the building footprint uses it: a floor within 0.75 m of a height
    /// belongs to that height. A content base sunk up to 0.75 m below a floor's top still stands on
    /// that floor.
    /// </summary>
    private const float Band = 0.75f;

    /// <summary>
    /// The content stands on the highest floor under its position whose top lies no more than the
    /// band above its base (the lower of its position and its bounds' bottom), so a floor a storey
    /// higher never carries it. It is hidden when
    /// that floor starts a band or more above the current floor and the cut hides it. Example: the
    /// current floor at 30, a hidden floor from 32.8 to 33 and a chair based at 33 is hidden; the
    /// same chair on a shown floor, or with no floor under it, is not.
    /// </summary>
    internal static bool Hidden(Vector3 position, float boundsBottom, float currentFloor, List<StoreyFloor> floors)
    {
        var point = new Vector2(position.X, position.Z);
        var standing = System.Math.Min(position.Y, boundsBottom);
        var found = false;
        var support = default(StoreyFloor);
        foreach (var floor in floors)
        {
            if (point.X < floor.Min.X || point.X > floor.Max.X || point.Y < floor.Min.Y || point.Y > floor.Max.Y) continue;
            if (floor.Top > standing + Band || found && floor.Top <= support.Top) continue;
            support = floor;
            found = true;
        }
        return found && support.Hidden && support.Bottom >= currentFloor + Band;
    }
}
