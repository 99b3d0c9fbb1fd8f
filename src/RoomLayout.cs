using System;
using System.Collections.Generic;
using System.Numerics;

namespace IsometricView;

/// <summary>
/// The room around a point on one floor, found by filling the floor plan from that point until the
/// walls stop the fill or it runs past the search radius.
/// </summary>
internal sealed class RoomLayout
{
    /// <summary>
    /// The floor plan is sampled on a 0.25 m grid. Each wall is grown by one cell all round, so
    /// gaps of up to 0.5 m between wall ends still close the room and a diagonal wall leaves no
    /// gap between its cells.
    /// </summary>
    private const float CellSize = 0.25f;

    private bool[] region;
    private int columns;
    private Vector2 corner;

    internal bool Enclosed { get; private set; }
    internal Vector2 Center { get; private set; }

    /// <summary>
    /// Every wall within the radius blocks, windows and passages included, so an open door or a
    /// window still bounds the room. The fill runs in four directions from the origin's cell; the
    /// room is enclosed when it never reaches a cell farther than the radius from the origin and,
    /// when ceiling covers are given, one of them reaches over it. The room is then the filled
    /// cells plus the wall cells beside them, and Center is the middle of the filled cells.
    /// Otherwise the room is not enclosed and contains nothing.
    /// </summary>
    internal void Resolve(Vector2 origin, float radius, IList<RoomWall> walls, IList<RoomCover> covers)
    {
        Enclosed = false;
        region = null;
        Center = origin;
        if (!(radius > 0f)) return;
        // An odd cell count puts the origin in the middle of the centre cell, and the cells past
        // the radius form a ring the fill reaches before it could leave the grid.
        columns = 2 * (int)Math.Ceiling(radius / CellSize) + 3;
        corner = origin - new Vector2(columns * CellSize * .5f);
        var blocked = new bool[columns * columns];
        foreach (var wall in walls)
        {
            if (ViewOcclusion.DistanceSquared(wall, origin) > radius * radius) continue;
            var tangent = new Vector2(-wall.Normal.Y, wall.Normal.X);
            var reach = new Vector2(
                Math.Abs(tangent.X) * wall.HalfWidth + Math.Abs(wall.Normal.X) * wall.HalfDepth,
                Math.Abs(tangent.Y) * wall.HalfWidth + Math.Abs(wall.Normal.Y) * wall.HalfDepth) + new Vector2(CellSize);
            Cells(wall.Center - reach, wall.Center + reach, out var x0, out var y0, out var x1, out var y1);
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    var offset = CellCenter(x, y) - wall.Center;
                    if (Math.Abs(Vector2.Dot(offset, tangent)) - wall.HalfWidth <= CellSize &&
                        Math.Abs(Vector2.Dot(offset, wall.Normal)) - wall.HalfDepth <= CellSize)
                        blocked[y * columns + x] = true;
                }
        }
        var start = columns / 2 * columns + columns / 2;
        // Standing inside a wall's grown slab (in a doorway) is not standing in a room.
        if (blocked[start]) return;
        var filled = new bool[columns * columns];
        var queue = new Queue<int>();
        filled[start] = true;
        queue.Enqueue(start);
        var sum = Vector2.Zero;
        var count = 0;
        var covered = covers.Count == 0;
        while (queue.Count > 0)
        {
            var cell = queue.Dequeue();
            var at = CellCenter(cell % columns, cell / columns);
            if (Vector2.DistanceSquared(at, origin) > radius * radius) return;
            sum += at;
            count++;
            if (!covered)
                foreach (var cover in covers)
                    if (cover.Min.X <= at.X + CellSize * .5f && cover.Max.X >= at.X - CellSize * .5f &&
                        cover.Min.Y <= at.Y + CellSize * .5f && cover.Max.Y >= at.Y - CellSize * .5f) covered = true;
            foreach (var next in new[] { cell - 1, cell + 1, cell - columns, cell + columns })
            {
                if (filled[next] || blocked[next]) continue;
                filled[next] = true;
                queue.Enqueue(next);
            }
        }
        if (!covered) return;
        // The wall cells beside the filled ones (diagonals included) belong to the room too, so
        // the walls themselves intersect it.
        region = new bool[columns * columns];
        for (var y = 1; y < columns - 1; y++)
            for (var x = 1; x < columns - 1; x++)
            {
                var cell = y * columns + x;
                if (!filled[cell]) continue;
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++) region[cell + dy * columns + dx] |= filled[cell + dy * columns + dx] || blocked[cell + dy * columns + dx];
            }
        Center = sum / count;
        Enclosed = true;
    }

    internal bool Contains(Vector2 point)
    {
        if (region == null) return false;
        var x = (int)MathF.Floor((point.X - corner.X) / CellSize);
        var y = (int)MathF.Floor((point.Y - corner.Y) / CellSize);
        return x >= 0 && y >= 0 && x < columns && y < columns && region[y * columns + x];
    }

    // Whether any cell of the room overlaps the closed box from min to max.
    internal bool Intersects(Vector2 min, Vector2 max)
    {
        if (region == null || min.X > max.X || min.Y > max.Y) return false;
        Cells(min, max, out var x0, out var y0, out var x1, out var y1);
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
                if (region[y * columns + x]) return true;
        return false;
    }

    private Vector2 CellCenter(int x, int y) => corner + new Vector2((x + .5f) * CellSize, (y + .5f) * CellSize);

    // The grid cells a box touches, clamped to the grid.
    private void Cells(Vector2 min, Vector2 max, out int x0, out int y0, out int x1, out int y1)
    {
        x0 = Math.Clamp((int)MathF.Floor((min.X - corner.X) / CellSize), 0, columns - 1);
        y0 = Math.Clamp((int)MathF.Floor((min.Y - corner.Y) / CellSize), 0, columns - 1);
        x1 = Math.Clamp((int)MathF.Floor((max.X - corner.X) / CellSize), 0, columns - 1);
        y1 = Math.Clamp((int)MathF.Floor((max.Y - corner.Y) / CellSize), 0, columns - 1);
    }
}
