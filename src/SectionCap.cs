using System;
using System.Collections.Generic;
using System.Numerics;

namespace IsometricView;

// One directed edge where the cut plane crosses a face, with that face's material.
internal readonly struct SectionEdge
{
    internal readonly Vector3 From;
    internal readonly Vector3 To;
    internal readonly int Material;

    internal SectionEdge(Vector3 from, Vector3 to, int material)
    {
        From = from;
        To = to;
        Material = material;
    }
}

// One cap corner: the index of the edge it lies on, how far along that edge (0 at From, 1 at
// To), and its position.
internal readonly struct CapVertex
{
    internal readonly int Edge;
    internal readonly float Along;
    internal readonly Vector3 Position;

    internal CapVertex(int edge, float along, Vector3 position)
    {
        Edge = edge;
        Along = along;
        Position = position;
    }
}

/// <summary>
/// The cap that closes a mesh where a plane cuts it, triangulated from the edges the cut leaves on
/// the plane: three vertices to a triangle, every triangle wound to face the normal, and one
/// material per triangle.
/// </summary>
internal sealed class SectionCap
{
    /// <summary>
    /// Edge ends closer than 1 mm are one point; shorter edges and thinner loops are dropped.
    /// </summary>
    private const float Weld = 0.001f;

    internal readonly List<CapVertex> Vertices = [];
    internal readonly List<int> Materials = [];
    private readonly List<SectionEdge> edges;
    private readonly Vector3 origin, u, v;

    private SectionCap(List<SectionEdge> edges, Vector3 normal)
    {
        this.edges = edges;
        normal = Vector3.Normalize(normal);
        // u x v = normal, so a loop counter-clockwise in (u, v) faces the normal.
        u = Vector3.Normalize(Vector3.Cross(Math.Abs(normal.Y) < .9f ? Vector3.UnitY : Vector3.UnitZ, normal));
        v = Vector3.Cross(normal, u);
        origin = edges.Count > 0 ? edges[0].From : Vector3.Zero;
    }

    /// <summary>
    /// Chains the edges into loops (following each edge's end to the next edge's start), works out
    /// which loops lie inside others, and ear-clips every outer loop with the holes directly in it
    /// bridged in. A loop inside an even number of others is solid, inside an odd number a hole,
    /// whatever way its edges run. Zero-length and repeated edges are skipped. convexOpen also
    /// closes a chain whose ends do not meet with a straight side, as for a frame's open mesh;
    /// otherwise such a chain is left out.
    /// </summary>
    internal static SectionCap Build(List<SectionEdge> edges, Vector3 normal, bool convexOpen)
    {
        var cap = new SectionCap(edges, normal);
        var loops = cap.Chain(convexOpen);
        var areas = new double[loops.Count];
        for (var i = 0; i < loops.Count; i++) areas[i] = cap.Area(loops[i]);
        // A loop's parent is the smallest loop wholly around it; its depth is how many are around it.
        var parents = new int[loops.Count];
        var depths = new int[loops.Count];
        for (var i = 0; i < loops.Count; i++)
        {
            parents[i] = -1;
            for (var j = 0; j < loops.Count; j++)
            {
                if (j == i || Math.Abs(areas[j]) <= Math.Abs(areas[i]) || !cap.Inside(loops[i], loops[j])) continue;
                depths[i]++;
                if (parents[i] < 0 || Math.Abs(areas[j]) < Math.Abs(areas[parents[i]])) parents[i] = j;
            }
        }
        for (var i = 0; i < loops.Count; i++)
        {
            if (depths[i] % 2 != 0) continue;
            if (areas[i] < 0) loops[i].Reverse();
            var holes = new List<List<CapVertex>>();
            for (var j = 0; j < loops.Count; j++)
            {
                if (depths[j] % 2 == 0 || parents[j] != i) continue;
                if (areas[j] > 0) loops[j].Reverse();
                holes.Add(loops[j]);
            }
            cap.Triangulate(cap.Bridge(loops[i], holes));
        }
        return cap;
    }

    private Vector2 Flat(Vector3 point)
    {
        var offset = point - origin;
        return new(Vector3.Dot(offset, u), Vector3.Dot(offset, v));
    }

    private static bool Same(Vector2 a, Vector2 b) => Vector2.DistanceSquared(a, b) <= Weld * Weld;

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    private static (long, long) Cell(Vector2 point) => ((long)MathF.Floor(point.X / Weld), (long)MathF.Floor(point.Y / Weld));

