/*
 * Chooses the hostile character under the pointer and decides whether an existing target may stay
 * selected. Both checks share a 128-entry hit buffer and fall back to an allocating RaycastAll
 * when it fills, so no hit is dropped. A target is picked within 18 units of the player but kept
 * out to 22 units. It is kept only while on screen, hostile, and visible from the camera at its
 * center or top point.
 */
namespace IsometricView;

using UnityEngine;

internal static class TargetPicker {
  private const float SelectRange = 18f;
  private const float RetainRange = 22f;
  private static readonly int Mask = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","character","character_net","character_ghost","hitbox","vehicle","viewblock");
  private static readonly RaycastHit[] Hits = new RaycastHit[128];

  internal static Character Pick(IsometricCameraController controller, Player player, Vector3 pointer) {
    var originalRay = ScreenCoordinates.PointerRayAt(controller.Camera, pointer);
    var count = Physics.RaycastNonAlloc(originalRay, Hits, 1000f, Mask, QueryTriggerInteraction.Collide);
    var hits = Hits;
    if (count == Hits.Length) {hits = Physics.RaycastAll(originalRay, 1000f, Mask, QueryTriggerInteraction.Collide); count = hits.Length;}
    var nearest = float.PositiveInfinity;
    var nearestID = int.MaxValue;
    Character selected = null;
    for (var i = 0; i < count; i++) {
      var hit = hits[i];
      if (!hit.collider || CursorOcclusion.Ignore(hit, controller.Camera, player)) {continue;}
      var character = hit.collider.GetComponentInParent<Character>();
      // Hits on the player are passed over, and trigger or hidden-obstacle hits count only when
      // they belong to a character.
      if (character == player || (!character && (hit.collider.isTrigger || controller.IsHiddenObstacle(hit.collider)))) {continue;}
      var id = hit.collider.GetInstanceID();
      // The nearest hit wins, with ties going to the lower collider instance ID so the result does
      // not depend on hit order.
      if (!(hit.distance < nearest || (hit.distance == nearest && id < nearestID))) {continue;}
      nearest = hit.distance;
      nearestID = id;
      // A nearer wall or non-hostile character clears the choice, so an enemy behind an obstacle
      // cannot be picked.
      selected = character && !character.IsPlayer() && !character.IsDead() && BaseAI.IsEnemy(player, character) ? character : null;
    }
    return InRange(selected, player, SelectRange) ? selected : null;
  }

  internal static bool OnScreen(Character target, Camera camera) => target && camera && target.isActiveAndEnabled && !target.m_hideHud && !target.IsDead() && target.GetHealth() > 0f && ScreenSpaceMath.InViewport(CameraRelativeMovement.ToNumerics(camera.WorldToViewportPoint(target.GetCenterPoint())));

  internal static bool Retain(Character target, Player player, IsometricCameraController controller) {
    var camera = controller.Camera;
    if (!InRange(target, player, RetainRange) || !OnScreen(target, camera) || !BaseAI.IsEnemy(player, target)) {return false;}
    return ClearSight(target.GetCenterPoint(), target, player, controller) || ClearSight(target.GetTopPoint(), target, player, controller);
  }

  private static bool ClearSight(Vector3 point, Character target, Player player, IsometricCameraController controller) {
    var camera = controller.Camera;
    var viewport = camera.WorldToViewportPoint(point);
    var ray = camera.ViewportPointToRay(viewport);
    var distance = Vector3.Distance(ray.origin, point);
    // Triggers are ignored here, unlike in Pick.
    var count = Physics.RaycastNonAlloc(ray, Hits, distance, Mask, QueryTriggerInteraction.Ignore);
    var hits = Hits;
    if (count == Hits.Length) {hits = Physics.RaycastAll(ray, distance, Mask, QueryTriggerInteraction.Ignore); count = hits.Length;}
    var ghost = NativeCursorRays.Ghost(player);
    for (var i = 0; i < count; i++) {
      var collider = hits[i].collider;
      if (!collider) {continue;}
      var character = collider.GetComponentInParent<Character>();
      // Anything else along the ray blocks the view; only the target, the player, hidden obstacles
      // and the ghost's colliders are let through.
      if (character == target || character == player || controller.IsHiddenObstacle(collider) || (ghost && collider.transform.IsChildOf(ghost.transform))) {continue;}
      return false;
    }
    return true;
  }

  /// <summary>
  /// Compares squared distances, so a radius of 18 becomes a limit of 324.
  /// </summary>
  private static bool InRange(Character target, Player player, float radius) => target && player && (target.transform.position - player.transform.position).sqrMagnitude <= radius * radius;
}
