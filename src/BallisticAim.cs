namespace IsometricView;

// Solves the firing angle so a simulated projectile crosses the target at its horizontal distance.
// Each step applies gravity (stored as a positive acceleration), then quadratic drag:
// velocity -= velocity.normalized * (magnitude squared * drag * dt), as in CameraMath.StepProjectile.
internal static class BallisticAim {
    /// <summary>
    /// The sweep runs from -1.45 to 1.45 rad in 32 steps of 0.090625 rad. It returns the lowest
    /// pitch whose shot climbs through the target height, not any steeper solution.
    /// </summary>
    internal static bool Solve(System.Numerics.Vector3 delta, float speed, float gravity, float drag,
                               float dt, out System.Numerics.Vector3 direction) {
        // Sweep 33 pitches and bisect the first segment where the shot goes from at or below the
        // target to at or above it.
        direction = delta.LengthSquared() > 1e-6f ? System.Numerics.Vector3.Normalize(delta) : System.Numerics.Vector3.UnitZ;
        float range = (float)System.Math.Sqrt(delta.X * delta.X + delta.Z * delta.Z);
        if (range < 0.01f || speed < 0.1f) return false;
        float previousAngle = 0.0f, previousRelative = 0.0f;
        bool havePrevious = false;
        for (int sample = 0; sample <= 32; sample++) {
            float angle = -1.45f + sample * 0.090625f; // About -83 to 83 degrees.
            // A failed sample clears the bracket, so an interval is never bisected across a pitch
            // whose shot missed.
            if (!Height(range, delta.Y, angle, speed, gravity, drag, dt, out float height)) { havePrevious = false; continue; }
            float relative = height - delta.Y;
            if (havePrevious && previousRelative <= 0.0f && relative >= 0.0f) {
                float low = previousAngle, high = angle;
                for (int step = 0; step < 18; step++) {
                    float mid = (low + high) * 0.5f;
                    if (!Height(range, delta.Y, mid, speed, gravity, drag, dt, out height)) return false;
                    // The bisection keeps low under the target and high at or above it. Eighteen
                    // halvings of one 0.090625 rad segment leave about 3.5e-7 rad.
                    if (height < delta.Y) low = mid; else high = mid;
                }
                float solved = (low + high) * 0.5f;
                // The horizontal parts are the unit bearing (X/range, Z/range) scaled by cos, so
                // the result stays unit length.
                direction = new System.Numerics.Vector3(delta.X / range * (float)System.Math.Cos(solved), (float)System.Math.Sin(solved), delta.Z / range * (float)System.Math.Cos(solved));
                return true;
            }
            havePrevious = true; previousAngle = angle; previousRelative = relative;
        }
        return false;
    }

    // Height of the shot at the given horizontal range, interpolated between the two steps that
    // straddle it. A shot that drops below the target while descending reports that height; one
    // that stops moving forward or runs out of its step budget is a miss.
    static bool Height(float range, float targetHeight, float angle, float speed, float gravity,
                       float drag, float dt, out float height) {
        // The 0.005 s floor on dt bounds the step count below.
        dt = System.Math.Max(0.005f, dt);
        var position = System.Numerics.Vector3.Zero;
        // The shot is simulated in the X-Y plane, with X as horizontal distance, so only range and
        // height matter.
        var velocity = new System.Numerics.Vector3((float)System.Math.Cos(angle) * speed, (float)System.Math.Sin(angle) * speed, 0.0f);
        // The step budget covers 30 s of flight and is capped at 6000 steps. At dt 0.02 that is
        // 1500 steps.
        for (int step = 0; step < System.Math.Min(6000.0f, 30.0f / dt); step++) {
            var previousPosition = position;
            CameraMath.StepProjectile(ref position, ref velocity, gravity, drag, dt);
            if (position.X >= range) {
                height = previousPosition.Y + (position.Y - previousPosition.Y) * (range - previousPosition.X) / (position.X - previousPosition.X);
                return true;
            }
            // The reported height is already under the target, so the caller reads it as falling
            // short.
            if (velocity.Y < 0.0f && position.Y < targetHeight) { height = position.Y; return true; }
            if (velocity.X <= 0.001f) break;
        }
        height = 0.0f;
        return false;
    }
}
