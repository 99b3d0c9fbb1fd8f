/*
 * Decides, for a player inside an interior, which wall and roof renderers to cut down or hide.
 * Update finds the structure the player stands on, from the grounded collider or a throttled
 * downward raycast. When that structure or the search radius changes, it re-collects the
 * structure's renderers and the meshes its mesh colliders use. It then fixes a floor height, a
 * camera yaw snapped to a diagonal and a cut lip from the config. Only when one of these, or the
 * structure, has changed does it rewrite the caller's hidden set and cut-height map and build a
 * new Slice, using IsShell to pick shell renderers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace IsometricView
{
    internal sealed class DungeonCutaway
    {
        /// <summary>
        /// Seconds between raycast probes, and the least time between rebuilds caused by walking
        /// around outside a Room.
        /// </summary>
        private const float ProbeInterval = .35f;
        private static readonly int ShellMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "viewblock");
        private readonly List<MeshRenderer> candidates = new List<MeshRenderer>();
        private readonly List<MeshCollider> meshColliders = new List<MeshCollider>();
        /// <summary>
        /// Shared meshes of the enabled, non-trigger mesh colliders under root; IsShell treats a
        /// renderer drawing one of these meshes as backed by a collider.
        /// </summary>
        private readonly HashSet<Mesh> collisionMeshes = new HashSet<Mesh>();
        private Transform root;
        /// <summary>
        /// Player position at the last rebuild; it is the centre of the radius filter, and of the
        /// slice when the root has no Room.
        /// </summary>
        private Vector3 origin;
        private float floor;
        private float lip;
        private float radius;
        private float nextProbe;
        /// <summary>
        /// NaN marks that no pass has run yet. It seeds floor from the player's height, and because
        /// NaN never equals the snapped yaw it forces the first pass through.
        /// </summary>
        private float yaw = float.NaN;
        private bool hideRoof;
        internal DungeonSlice Slice { get; private set; }
        /// <summary>
        /// Returns true when hidden and cuts were rewritten, and false when nothing relevant
        /// changed and the caller's collections were left alone. topologyChanged reports that the
        /// candidate lists were re-collected.
        /// </summary>
        internal bool Update(Camera camera, Player player, IsometricConfig config, HashSet<Renderer> hidden, Dictionary<Renderer, float> cuts, out bool topologyChanged)
        {
            topologyChanged = false;
            Vector3 position = player.transform.position;
            Collider ground = player.IsOnGround() ? player.GetLastGroundCollider() : null;
            // With no ground collider and no current root, probe straight down from 0.2 above the
            // feet for up to 3 units, at most once per ProbeInterval.
            if (!ground && !root && Time.unscaledTime >= nextProbe)
            {
                nextProbe = Time.unscaledTime + ProbeInterval;
                if (Physics.Raycast(position + Vector3.up * .2f, Vector3.down, out RaycastHit hit, 3f, ShellMask, QueryTriggerInteraction.Ignore))
                    ground = hit.collider;
            }
            Transform target = ground ? FindRoot(ground.transform) : root;
            bool inRoom = target && target.GetComponent<Room>();
            bool moved = root != target;
            float searchRadius = config.RoomSearchRadius.Value;
            // Outside a Room the renderers are filtered by distance from origin. Moving more than
            // 3 units horizontally, once the probe timer has elapsed, therefore rebuilds around
            // the new spot.
            bool walkedLooseRoom = !inRoom && HorizontalDistance(position, origin) > 3f;
            bool rebuild = moved || searchRadius != radius || (walkedLooseRoom && Time.unscaledTime >= nextProbe);
            if (rebuild)
            {
                topologyChanged = true;
                root = target; origin = position; radius = searchRadius;
                nextProbe = Time.unscaledTime + ProbeInterval;
                candidates.Clear(); meshColliders.Clear(); collisionMeshes.Clear();
                if (root)
                {
                    root.GetComponentsInChildren(false, candidates);
                    root.GetComponentsInChildren(false, meshColliders);
                    foreach (MeshCollider collider in meshColliders)
                        if (collider && collider.enabled && !collider.isTrigger && collider.sharedMesh)
                            collisionMeshes.Add(collider.sharedMesh);
                }
            }
            // The floor snaps to quarter units only when grounded, and only after a rebuild or a
            // vertical move of at least 0.75. For example, y = 12.37 gives Round(49.48) / 4 =
            // 12.25. Smaller steps keep the old floor.
            float nextFloor = float.IsNaN(yaw) ? position.y : floor;
            if (ground && (rebuild || Mathf.Abs(position.y - floor) >= .75f))
                nextFloor = Mathf.Round(position.y * 4f) / 4f;
            float nextYaw = CameraMath.SnapDiagonalYaw(camera.transform.eulerAngles.y);
            float nextLip = config.BuildingCutaway.Value ? config.BuildingWallHeight.Value : config.WallCutHeight.Value;
            bool nextRoof = config.BuildingCutaway.Value || config.HideRoofs.Value;
            if (!rebuild && floor == nextFloor && yaw == nextYaw && lip == nextLip && hideRoof == nextRoof) return false;
            floor = nextFloor; yaw = nextYaw; lip = nextLip; hideRoof = nextRoof;
            // Both collections belong to the caller and are cleared here; with no root they stay
            // empty and true is returned.
            hidden.Clear(); cuts.Clear();
            if (!root) return true;
            Vector3 focus = inRoom ? root.position : origin;
            Vector3 back = Quaternion.Euler(0f, yaw, 0f) * Vector3.back;
            Slice = new DungeonSlice(new System.Numerics.Vector2(focus.x, focus.z), new System.Numerics.Vector2(back.x, back.z), floor, hideRoof);
            foreach (MeshRenderer renderer in candidates)
            {
                if (!IsShell(renderer, out bool roof)) continue;
                Bounds bounds = renderer.bounds;
                // Pieces whose top lies at or below floor + lip need no cut. Outside a Room,
                // pieces whose nearest point is farther than radius from origin are skipped.
                if (bounds.max.y <= floor + lip || (!inRoom && (bounds.ClosestPoint(origin) - origin).sqrMagnitude > radius * radius)) continue;
                // Roof pieces starting at least 1.8 above the floor are hidden whole when hideRoof
                // is set, and otherwise left untouched. Every other shell piece gets a cut height
                // of floor + lip.
                if (roof && bounds.min.y >= floor + 1.8f) { if (hideRoof) hidden.Add(renderer); }
                else cuts[renderer] = floor + lip;
            }
            return true;
        }
        /// <summary>
        /// Prefers an enclosing Room, then the Location's interior transform when the node lies
        /// under it. Failing both, it climbs to the highest ancestor of a chain for which
        /// Character.InInterior holds, and returns null if the node itself fails that test.
        /// </summary>
        private static Transform FindRoot(Transform node)
        {
            Room room = node.GetComponentInParent<Room>();
            if (room) return room.transform;
            Location location = node.GetComponentInParent<Location>();
            if (location && location.m_interiorTransform && node.IsChildOf(location.m_interiorTransform)) return location.m_interiorTransform;
            Transform current = node;
            while (current.parent && Character.InInterior(current.parent)) current = current.parent;
            return Character.InInterior(current) ? current : null;
        }
        /// <summary>
        /// Rejects disabled renderers, fade proxies, anything under a Character or Interactable,
        /// and renderers without a mesh. Walking from the renderer up to root, a Stair name rejects
        /// it, a Roof or "ceiling" name marks it as roof, and Roof, Wall or Frame names accept it
        /// outright. An enabled non-trigger collider on any node up to and including root counts as
        /// backing.
        /// </summary>
        private bool IsShell(MeshRenderer renderer, out bool roof)
        {
            roof = false;
            if (!renderer || !renderer.enabled || renderer.GetComponent<FadeProxyMarker>() || renderer.GetComponentInParent<Character>() || renderer.GetComponentInParent<Interactable>() != null)
                return false;
            Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (!mesh) return false;
            bool layoutPiece = false;
            bool backedByCollider = collisionMeshes.Contains(mesh);
            for (Transform node = renderer.transform; node; node = node.parent)
            {
                Collider collider = node.GetComponent<Collider>();
                backedByCollider |= collider && collider.enabled && !collider.isTrigger;
                if (node == root) break;
                string name = node.name;
                BuildingKind kind = CutawayMath.Kind(name);
                if (kind == BuildingKind.Stair) return false;
                bool nodeRoof = kind == BuildingKind.Roof || name.IndexOf("ceiling", StringComparison.OrdinalIgnoreCase) >= 0;
                roof |= nodeRoof;
                layoutPiece |= nodeRoof || kind == BuildingKind.Wall || kind == BuildingKind.Frame;
            }
            if (layoutPiece) return true;
            Bounds bounds = renderer.bounds;
            bool wideEnough = Mathf.Min(bounds.size.x, bounds.size.z) >= 3.2f;
            // Unnamed pieces are judged by their bounds: a collider-backed piece taller than 1.6
            // with a horizontal side over 1.4; anything at least 3.2 wide both ways and 2.2 tall;
            // or a collider-backed wide slab starting 1.8 above the floor. For example, a
            // collider-backed piece 2 tall, 0.4 deep and 4 long passes the first test.
            return (bounds.size.y > 1.6f && backedByCollider && Mathf.Max(bounds.size.x, bounds.size.z) > 1.4f)
                || (wideEnough && bounds.size.y >= 2.2f)
                || (backedByCollider && wideEnough && bounds.min.y >= floor + 1.8f);
        }
        /// <summary>
        /// Copies b's height into the local copy of a, so only x and z contribute to the distance.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }
        /// <summary>
        /// Leaves floor, lip and Slice as they are; the NaN yaw makes the next Update start the
        /// floor from the player's height and rebuild.
        /// </summary>
        internal void Clear() { root = null; radius = 0f; yaw = float.NaN; nextProbe = 0f; candidates.Clear(); meshColliders.Clear(); collisionMeshes.Clear(); }
    }
}
