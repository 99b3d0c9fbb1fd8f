/*
 * Decides which building parts form one connected structure, and splits a flat piece into
 * stretches that each take their own state. Connected floods outward from a seed part. A coarse
 * spatial hash supplies candidate neighbours, and an exact box test decides each one.
 * FrontSections and ViewSections sample the piece's longer axis at a fixed spacing, bisect each
 * place where a yes/no decision flips, and return SectionRun values in order from low to high.
 * CameraSections finds its single cut in closed form. FrontSupport and SupportPlanes choose the
 * nearest walls for a point or a piece. Every result is built fresh from the arguments.
 */
namespace IsometricView;

// Pure model of one building part, independent of Unity. Bounds are closed boxes; a gap
// tolerance lets parts count as touching when they are slightly apart.
internal readonly struct BuildingPart {
    internal readonly System.Numerics.Vector3 Min, Max;
    internal BuildingPart(System.Numerics.Vector3 min, System.Numerics.Vector3 max) { Min = min; Max = max; }

    /// <summary>
    /// Each comparison widens one side by gap, so boxes count as touching when every axis is
    /// separated by at most gap. For example, X ranges [0,1] and [1.3,2] touch at gap 0.35 (1.35
    /// &gt;= 1.3) but not at gap 0.2. Because the comparisons are inclusive, shared faces touch at
    /// zero gap.
    /// </summary>
    internal bool Touches(BuildingPart other, float gap) =>
        Min.X <= other.Max.X + gap && Max.X + gap >= other.Min.X &&
        Min.Y <= other.Max.Y + gap && Max.Y + gap >= other.Min.Y &&
        Min.Z <= other.Max.Z + gap && Max.Z + gap >= other.Min.Z;
}

