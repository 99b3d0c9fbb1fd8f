/*
 * Classifies building pieces from name keywords, and decides which walls and faces lie on the
 * camera side of an interior. Front is the shared facing test behind FrontFrame, DungeonSlice.Face
 * and the section methods in BuildingLayout. Coverage and Threshold produce a fade amount and an
 * 8×8 dither threshold. FloorTracker settles the player's floor height after a short stable
 * period. HoverHintText rewrites key names in hint text.
 */
namespace IsometricView;

internal static class CutawayMath {
    /// <summary>
    /// The first matching keyword group wins, so "stairwall" is a Stair. The furniture flag and
    /// portal names override everything, and a null name is treated as empty.
    /// </summary>
    internal static BuildingKind Kind(string name, bool door = false, bool furniture = false, bool construction = false) {
        if (furniture) return BuildingKind.Other;
        name = (name ?? "").ToLowerInvariant();
        if (name.Contains("portal") || name.Contains("teleport")) return BuildingKind.Other;
        if (name.Contains("stair") || name.Contains("step") || name.Contains("ladder") || name.Contains("ramp")) return BuildingKind.Stair;
        if (door || name.Contains("wall") || name.Contains("door") || name.Contains("gate") || name.Contains("window") || name.Contains("arch")) return BuildingKind.Wall;
        if (name.Contains("beam") || name.Contains("pole") || name.Contains("pillar") || name.Contains("column")) return BuildingKind.Frame;
        if (name.Contains("roof") || name.Contains("shingle")) return BuildingKind.Roof;
        if (name.Contains("floor") || name.Contains("ceiling")) return BuildingKind.Floor;
        return construction ? BuildingKind.Structure : BuildingKind.Other;
    }
    // Doors, gates and arches are passages; windows are their own kind of opening.
    internal static RoomOpening Opening(string name, bool door) {
        name = (name ?? "").ToLowerInvariant();
        // The door flag or a passage keyword wins over "window", so "window arch" is a Passage.
        if (door || name.Contains("door") || name.Contains("gate") || name.Contains("arch")) return RoomOpening.Passage;
        return name.Contains("window") ? RoomOpening.Window : RoomOpening.None;
    }
    // Whether a wall piece belongs to the floor at the given height. Passages also count when their
    // origin sits near the floor; windows when they start low enough above it.
    internal static bool WallOnFloor(float min, float max, float origin, float floor, RoomOpening opening) {
        // With floor 0, a wall spanning 0..3 passes the middle test. A passage spanning 1.2..4
        // with origin 0.2 passes through its own branch. A window spanning 1.2..2.5 with origin
        // 1.2 also passes.
        if (max <= floor + 0.3f) return false;
        if (min < floor + 1.15f && max > floor + 0.65f) return true;
        if (opening == RoomOpening.Passage) return System.Math.Abs(origin - floor) < 0.6f && min < floor + 3.0f;
        return opening == RoomOpening.Window && min < floor + 1.8f && origin < floor + 1.8f && max > floor + 0.65f;
    }
    // Walls, frames, floors, roofs and stairs are structural.
    internal static bool Structural(BuildingKind kind) => kind == BuildingKind.Wall || kind == BuildingKind.Frame ||
        kind == BuildingKind.Floor || kind == BuildingKind.Roof || kind == BuildingKind.Stair;
    internal static bool CameraSide(System.Numerics.Vector2 point, System.Numerics.Vector2 player, System.Numerics.Vector2 camera,
                                    float margin = 0.15f) {
        var toCamera = camera - player;
        // Points up to margin behind the player, measured along the direction to the camera, still
        // count. A camera within 1 cm of the player makes every point false.
        return toCamera.LengthSquared() > 1e-4f &&
               System.Numerics.Vector2.Dot(point - player, System.Numerics.Vector2.Normalize(toCamera)) >= -margin;
    }
    internal static bool FrontFrame(System.Numerics.Vector2 center, System.Numerics.Vector2 inside,
                                    System.Numerics.Vector2 cameraDirection, bool previous) =>
        (center - inside).LengthSquared() < 0.0625f || Front(center - inside, center, inside, cameraDirection, previous);
    internal static bool Front(System.Numerics.Vector2 normal, System.Numerics.Vector2 wall, System.Numerics.Vector2 inside,
                               System.Numerics.Vector2 cameraDirection, bool previous) {
        // The normal is turned to point away from the interior; near-perpendicular walls keep the
        // previous decision.
        if (System.Numerics.Vector2.Dot(normal, wall - inside) < 0f) normal = -normal;
        // alignment is the cosine between the outward normal and the camera direction. The ±0.04
        // band covers roughly 87.7°–92.3°, where the previous decision holds.
        float alignment = System.Numerics.Vector2.Dot(System.Numerics.Vector2.Normalize(normal), System.Numerics.Vector2.Normalize(cameraDirection));
        return alignment > 0.04f || (alignment >= -0.04f && previous);
    }
    internal static float Coverage(float radiusFraction, float feather, float minimumVisibility) {
        // Feather is clamped to 0.05..1. With feather 0.5, minimumVisibility 0.2 and
        // radiusFraction 0.75: inner is 0.5, t is 0.5, smoothstep gives 0.5, and the result is 0.8
        // × 0.5 = 0.4. At or beyond a radiusFraction of 1 the result is 0.
        float inner = 1.0f - System.Math.Clamp(feather, 0.05f, 1.0f);
        float t = System.Math.Clamp((radiusFraction - inner) / System.Math.Max(0.01f, 1.0f - inner), 0.0f, 1.0f);
        return (1.0f - minimumVisibility) * (1.0f - t * t * (3.0f - 2.0f * t));
    }
    // 8x8 ordered-dither thresholds.
    internal static float Threshold(int x, int y) {
        int rank = 0;
        for (int bit = 0; bit < 3; bit++) {
            // Interleaves the low three bits of x and y, with bit 0 most significant, into a Bayer
            // rank from 0 to 63. So (0,0) gives 0.5/64 and (1,0) gives 32.5/64, and the pattern
            // repeats every 8 pixels.
            int xBit = (x >> bit) & 1, yBit = (y >> bit) & 1;
            rank = rank * 4 + ((xBit ^ yBit) * 2 + yBit);
        }
        return (rank + 0.5f) / 64f;
    }
}