    // Follows the edges into closed loops, or into open chains closed straight when convexOpen.
    private List<List<CapVertex>> Chain(bool convexOpen)
    {
        var starts = new Dictionary<(long, long), List<int>>();
        var ends = new Dictionary<(long, long), List<int>>();
        var used = new bool[edges.Count];
        for (var i = 0; i < edges.Count; i++)
        {
            Vector2 from = Flat(edges[i].From), to = Flat(edges[i].To);
            if (Same(from, to) || Find(starts, from, used, true, to) >= 0)
            {
                used[i] = true;
                continue;
            }
            Add(starts, from, i);
            Add(ends, to, i);
        }
        var loops = new List<List<CapVertex>>();
        for (var i = 0; i < edges.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            var chain = new List<int> { i };
            bool Closed() => Same(Flat(edges[chain[^1]].To), Flat(edges[chain[0]].From));
            // Forward from the last end first; an open chain is then extended back from its start.
            while (!Closed())
            {
                var next = Find(starts, Flat(edges[chain[^1]].To), used, true);
                if (next < 0) break;
                used[next] = true;
                chain.Add(next);
            }
            while (!Closed())
            {
                var previous = Find(ends, Flat(edges[chain[0]].From), used, false);
                if (previous < 0) break;
                used[previous] = true;
                chain.Insert(0, previous);
            }
            var closed = Closed();
            if (!closed && !convexOpen) continue;
            var loop = new List<CapVertex>();
            foreach (var edge in chain) loop.Add(new CapVertex(edge, 0f, edges[edge].From));
            if (!closed) loop.Add(new CapVertex(chain[^1], 1f, edges[chain[^1]].To));
            if (loop.Count >= 3 && Math.Abs(Area(loop)) > Weld * Weld) loops.Add(loop);
        }
        return loops;
    }

    private static void Add(Dictionary<(long, long), List<int>> cells, Vector2 point, int edge)
    {
        if (!cells.TryGetValue(Cell(point), out var list)) cells[Cell(point)] = list = [];
        list.Add(edge);
    }

    // The nearest unused edge whose start (or end) lies at point, or, given other, the first whose
    // other end also lies at other; -1 when there is none.
    private int Find(Dictionary<(long, long), List<int>> cells, Vector2 point, bool[] used, bool atStart, Vector2? other = null)
    {
        var (x, y) = Cell(point);
        var best = -1;
        var bestGap = float.PositiveInfinity;
        for (var dx = -1L; dx <= 1; dx++)
            for (var dy = -1L; dy <= 1; dy++)
            {
                if (!cells.TryGetValue((x + dx, y + dy), out var list)) continue;
                foreach (var edge in list)
                {
                    var near = Flat(atStart ? edges[edge].From : edges[edge].To);
                    if (used[edge] || !Same(near, point)) continue;
                    if (other.HasValue)
                    {
                        if (Same(Flat(edges[edge].To), other.Value)) return edge;
                        continue;
                    }
                    var gap = Vector2.DistanceSquared(near, point);
                    if (gap >= bestGap) continue;
                    bestGap = gap;
                    best = edge;
                }
            }
        return best;
    }

    // Twice the signed area in (u, v); positive when the loop faces the normal.
    private double Area(List<CapVertex> loop)
    {
        double area = 0;
        for (var i = 0; i < loop.Count; i++) area += Cross(Flat(loop[i].Position), Flat(loop[(i + 1) % loop.Count].Position));
        return area;
    }

    // Whether every corner of inner lies inside outer, by the even-odd rule.
    private bool Inside(List<CapVertex> inner, List<CapVertex> outer)
    {
        foreach (var corner in inner)
        {
            var point = Flat(corner.Position);
            var inside = false;
            for (int i = 0, j = outer.Count - 1; i < outer.Count; j = i++)
            {
                Vector2 a = Flat(outer[i].Position), b = Flat(outer[j].Position);
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
            }
            if (!inside) return false;
        }
        return true;
    }

    /// <summary>
    /// Joins each hole into the outer loop (counter-clockwise, holes clockwise) by a bridge, out and
    /// back, from the hole's corner farthest along u to the nearest outer corner the bridge can
    /// reach without crossing a side and from inside that corner's angle.
    /// </summary>
    private List<CapVertex> Bridge(List<CapVertex> outer, List<List<CapVertex>> holes)
    {
        var merged = new List<CapVertex>(outer);
        holes.Sort((a, b) => Farthest(b).CompareTo(Farthest(a)));
        for (var index = 0; index < holes.Count; index++)
        {
            var hole = holes[index];
            var corner = 0;
            for (var i = 1; i < hole.Count; i++) if (Flat(hole[i].Position).X > Flat(hole[corner].Position).X) corner = i;
            var from = Flat(hole[corner].Position);
            var order = new List<int>();
            for (var i = 0; i < merged.Count; i++) order.Add(i);
            order.Sort((a, b) => Vector2.DistanceSquared(Flat(merged[a].Position), from).CompareTo(Vector2.DistanceSquared(Flat(merged[b].Position), from)));
            var target = order[0];
            foreach (var candidate in order)
            {
                var to = Flat(merged[candidate].Position);
                if (!Within(merged, candidate, from) || !Within(hole, corner, to) || Crosses(from, to, merged)) continue;
                var clear = true;
                for (var other = index; other < holes.Count && clear; other++) clear = !Crosses(from, to, holes[other]);
                if (!clear) continue;
                target = candidate;
                break;
            }
            var bridge = new List<CapVertex>();
            for (var i = 0; i <= hole.Count; i++) bridge.Add(hole[(corner + i) % hole.Count]);
            bridge.Add(merged[target]);
            merged.InsertRange(target + 1, bridge);
        }
        return merged;
    }

