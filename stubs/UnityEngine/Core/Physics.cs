// Stand-in for Unity's physics queries: colliders answer by their world bounds (axis-aligned boxes), with Raycast/RaycastAll/RaycastNonAlloc, SphereCastNonAlloc and OverlapSphere(NonAlloc), layer masks and trigger rules.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        public Collider()
        {
            all.Add(this);
        }

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>
        /// The world-space axis-aligned box the queries use.
        /// </summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>
        /// The nearest point of the collider's bounds; a point inside is returned unchanged.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal override void MarkDestroyed()
        {
            all.Remove(this);
            base.MarkDestroyed();
        }

        /// <summary>
        /// World bounds of a local box through this collider's transform.
        /// </summary>
        internal Bounds TransformBounds(Vector3 localCenter, Vector3 localSize)
        {
            Matrix4x4 matrix = transform.localToWorldMatrix;
            Vector3 center = matrix.MultiplyPoint3x4(localCenter);
            Vector3 half = localSize * 0.5f;
            Vector3 extents = new Vector3(
                Math.Abs(matrix.m00) * half.x + Math.Abs(matrix.m01) * half.y + Math.Abs(matrix.m02) * half.z,
                Math.Abs(matrix.m10) * half.x + Math.Abs(matrix.m11) * half.y + Math.Abs(matrix.m12) * half.z,
                Math.Abs(matrix.m20) * half.x + Math.Abs(matrix.m21) * half.y + Math.Abs(matrix.m22) * half.z);
            return new Bounds(center, extents * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds() => TransformBounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// Queries treat the sphere as its enclosing cube, unlike Unity's exact sphere test. For
        /// example, with radius 0.5 at the origin, a ray along x at y = z = 0.45 hits the cube
        /// here. Unity's exact test misses, because that line's distance from the centre is about
        /// 0.636, which is more than 0.5.
        /// </summary>
        internal override Bounds WorldBounds()
        {
            Vector3 scale = transform.lossyScale;
            float worldRadius = radius * Mathf.Max(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z));
            return new Bounds(transform.TransformPoint(center), Vector3.one * (worldRadius * 2f));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>
        /// The axis of the capsule: 0 for X, 1 for Y, 2 for Z.
        /// </summary>
        public int direction { get; set; } = 1;

        /// <summary>
        /// Like the sphere, the capsule is answered as a box: radius*2 across and max(height,
        /// radius*2) along its axis. Rays that pass the rounded ends near the box corners hit here
        /// but miss in Unity.
        /// </summary>
        internal override Bounds WorldBounds()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[Mathf.Clamp(direction, 0, 2)] = Mathf.Max(height, radius * 2f);
            return TransformBounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds WorldBounds()
        {
            if (sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
            Bounds local = sharedMesh.bounds;
            return TransformBounds(local.center, local.size);
        }
    }

    /// <summary>
    /// Adds no shape, so its bounds are the zero-size box at the transform's position and queries
    /// practically never hit it. In Unity a TerrainCollider collides with the terrain's heightmap
    /// surface.
    /// </summary>
    public class TerrainCollider : Collider
    {
    }

    /// <summary>
    /// Empty body: no mass, velocity or simulation, unlike Unity's Rigidbody. It only serves as the
    /// component that attachedRigidbody finds.
    /// </summary>
    public class Rigidbody : Component
    {
    }

    public static class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// The nearest hit; a ray starting inside a collider does not hit that collider.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (RaycastHit hit in hits)
                if (hit.distance < hitInfo.distance) hitInfo = hit;
            return true;
        }

        /// <summary>
        /// Every hit, in no particular order (here: collider creation order), as in Unity.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Fills results with up to results.Length hits (unordered) and returns how many.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Sweeps a sphere; each collider's bounds are grown by the radius and the hit point is
        /// moved back onto the collider's surface.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = Overlap(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Count, results.Length);
            for (int index = 0; index < count; index++) results[index] = found[index];
            return count;
        }

        /// <summary>
        /// Enabled colliders on active objects whose layer is in the mask and whose trigger flag
        /// passes the trigger rule.
        /// </summary>
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide ||
                queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            List<Collider> result = new List<Collider>();
            foreach (Collider collider in Collider.all.ToArray())
            {
                if (collider.destroyed || !collider.enabled || collider.owner == null || !collider.owner.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.owner.layer)) == 0) continue;
                if (collider.isTrigger && !triggers) continue;
                result.Add(collider);
            }
            return result;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            direction = direction.normalized;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
                if (Intersect(collider, origin, direction, radius, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(Hit(collider, origin, direction, radius, distance, normal));
            return hits;
        }

        /// <summary>
        /// Entry distance along the (normalised) direction into the collider's bounds grown by
        /// radius. Starting inside does not count.
        /// </summary>
        internal static bool Intersect(Collider collider, Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Bounds bounds = collider.bounds;
            if (radius > 0f) bounds.Expand(radius * 2f);
            if (!bounds.Slab(origin, direction.normalized, out float enter, out _, out int axis)) return false;
            if (enter < 0f || enter > maxDistance) return false;
            distance = enter;
            // The normal is always the face normal of the box, such as (-1,0,0) for a ray
            // travelling along +x. This holds even on a sphere or capsule, where Unity returns the
            // true surface normal at the contact point.
            normal[axis] = direction[axis] > 0f ? -1f : 1f;
            return true;
        }

        internal static RaycastHit Hit(Collider collider, Vector3 origin, Vector3 direction, float radius, float distance, Vector3 normal)
        {
            RaycastHit hit = new RaycastHit();
            hit.collider = collider;
            hit.distance = distance;
            hit.normal = normal;
            hit.point = origin + direction.normalized * distance - normal * radius;
            return hit;
        }

        private static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
                if (collider.bounds.SqrDistance(position) <= radius * radius) found.Add(collider);
            return found;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Math.Min(hits.Count, results.Length);
            for (int index = 0; index < count; index++) results[index] = hits[index];
            return count;
        }
    }

    public struct LayerMask
    {
        /// <summary>
        /// The fixed layer table: the layers the callers name, at Unity's and the game's layer numbers.
        /// </summary>
        private static readonly string[] Names =
        {
            "Default", "", "Ignore Raycast", "", "", "", "", "",
            "", "character", "character_net", "character_ghost", "hitbox", "piece", "piece_nonsolid", "static_solid",
            "Default_small", "terrain", "vehicle", "viewblock", "ghost", "item"
        };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(Names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
