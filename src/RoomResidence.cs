using System.Numerics;

namespace IsometricView;

// Why a resolved room no longer holds the player; Roofed means it still does.
internal enum RoomDeparture
{
    Roofed,
    Floor,
    Left
}

/// <summary>
/// Remembers the room the player was found inside and tells when the player has left it.
/// </summary>
internal sealed class RoomResidence
{
    /// <summary>
    /// A height change within 0.15 m is the same floor, as the floor tracker settles it.
    /// </summary>
    private const float FloorTolerance = 0.15f;

    /// <summary>
    /// The player must stay outside for 0.2 s, the floor tracker's settling time, before the room
    /// counts as left, so a step across a doorway's edge does not rescan.
    /// </summary>
    private const float LeaveDelay = 0.2f;

    private Vector2 anchor;
    private float away;

    internal float Floor { get; private set; }

    // Records the floor and the anchor (the room's or building's centre) of a successful
    // resolution and restarts the leave timer.
    internal void Commit(float floor, Vector2 anchor)
    {
        Floor = floor;
        this.anchor = anchor;
        away = 0f;
    }

    /// <summary>
    /// Floor as soon as the player stands off the stairs at another floor height; Left once the
    /// player has been outside the room for the leave delay; Roofed otherwise.
    /// </summary>
    internal RoomDeparture Check(bool within, bool standing, bool onStairs, float floor, float dt)
    {
        if (standing && !onStairs && System.Math.Abs(floor - Floor) > FloorTolerance) return RoomDeparture.Floor;
        away = within ? 0f : away + System.Math.Max(0f, dt);
        return away >= LeaveDelay ? RoomDeparture.Left : RoomDeparture.Roofed;
    }
}
