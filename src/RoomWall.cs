using System;
using System.Numerics;

namespace IsometricView;

// Doors, gates and arches are passages; windows are their own kind of opening.
internal enum RoomOpening
{
    None,
    Passage,
    Window
}

/// <summary>
/// One wall of a room seen from above: a slab through Center, facing Normal, HalfWidth along the
/// wall and HalfDepth across it, with the kind of opening it holds.
/// </summary>
internal readonly struct RoomWall : IEquatable<RoomWall>
{
    internal readonly Vector2 Center;
    internal readonly Vector2 Normal;
    internal readonly float HalfWidth;
    internal readonly RoomOpening Opening;
    internal readonly float HalfDepth;

    internal RoomWall(Vector2 center, Vector2 normal, float halfWidth, RoomOpening opening, float halfDepth)
    {
        Center = center;
        Normal = normal;
        HalfWidth = halfWidth;
        Opening = opening;
        HalfDepth = halfDepth;
    }

    public bool Equals(RoomWall other) => Center == other.Center && Normal == other.Normal && HalfWidth == other.HalfWidth &&
        Opening == other.Opening && HalfDepth == other.HalfDepth;

    public override bool Equals(object value) => value is RoomWall wall && Equals(wall);

    public override int GetHashCode() => HashCode.Combine(Center, Normal, HalfWidth, Opening, HalfDepth);
}
