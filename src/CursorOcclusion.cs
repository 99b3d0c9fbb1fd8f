/*
 * Decides whether a ray hit is skipped as foreground clutter. A missing collider or the placement
 * ghost is skipped, and characters never are. Otherwise VisualRules.Foreground judges the hit from
 * the hidden-obstacle and natural flags and from its depth past the player's centre along the
 * camera's forward axis.
 */
using UnityEngine;

namespace IsometricView;

internal static class CursorOcclusion
{
    internal static bool Ignore(RaycastHit hit, Camera camera, Player player)
    {
        var collider = hit.collider; if (!collider) return true;
        if (collider.GetComponentInParent<Character>()) return false;
        var ghost = NativeCursorRays.Ghost(player); if (ghost && collider.transform.IsChildOf(ghost.transform)) return true;
        var plugin = Plugin.Instance; bool hiddenObstacle = plugin != null && plugin.CameraController.IsHiddenObstacle(collider);
        bool tree = collider.GetComponentInParent<TreeBase>() || collider.GetComponentInParent<TreeLog>();
        var destructible = collider.GetComponentInParent<Destructible>(); string name = destructible ? destructible.gameObject.name : collider.gameObject.name;
        bool natural = !collider.GetComponentInParent<Piece>() && VisualRules.Natural(name, tree);
        float depthFromPlayer = Vector3.Dot(hit.point - player.GetCenterPoint(), camera.transform.forward);
        return VisualRules.Foreground(hiddenObstacle, natural, false, depthFromPlayer);
    }
}