    private float Farthest(List<CapVertex> loop)
    {
        var farthest = float.NegativeInfinity;
        foreach (var corner in loop) farthest = Math.Max(farthest, Flat(corner.Position).X);
        return farthest;
    }

    // Whether the direction from corner index toward point lies inside the loop's angle there.
    private bool Within(List<CapVertex> loop, int index, Vector2 point)
    {
        var at = Flat(loop[index].Position);
        var toNext = Flat(loop[(index + 1) % loop.Count].Position) - at;
        var toPrevious = Flat(loop[(index + loop.Count - 1) % loop.Count].Position) - at;
        var toPoint = point - at;
        if (Cross(-toPrevious, toNext) > 0) return Cross(toNext, toPoint) > 0 && Cross(toPoint, toPrevious) > 0;
        return !(Cross(toPrevious, toPoint) > 0 && Cross(toPoint, toNext) > 0);
    }

    // Whether segment a-b passes through a corner of the loop other than a and b, or properly
    // crosses a side that does not end at a or b.
    private bool Crosses(Vector2 a, Vector2 b, List<CapVertex> loop)
    {
        for (var i = 0; i < loop.Count; i++)
        {
            Vector2 c = Flat(loop[i].Position), d = Flat(loop[(i + 1) % loop.Count].Position);
            if (Same(c, a) || Same(c, b)) continue;
            var along = Vector2.Dot(c - a, b - a) / Vector2.Dot(b - a, b - a);
            if (along > 0 && along < 1 && Same(c, Vector2.Lerp(a, b, along))) return true;
            if (Same(d, a) || Same(d, b)) continue;
            if (Cross(b - a, c - a) * Cross(b - a, d - a) < 0 && Cross(d - c, a - c) * Cross(d - c, b - c) < 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Ear clipping of a counter-clockwise loop: a convex corner whose triangle holds no reflex
    /// corner of the rest (corners at the same point as its own excepted) is cut off, and a corner
    /// exactly in line with its neighbours is dropped without a triangle. A loop left with no ear
    /// (self-crossing input) stops there.
    /// </summary>
    private void Triangulate(List<CapVertex> loop)
    {
        var count = loop.Count;
        var points = new Vector2[count];
        var previous = new int[count];
        var next = new int[count];
        for (var i = 0; i < count; i++)
        {
            points[i] = Flat(loop[i].Position);
            previous[i] = (i + count - 1) % count;
            next[i] = (i + 1) % count;
        }
        float Turn(int corner) => Cross(points[corner] - points[previous[corner]], points[next[corner]] - points[corner]);
        void Remove(int corner)
        {
            next[previous[corner]] = next[corner];
            previous[next[corner]] = previous[corner];
            count--;
        }
        bool Ear(int a, int b, int c)
        {
            for (var corner = next[c]; corner != a; corner = next[corner])
            {
                var point = points[corner];
                if (Same(point, points[a]) || Same(point, points[b]) || Same(point, points[c]) || Turn(corner) > 0) continue;
                if (Cross(points[b] - points[a], point - points[a]) >= 0 && Cross(points[c] - points[b], point - points[b]) >= 0 &&
                    Cross(points[a] - points[c], point - points[c]) >= 0) return false;
            }
            return true;
        }
        var current = 0;
        // A first round without progress looks only for ears; a second also drops corners that
        // stand off the line of their neighbours by no more than the weld distance.
        for (var stalled = 0; count >= 3 && stalled <= 2 * count;)
        {
            int a = previous[current], c = next[current];
            var turn = Turn(current);
            var ear = turn > Weld * Weld && Ear(a, current, c);
            if (ear || Math.Abs(turn) <= (stalled >= count ? Weld * Vector2.Distance(points[a], points[c]) : Weld * Weld))
            {
                if (ear) Emit(loop[a], loop[current], loop[c]);
                Remove(current);
                stalled = 0;
            }
            else stalled++;
            current = c;
        }
    }

    // Adds one triangle; its material is the one two of its corners' edges share, else the first's.
    private void Emit(CapVertex a, CapVertex b, CapVertex c)
    {
        Vertices.Add(a);
        Vertices.Add(b);
        Vertices.Add(c);
        var material = edges[b.Edge].Material == edges[c.Edge].Material ? edges[b.Edge].Material : edges[a.Edge].Material;
        Materials.Add(material);
    }
}