internal sealed class FloorTracker {
    float candidate, stableTime;
    bool initialized;
    internal float Floor { get; private set; }
    internal float Reveal { get; private set; }
    internal bool OnStairs { get; private set; }
    internal void Reset() { initialized = false; OnStairs = false; stableTime = 0.0f; }
    internal void Update(bool grounded, bool stair, float supportY, float dt) {
        // The first Update seeds all heights even when not grounded, and while airborne nothing
        // changes.
        if (!initialized) { Reveal = candidate = Floor = supportY; initialized = true; }
        if (!grounded) return;
        OnStairs = stair;
        if (stair) stableTime = 0.0f;
        else {
            // Support must stay within 0.15 of the candidate for 0.2 s. Stepping onto a 3 m
            // platform switches Floor after 0.2 s, while 0.1 m bumps do not restart the timer.
            if (System.Math.Abs(supportY - candidate) > 0.15f) { candidate = supportY; stableTime = 0.0f; }
            stableTime += System.Math.Max(0.0f, dt);
            if (stableTime >= 0.20f) Floor = candidate;
        }
        Reveal = Floor;
    }
}

internal readonly struct DungeonSlice : System.IEquatable<DungeonSlice> {
    internal readonly System.Numerics.Vector2 Interior, TowardCamera;
    internal readonly float Floor;
    internal readonly bool HideRoof;
    internal DungeonSlice(System.Numerics.Vector2 interior, System.Numerics.Vector2 towardCamera, float floor, bool hideRoof) {
        Interior = interior; TowardCamera = towardCamera; Floor = floor; HideRoof = hideRoof;
    }
    /// <summary>
    /// Exact float equality lets callers detect any change to the slice.
    /// </summary>
    public bool Equals(DungeonSlice other) => Interior == other.Interior && TowardCamera == other.TowardCamera && Floor == other.Floor && HideRoof == other.HideRoof;
    public override bool Equals(object obj) => obj is DungeonSlice other && Equals(other);
    public override int GetHashCode() => System.HashCode.Combine(Interior, TowardCamera, Floor, HideRoof);
    internal DungeonFace Face(System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c, float cutHeight) {
        // A triangle entirely at or below the cut height is kept.
        if (System.Math.Max(a.Y, System.Math.Max(b.Y, c.Y)) <= cutHeight) return DungeonFace.Keep;
        // Slope distinguishes a near-horizontal ceiling from a wall.
        var normal = System.Numerics.Vector3.Cross(b - a, c - a);
        float length = normal.Length();
        if (length < 1e-5f) return DungeonFace.Keep;
        // slope is |normal.Y| over its length. Above 0.65, which is tilted less than about 49°
        // from horizontal, the face counts as ceiling-like and hides only when HideRoof is set and
        // its lowest vertex is at least 1.8 above Floor.
        float slope = System.Math.Abs(normal.Y) / length;
        if (slope > 0.65f) return HideRoof && System.Math.Min(a.Y, System.Math.Min(b.Y, c.Y)) >= Floor + 1.8f ? DungeonFace.Hide : DungeonFace.Keep;
        var center = new System.Numerics.Vector2((a.X + b.X + c.X) / 3f, (a.Z + b.Z + c.Z) / 3f);
        // A wall face lifts when its centroid is no more than 0.15 behind the interior toward the
        // camera and Front finds its normal facing the camera.
        return System.Numerics.Vector2.Dot(center - Interior, TowardCamera) >= -0.15f &&
               CutawayMath.Front(new System.Numerics.Vector2(normal.X, normal.Z), center, Interior, TowardCamera, false)
            ? DungeonFace.Lift : DungeonFace.Keep;
    }
}

