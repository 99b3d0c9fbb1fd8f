/*
 * Immutable clip vertex holding a position, its barycentric weights over the source triangle's
 * corners, and whether it lies on the clipping plane.
 */
using System.Numerics;

namespace IsometricView;

internal readonly struct ClipPoint
{
    internal readonly Vector3 Position;
    internal readonly Vector3 Weights;
    internal readonly bool OnPlane;

    internal ClipPoint(Vector3 position, Vector3 weights, bool onPlane = false)
    {
        Position = position;
        Weights = weights;
        OnPlane = onPlane;
    }
}