internal static class BuildingLayout {
    // Includes a part only when its box reaches the seed or another included part. Candidates come
    // from a 2 m spatial hash with boxes padded by 0.2 m, so large builds avoid comparing every part
    // with every other part, while parts spanning more than 4096 cells bypass the hash.
    internal static System.Collections.Generic.HashSet<int> Connected(
        System.Collections.Generic.IList<BuildingPart> parts, int seed) {
        var group = new System.Collections.Generic.HashSet<int>();
        // A seed outside the list returns an empty set instead of throwing.
        if (seed < 0 || seed >= parts.Count) return group;
        // Each box is padded by 0.2, so two boxes up to 0.35 apart still have overlapping padded
        // boxes (0.2 + 0.2 = 0.4). Their padded boxes therefore share at least one cell, and the
        // hash never hides a pair that Touches would accept.
        const float pad = 0.2f, gap = 0.35f;
        var grid = new System.Collections.Generic.Dictionary<System.ValueTuple<int, int, int>, System.Collections.Generic.List<int>>();
        var large = new System.Collections.Generic.List<int>();
        for (int i = 0; i < parts.Count; i++) {
            var part = parts[i];
            int i0 = Bin(part.Min.X - pad), j0 = Bin(part.Min.Y - pad), k0 = Bin(part.Min.Z - pad);
            int i1 = Bin(part.Max.X + pad), j1 = Bin(part.Max.Y + pad), k1 = Bin(part.Max.Z + pad);
            // The cell count is multiplied in long so huge boxes cannot overflow. A part covering,
            // say, 17×16×16 = 4352 cells goes into large and is offered as a candidate to every
            // dequeued part.
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) * (k1 - k0 + 1) > 4096L) { large.Add(i); continue; }
            for (int a = i0; a <= i1; a++)
                for (int b = j0; b <= j1; b++)
                    for (int c = k0; c <= k1; c++) {
                        var key = (a, b, c);
                        if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new System.Collections.Generic.List<int>();
                        bucket.Add(i);
                    }
        }
        var queue = new System.Collections.Generic.Queue<int>();
        group.Add(seed); queue.Enqueue(seed);
        while (queue.Count > 0) {
            int current = queue.Dequeue();
            var part = parts[current];
            // Seeding with large makes broad parts candidates everywhere. The set also drops
            // duplicates gathered from several cells, and its sorted order enqueues neighbours by
            // ascending index.
            var candidates = new System.Collections.Generic.SortedSet<int>(large);
            int i0 = Bin(part.Min.X - pad), j0 = Bin(part.Min.Y - pad), k0 = Bin(part.Min.Z - pad);
            int i1 = Bin(part.Max.X + pad), j1 = Bin(part.Max.Y + pad), k1 = Bin(part.Max.Z + pad);
            // The current part may span too many cells to walk. In that case every part becomes a
            // candidate.
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) * (k1 - k0 + 1) > 4096L) {
                // An unusually broad current part is not expanded cell by cell.
                for (int candidate = 0; candidate < parts.Count; candidate++) candidates.Add(candidate);
            } else for (int a = i0; a <= i1; a++)
                for (int b = j0; b <= j1; b++)
                    for (int c = k0; c <= k1; c++)
                        if (grid.TryGetValue((a, b, c), out var bucket)) foreach (int candidate in bucket) candidates.Add(candidate);
            foreach (int next in candidates) {
                // The hash only narrows candidates. The real decision is Touches on the unpadded
                // boxes with the 0.35 gap. Parts join through chains, so two far-apart parts can
                // connect via intermediates.
                if (group.Contains(next) || !part.Touches(parts[next], gap)) continue;
                group.Add(next); queue.Enqueue(next);
            }
        }
        return group;
    }

    /// <summary>
    /// Floor division into 2 m cells keeps negative coordinates correct: -0.1 maps to -1, 0.1 to 0,
    /// and 3.9 to 1.
    /// </summary>
    static int Bin(float value) => (int)System.Math.Floor(value / 2.0f);

    // Whether a point counts as in front, judged by the nearest boundary wall. Without any
    // boundary the point's own direction from the anchor decides.
    internal static bool FrontSupport(System.Numerics.Vector2 point, System.Numerics.Vector2 anchor,
                             System.Numerics.Vector2 camera,
                             System.Collections.Generic.IList<RoomWall> boundaries) {
        // best holds the smallest squared distance seen so far. nearestFront is the combined front
        // flag of the walls at that distance.
        float best = float.PositiveInfinity; bool nearestFront = false;
        // The nearest wall wins. Walls tied at the same squared distance are combined, so any of
        // them being in front is enough; a farther wall never overrides the nearest.
        foreach (var wall in boundaries) {
            // This is the squared distance from the point to a wall treated as a segment of
            // half-width HalfWidth. With normal (1,0), a point offset 0.5 along the normal and 3
            // along the tangent from a wall of HalfWidth 2 gives 0.25 + 1 = 1.25.
            var relative = point - wall.Center;
            var tangent = new System.Numerics.Vector2(-wall.Normal.Y, wall.Normal.X);
            float normalGap = System.Numerics.Vector2.Dot(relative, wall.Normal);
            float alongGap = System.Math.Max(0.0f, System.Math.Abs(System.Numerics.Vector2.Dot(relative, tangent)) - wall.HalfWidth);
            float distance = normalGap * normalGap + alongGap * alongGap;
            // Passing previous = false means a wall whose outward normal is within the ±0.04 dead
            // band counts as not in front.
            bool front = CutawayMath.Front(wall.Normal, wall.Center, anchor, camera, false);
            if (distance < best - 1e-3f) { best = distance; nearestFront = front; }
            else if (System.Math.Abs(distance - best) <= 1e-3f) nearestFront |= front;
        }
        // With no walls, the direction from anchor to point is used as the normal. Points within
        // 0.25 m of the anchor count as front.
        return float.IsPositiveInfinity(best) ? CutawayMath.FrontFrame(point, anchor, camera, false) : nearestFront;
    }

    // Splits the piece along its longer axis into runs that are cut where the front decision flips.
    internal static System.Collections.Generic.List<SectionRun> FrontSections(System.Numerics.Vector2 min,
                                                                  System.Numerics.Vector2 max,
                                                                  System.Numerics.Vector2 anchor,
                                                                  System.Numerics.Vector2 camera,
                                                                  System.Collections.Generic.IList<RoomWall> boundaries) {
        // Ties pick X, so a square piece is swept along X.
        bool alongX = (max.X - min.X) >= (max.Y - min.Y);
        float low = alongX ? min.X : min.Y, high = alongX ? max.X : max.Y;
        var center = (min + max) * 0.5f;
        bool Front(float at) => FrontSupport(alongX ? new System.Numerics.Vector2(at, center.Y) : new System.Numerics.Vector2(center.X, at), anchor, camera, boundaries);
        var sections = new System.Collections.Generic.List<SectionRun>();
        bool current = Front(low);
        float start = low, previous = low;
        // Samples sit 0.125 m apart, clamped to 1..256 steps. A 10 m piece gets 80 steps, while a
        // 40 m piece is capped at 256 steps of about 0.156 m.
        int steps = System.Math.Max(1, System.Math.Min(256, (int)System.Math.Ceiling((high - low) / 0.125f)));
        for (int i = 1; i <= steps; i++) {
            float at = low + (high - low) * i / steps;
            if (Front(at) != current) {
                // Bisect only where the decision flips between two samples.
                float lo = previous, hi = at;
                // Twenty halvings shrink the bracket to about a millionth of one sample step. lo
                // always keeps the old decision and hi the new one.
                for (int iteration = 0; iteration < 20; iteration++) {
                    float midpoint = (lo + hi) * 0.5f;
                    if (Front(midpoint) == current) lo = midpoint; else hi = midpoint;
                }
                float crossing = (lo + hi) * 0.5f;
                // A flip within 1e-4 of the current start adds no zero-length run, but the state
                // still toggles so later runs stay correct.
                if (crossing - start > 1e-4f) sections.Add(new SectionRun(start, crossing, current, alongX));
                start = crossing; current = !current;
            }
            previous = at;
        }
        if (high - start > 1e-4f) sections.Add(new SectionRun(start, high, current, alongX));
        // If every run was too short to add, one run spanning the whole piece carries the final
        // state.
        if (sections.Count == 0) sections.Add(new SectionRun(low, high, current, alongX));
        return sections;
    }

    // Splits the piece along its longer axis where it crosses the line that separates the camera's
    // side of the player from the far side.
    internal static System.Collections.Generic.List<SectionRun> CameraSections(System.Numerics.Vector2 min,
                                                                   System.Numerics.Vector2 max,
                                                                   System.Numerics.Vector2 player,
                                                                   System.Numerics.Vector2 camera) {
        bool alongX = (max.X - min.X) >= (max.Y - min.Y);
        float low = alongX ? min.X : min.Y, high = alongX ? max.X : max.Y;
        var center = (min + max) * 0.5f;
        System.Numerics.Vector2 View(float t) => alongX ? new System.Numerics.Vector2(t, center.Y) : new System.Numerics.Vector2(center.X, t);
        // The margin is 0.15 m, the same one used in the seam equation below.
        bool Near(float t) => CutawayMath.CameraSide(View(t), player, camera, 0.15f);
        var sections = new System.Collections.Generic.List<SectionRun>();
        var direction = System.Numerics.Vector2.Normalize(camera - player);
        float aligned = alongX ? direction.X : direction.Y;
        float across = alongX ? direction.Y : direction.X;
        // When the camera direction is nearly perpendicular to the long axis, Near does not change
        // along the piece, so one run covers it.
        if (System.Math.Abs(aligned) > 1e-4f) {
            // Solves (t - player.axis) * aligned + (center.across - player.across) * across = -0.15 for t.
            var acrossNormal = ((alongX ? center.Y : center.X) - (alongX ? player.Y : player.X)) * across + 0.15f;
            // Example: alongX, player (0,0), camera (10,0). Then aligned = 1, across = 0,
            // acrossNormal = 0.15 and seam = -0.15. A piece from -2 to 3 splits into [-2,-0.15]
            // (far) and [-0.15,3] (near).
            float seam = (alongX ? player.X : player.Y) - acrossNormal / aligned;
            // A seam within 1e-4 of either end falls through to a single run.
            if (seam > low + 1e-4f && seam < high - 1e-4f) {
                // Each run's state is read at its midpoint, so the result is correct whichever way
                // aligned points.
                sections.Add(new SectionRun(low, seam, Near((low + seam) * 0.5f), alongX));
                sections.Add(new SectionRun(seam, high, Near((seam + high) * 0.5f), alongX));
                return sections;
            }
        }
        sections.Add(new SectionRun(low, high, Near((low + high) * 0.5f), alongX));
        return sections;
    }

    // Collects every wall that is nearest (or tied for nearest) to any of five evenly spaced points
    // along the piece's longer axis.
    internal static System.Collections.Generic.List<RoomWall> SupportPlanes(System.Numerics.Vector2 min,
                                                               System.Numerics.Vector2 max,
                                                               System.Collections.Generic.IList<RoomWall> walls) {
        var result = new System.Collections.Generic.List<RoomWall>();
        var center = (min + max) * 0.5f;
        bool alongX = (max.X - min.X) >= (max.Y - min.Y);
        for (int sample = 0; sample < 5; sample++) {
            // t takes the values 0, 0.25, 0.5, 0.75 and 1, so both ends and the centre are
            // sampled.
            float t = sample / 4.0f;
            var point = alongX ? new System.Numerics.Vector2(min.X + (max.X - min.X) * t, center.Y)
                                       : new System.Numerics.Vector2(center.X, min.Y + (max.Y - min.Y) * t);
            float best = float.PositiveInfinity;
            foreach (var wall in walls) best = System.Math.Min(best, ViewOcclusion.DistanceSquared(wall, point));
            // Walls within 1e-3 of the best squared distance are all kept, and each wall is added
            // only once. With no walls nothing is added and the list is empty.
            foreach (var wall in walls) if (ViewOcclusion.DistanceSquared(wall, point) <= best + 1e-3f && !result.Contains(wall)) result.Add(wall);
        }
        return result;
    }

    /// <summary>
    /// Uses the same sample-and-bisect sweep as FrontSections, with at most 128 steps and 18
    /// halvings. The decision is whether the wall nearest each point lies between player and
    /// camera, according to ViewOcclusion.WallBetween.
    /// </summary>
    internal static System.Collections.Generic.List<SectionRun> ViewSections(System.Numerics.Vector2 min, System.Numerics.Vector2 max,
        System.Numerics.Vector2 player, System.Numerics.Vector2 camera,
        System.Collections.Generic.IList<RoomWall> walls) {
        bool alongX = (max.X - min.X) >= (max.Y - min.Y);
        float low = alongX ? min.X : min.Y, high = alongX ? max.X : max.Y;
        var center = (min + max) * 0.5f;
        System.Numerics.Vector2 View(float t) => alongX ? new System.Numerics.Vector2(t, center.Y) : new System.Numerics.Vector2(center.X, t);
        bool Split(float t) {
            var point = View(t);
            // Every wall tied for nearest counts, not only the first one enumerated.
            float bestDistance = float.PositiveInfinity;
            bool between = false;
            foreach (var wall in walls) {
                float distance = ViewOcclusion.DistanceSquared(wall, point); bool wallBetween = ViewOcclusion.WallBetween(wall, player, camera);
                if (distance < bestDistance - 1e-3f) { bestDistance = distance; between = wallBetween; }
                else if (System.Math.Abs(distance - bestDistance) <= 1e-3f) between |= wallBetween;
            }
            // With no walls the decision falls back to CameraSide with the 0.15 m margin, as in
            // CameraSections.
            return float.IsPositiveInfinity(bestDistance) ? CutawayMath.CameraSide(point, player, camera, 0.15f) : between;
        }
        var sections = new System.Collections.Generic.List<SectionRun>();
        bool current = Split(low);
        float start = low, previous = low;
        int steps = System.Math.Max(1, System.Math.Min(128, (int)System.Math.Ceiling((high - low) / 0.125f)));
        for (int i = 1; i <= steps; i++) {
            float at = low + (high - low) * i / steps;
            if (Split(at) != current) {
                float lo = previous, hi = at;
                for (int iteration = 0; iteration < 18; iteration++) {
                    float midpoint = (lo + hi) * 0.5f;
                    if (Split(midpoint) == current) lo = midpoint; else hi = midpoint;
                }
                float crossing = (lo + hi) * 0.5f;
                if (crossing - start > 1e-4f) sections.Add(new SectionRun(start, crossing, current, alongX));
                start = crossing; current = !current;
            }
            previous = at;
        }
        if (high - start > 1e-4f) sections.Add(new SectionRun(start, high, current, alongX));
        if (sections.Count == 0) sections.Add(new SectionRun(low, high, current, alongX));
        return sections;
    }
}

// One stretch of a piece and the state it should take.
internal readonly struct SectionRun {
    /// <summary>
    /// From and To are X coordinates when AlongX is set, and Y coordinates otherwise. Consecutive
    /// runs share their endpoints.
    /// </summary>
    internal readonly float From, To;
    internal readonly bool Front;
    internal readonly bool AlongX;
    internal SectionRun(float from, float to, bool front, bool alongX) { From = from; To = to; Front = front; AlongX = alongX; }
}