internal static class HoverHintText {
    internal static string RemapUse(string text, string nativeUse, string primary) {
        // "$KEY_Use" always becomes primary. Inside each one-line [...] span, whole-word nativeUse
        // becomes primary, while text inside <...> tags is left alone. "[<b>E</b>] Open" with E→F
        // becomes "[<b>F</b>] Open", but "[Exit]" is unchanged. Regex.Escape makes punctuation
        // keys match literally.
        text = (text ?? string.Empty).Replace("$KEY_Use", primary);
        return string.IsNullOrEmpty(nativeUse) || nativeUse == primary ? text : System.Text.RegularExpressions.Regex.Replace(text, @"\[[^\]\r\n]*\]", bracket =>
            System.Text.RegularExpressions.Regex.Replace(bracket.Value, @"<[^>]*>|[^<]+", part => part.Value.StartsWith("<", System.StringComparison.Ordinal) ? part.Value :
                System.Text.RegularExpressions.Regex.Replace(part.Value, @"(?<![\p{L}\p{N}_])" + System.Text.RegularExpressions.Regex.Escape(nativeUse) + @"(?![\p{L}\p{N}_])", _ => primary)));
    }
    /// <summary>
    /// Joins with a newline after trimming the join seam. A blank side yields the other text as
    /// given, and if both are blank, primary is returned.
    /// </summary>
    internal static string Combine(string primary, string secondary) => string.IsNullOrWhiteSpace(secondary) ? primary :
        string.IsNullOrWhiteSpace(primary) ? secondary : primary.TrimEnd() + "\n" + secondary.TrimStart();
}
