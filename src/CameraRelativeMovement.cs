/*
 * Converts vectors between Unity and System.Numerics and wraps ControlMath, turning movement input
 * relative to a forward vector and rebasing it onto a look direction, all in Unity types.
 */
using UnityEngine;

namespace IsometricView;

internal static class CameraRelativeMovement
{
    internal static System.Numerics.Vector3 ToNumerics(this Vector3 value)
    {
        return new(value.x, value.y, value.z);
    }

    internal static Vector3 ToUnity(this System.Numerics.Vector3 value)
    {
        return new(value.X, value.Y, value.Z);
    }

    internal static Vector3 Rebase(Vector3 input, Vector3 forward, Vector3 look)
    {
        return ToUnity(ControlMath.Rebase(
            ControlMath.Movement(ToNumerics(input), ToNumerics(forward)),
            ToNumerics(look)));
    }
}
