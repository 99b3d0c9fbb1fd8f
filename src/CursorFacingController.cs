/*
 * Turns the local player toward the cursor or the movement direction and keeps their look pitch
 * level. ShouldFace lets InteractionMath decide from the movement length and whether the left or
 * middle mouse button is held. ApplyMovement and Apply each save the player's pitch the first time
 * they see that player, and Restore writes it back.
 */
using HarmonyLib;
using UnityEngine;

namespace IsometricView;

internal sealed class CursorFacingController
{
    private static readonly AccessTools.FieldRef<Player, float> Pitch =
        AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
    private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirection =
        AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
    private Player player;
    private float originalPitch;

    internal bool ShouldFace(Player local)
    {
        bool aiming = ZInput.GetMouseButton(0) || ZInput.GetMouseButton(2);
        Vector3 direction = MoveDirection(local);
        return InteractionMath.FaceCursor(direction.sqrMagnitude, aiming);
    }

    internal void ApplyMovement(Player local, Vector3 direction)
    {
        if (player != local)
        {
            Restore();
            player = local;
            originalPitch = Pitch(local);
        }
        if (direction.sqrMagnitude > 0.0001f)
            local.SetLookDir(direction.normalized);
        Pitch(local) = 0f;
    }

    internal void Apply(Player local, Camera camera)
    {
        if (player != local)
        {
            Restore();
            player = local;
            originalPitch = Pitch(local);
        }
        Ray ray = ScreenCoordinates.PointerRay(camera);
        Plane plane = new(Vector3.up, local.GetCenterPoint());
        // Casts the pointer ray onto a horizontal plane at the player's center height. If the ray
        // is parallel to the plane or points away from it, the player faces along the camera's
        // forward instead.
        Vector3 target = plane.Raycast(ray, out float distance)
            ? ray.GetPoint(distance)
            : local.GetCenterPoint() + camera.transform.forward;
        Vector3 direction = target - local.GetCenterPoint();
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.0001f)
            local.SetLookDir(direction.normalized);
        Pitch(local) = 0f;
    }

    internal void Restore()
    {
        if (player)
            Pitch(player) = originalPitch;
        player = null;
    }
}
