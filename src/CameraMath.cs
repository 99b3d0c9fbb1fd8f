/*
 * Camera yaw, zoom, projection and projectile math, plus small per-frame input state holders. Yaw
 * is kept unwrapped internally and only normalized to [0,360) on output. CameraTurn queues 90°
 * turns and eases between them with smoothstep, carrying leftover frame time into the next queued
 * turn. ControlMath maps stick input to camera-relative horizontal movement and back. DragState
 * and BowReleaseGate ignore input until the button has been released after a disallowed frame, so
 * they must be stepped every frame.
 */
namespace IsometricView;

internal static class CameraMath {
    /// <summary>
    /// atan(1/√2) in degrees, the pitch of a true isometric view.
    /// </summary>
    internal const float IsometricPitch = 35.26439f;
    /// <summary>
    /// The double modulo maps negatives into range: -30 becomes 330 and 720 becomes 0.
    /// </summary>
    internal static float NormalizeYaw(float yaw) => ((yaw % 360f) + 360f) % 360f;
    /// <summary>
    /// Picks the diagonal of the current quadrant: -30 gives 330, which lands in quadrant 3 and
    /// snaps to 315. Exactly 90 snaps to 135.
    /// </summary>
    internal static float SnapDiagonalYaw(float yaw) => (float)System.Math.Floor(NormalizeYaw(yaw) / 90f) * 90f + 45f;
    /// <summary>
    /// Only the sign of direction counts, so any positive or negative value is one 90° step. A
    /// direction of 0 just snaps.
    /// </summary>
    internal static float TurnDiagonal(float yaw, int direction) => NormalizeYaw(SnapDiagonalYaw(yaw) + System.Math.Sign(direction) * 90);
    /// <summary>
    /// Left gives +1 and right gives -1. Both or neither gives 0.
    /// </summary>
    internal static int ArrowTurn(bool left, bool right) => left == right ? 0 : left ? 1 : -1;
    // Keep the framed size constant as the virtual lens zooms. Returns that lens's camera
    // distance: at the native FOV it equals the framing distance.
    internal static float SimulatedDistance(float framingDistance, float nativeFov, float simulatedFov) =>
        framingDistance * (float)(System.Math.Tan(nativeFov * System.Math.PI / 360.0) / System.Math.Tan(simulatedFov * System.Math.PI / 360.0));

    // Beyond the 30 m distance ceiling the distance is pinned and the field of view is widened
    // instead, so the framed size still matches the native framing.
    internal static (float distance, float fieldOfView) InteriorProjection(float framingDistance, float nativeFov, float simulatedFov) {
        // Dividing the FOV by 360 and multiplying by π gives the half-angle in radians. Framing 10
        // at native 60° with a simulated 30° gives 10 × 0.577 / 0.268 ≈ 21.5.
        float requested = SimulatedDistance(framingDistance, nativeFov, simulatedFov);
        if (requested <= 30.0f) return (requested, simulatedFov);
        // hero is the half-height framed at the native distance, and the new FOV is
        // 2·atan(hero/30). Framing 10, native 60° and simulated 10° would ask for about 66 m. The
        // distance pins at 30 m with an FOV of about 21.8°.
        double hero = framingDistance * System.Math.Tan(nativeFov * System.Math.PI / 360.0);
        return (30.0f, (float)(System.Math.Atan(hero / 30.0) * 360.0 / System.Math.PI));
    }
    /// <summary>
    /// wheel is clamped to ±1 before scaling, a positive wheel moves closer, and the result stays
    /// within 3..30.
    /// </summary>
    internal static float Zoom(float distance, float wheel, float sensitivity) =>
        System.Math.Max(3.0f, System.Math.Min(30.0f, distance - System.Math.Max(-1.0f, System.Math.Min(1.0f, wheel)) * sensitivity));
    internal static void StepProjectile(ref System.Numerics.Vector3 position, ref System.Numerics.Vector3 velocity,
                                        float gravity, float drag, float dt) {
        velocity -= System.Numerics.Vector3.UnitY * gravity * dt;
        float magnitude = velocity.Length();
        // Drag uses the velocity after gravity, and position then advances with the fully updated
        // velocity.
        if (magnitude > 0.0f) velocity -= velocity / magnitude * (magnitude * magnitude * drag * dt);
        position += velocity * dt;
    }
}

internal sealed class CameraTurn {
    /// <summary>
    /// start and target are unwrapped yaws, so chained turns can pass 360. The queue holds ±1 turns
    /// requested mid-motion.
    /// </summary>
    float start, target, elapsed; bool moving; readonly System.Collections.Generic.Queue<int> turns = new System.Collections.Generic.Queue<int>();
    internal float Value { get; private set; }
    internal void Reset(float yaw) { Value = start = target = yaw; elapsed = 0.0f; moving = false; turns.Clear(); }
    /// <summary>
    /// A press during a turn is queued rather than dropped, so every press yields a full 90° step.
    /// </summary>
    internal void Turn(int direction) { if (direction == 0) return; if (moving) turns.Enqueue(System.Math.Sign(direction)); else Start(System.Math.Sign(direction)); }
    void Start(int direction) { start = Value; target = start + direction * 90; elapsed = 0.0f; moving = true; }
    internal float Advance(float dt, float duration) {
        // Keeping duration at least 0.01 prevents division by zero, and a negative dt is treated
        // as 0.
        duration = System.Math.Max(0.01f, duration); dt = System.Math.Max(0.0f, dt);
        // Leftover frame time carries into the next queued turn. With duration 0.2 and dt 0.3 and
        // one turn queued, the first turn finishes and the next starts 0.1 s in.
        while (moving && dt > 0.0f) {
            float segment = System.Math.Min(dt, duration - elapsed);
            dt -= segment; elapsed += segment;
            float t = System.Math.Min(1.0f, elapsed / duration);
            // Smoothstep 3t² − 2t³ eases in and out.
            Value = start + (target - start) * t * t * (3.0f - 2.0f * t);
            if (elapsed < duration) break;
            Value = target; moving = false;
            if (turns.Count > 0) Start(turns.Dequeue());
        }
        return CameraMath.NormalizeYaw(Value);
    }
}

internal static class ControlMath {
    internal static System.Numerics.Vector3 Horizontal(System.Numerics.Vector3 value, System.Numerics.Vector3 fallback) {
        // Flattens onto the XZ plane. A vector that is nearly vertical or zero returns fallback
        // unnormalized.
        value.Y = 0f;
        return value.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(value) : fallback;
    }

    internal static System.Numerics.Vector3 Movement(System.Numerics.Vector3 input, System.Numerics.Vector3 cameraForward) {
        input.Y = 0f;
        // Lengths above 1 are clamped, while smaller analog inputs keep their magnitude.
        if (input.LengthSquared() > 1f) input = System.Numerics.Vector3.Normalize(input);
        var forward = Horizontal(cameraForward, System.Numerics.Vector3.UnitZ);
        // Up × forward gives right: a forward of (0,0,1) gives (1,0,0).
        var right = System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitY, forward);
        return forward * input.Z + right * input.X;
    }

    /// <summary>
    /// The inverse of Movement: X is the component along camera right and Z the component along
    /// forward, and Y is dropped.
    /// </summary>
    internal static System.Numerics.Vector3 Rebase(System.Numerics.Vector3 world, System.Numerics.Vector3 lookForward) {
        var forward = Horizontal(lookForward, System.Numerics.Vector3.UnitZ);
        return new System.Numerics.Vector3(System.Numerics.Vector3.Dot(world, System.Numerics.Vector3.Cross(
            System.Numerics.Vector3.UnitY, forward)), 0f, System.Numerics.Vector3.Dot(world, forward));
    }

    /// <summary>
    /// A frame-rate independent smoothing weight: responsiveness 10 over dt 0.1 gives 1 − e⁻¹ ≈
    /// 0.632. Negative inputs give 0.
    /// </summary>
    internal static float FollowWeight(float responsiveness, float dt) =>
        1f - (float)System.Math.Exp(-System.Math.Max(0f, responsiveness) * System.Math.Max(0f, dt));

    internal static System.Numerics.Vector3 AimDirection(System.Numerics.Vector3 spawn, System.Numerics.Vector3 point,
        System.Numerics.Vector3 fallback) {
        var direction = point - spawn;
        return direction.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(direction) : System.Numerics.Vector3.Normalize(fallback);
    }

    internal static bool PlanePoint(System.Numerics.Vector3 origin, System.Numerics.Vector3 direction, float height,
                                    out System.Numerics.Vector3 point) {
        point = default;
        // Rays nearly parallel to the plane, and hits behind the origin, report no point. Origin Y
        // 10 with direction Y -0.5 and height 0 gives a distance of 20.
        if (System.Math.Abs(direction.Y) < 1e-5f) return false;
        float distance = (height - origin.Y) / direction.Y;
        if (distance < 0.0f || float.IsNaN(distance) || float.IsInfinity(distance)) return false;
        point = origin + direction * distance;
        return true;
    }
}

internal sealed class DragState {
    bool waitingForRelease;

    internal float Step(bool allowed, bool held, float delta, float sensitivity, bool invert) {
        // Remembering held means a press that began while disallowed does not start dragging once
        // allowed.
        if (!allowed) { waitingForRelease = held; return 0.0f; }
        if (!held) { waitingForRelease = false; return 0.0f; }
        return waitingForRelease ? 0.0f : delta * sensitivity * (invert ? -1.0f : 1.0f);
    }

    /// <summary>
    /// After a Reset, drag stays ignored until one frame without the button held.
    /// </summary>
    internal void Reset() => waitingForRelease = true;
}

internal sealed class BowReleaseGate {
    bool requireRelease;

    /// <summary>
    /// Returns true to suppress the input. After any disallowed frame, suppression lasts through
    /// the first allowed, released frame, and clears from the frame after it.
    /// </summary>
    internal bool Step(bool allowed, bool held) {
        if (!allowed) requireRelease = true;
        bool suppress = !allowed || requireRelease;
        if (allowed && !held) requireRelease = false;
        return suppress;
    }
}
