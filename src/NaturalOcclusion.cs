/*
 * Finds natural objects (trees, logs, rocks and similar) that stand between the camera and the
 * local player, and controls per-material colour on renderers. NativeRendererColors snapshots a
 * renderer's property blocks with Capture, writes a faded alpha or a darkened tint with Apply, and
 * puts the snapshot back with Restore, so Capture must come before the other two.
 * NaturalOcclusionController runs its Update at most every 0.1 s. Each run casts rays from three
 * points on the player toward the camera, casts one ray straight down from the camera, and scans
 * cached trees near the camera-player line. Roots that cover the player in the viewport are
 * time-stamped, and the stamps expire after 0.35 s. From the live stamps each run rebuilds the
 * covering renderer sets, up to 16 trunk circles and the bark sources handed to TrunkGeometry.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using V = System.Numerics;

namespace IsometricView;

internal sealed class NativeRendererColors
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// Static, so each shader is logged only once across every instance.
    /// </summary>
    private static readonly HashSet<Shader> Reported = new();

    private readonly Renderer source;
    private readonly Material[] materials;
    /// <summary>
    /// saved keeps each slot's block as found, for Restore; working receives the modified colour.
    /// </summary>
    private readonly MaterialPropertyBlock[] saved, working;
    private readonly Color[] colors;
    /// <summary>
    /// True only when there is at least one material and every material passes the native-alpha
    /// test.
    /// </summary>
    internal readonly bool CanFade;

    internal NativeRendererColors(Renderer renderer)
    {
        source = renderer;
        materials = source.sharedMaterials;
        saved = new MaterialPropertyBlock[materials.Length];
        working = new MaterialPropertyBlock[materials.Length];
        colors = new Color[materials.Length];
        CanFade = materials.Length > 0;
        for (int i = 0; i < materials.Length; i++)
        {
            saved[i] = new MaterialPropertyBlock();
            working[i] = new MaterialPropertyBlock();
            Material material = materials[i];
            // A slot counts as native alpha when it is a transparent-queue material (queue 3000 or
            // more) with ZWrite off and SrcAlpha / OneMinusSrcAlpha blending. A null material
            // fails the test.
            bool nativeAlpha = material && material.renderQueue >= 3000 &&
                material.HasProperty(ColorId) && material.HasProperty("_SrcBlend") &&
                material.HasProperty("_DstBlend") && material.HasProperty("_ZWrite") &&
                material.GetInt("_ZWrite") == 0 && material.GetInt("_SrcBlend") == (int)UnityEngine.Rendering.BlendMode.SrcAlpha &&
                material.GetInt("_DstBlend") == (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha;
            CanFade &= nativeAlpha;
            if (material && material.shader && Reported.Add(material.shader))
            {
                List<string> properties = new List<string>();
                for (int p = 0; p < material.shader.GetPropertyCount(); p++)
                {
                    string name = material.shader.GetPropertyName(p);
                    // Names are matched case-insensitively on Fade, Alpha or Dither, plus the
                    // exact names _Opacity and _Color.
                    if (name.IndexOf("Fade", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Alpha", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Dither", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name == "_Opacity" || name == "_Color") properties.Add(name);
                }
                Plugin.Instance?.LogMaterial(
                    "Native visibility shader: " + material.shader.name + ", queue=" + material.renderQueue +
                    ", native-alpha=" + nativeAlpha + ", relevant properties=" + string.Join(",", properties));
            }
        }
    }

    internal void Capture()
    {
        for (int i = 0; i < materials.Length; i++)
        {
            source.GetPropertyBlock(saved[i], i);
            source.GetPropertyBlock(working[i], i);
            // An empty per-slot block falls back to the renderer-wide block, so a colour set at
            // renderer level is still picked up.
            if (working[i].isEmpty) source.GetPropertyBlock(working[i]);
            // Colour source order: the property block, then the material's _Color, then white.
            colors[i] = working[i].HasColor(ColorId)
                ? working[i].GetColor(ColorId)
                : materials[i] && materials[i].HasProperty(ColorId) ? materials[i].GetColor(ColorId) : Color.white;
        }
    }

    /// <summary>
    /// Works from the colours saved by Capture, not from current ones, so repeated calls do not
    /// compound. For example, alpha 1 with occluderVisibility 0.3 gives 0.3 on every call.
    /// </summary>
    internal void Apply(bool fade)
    {
        for (int i = 0; i < materials.Length; i++)
        {
            // Slots without _Color are left with their block unchanged.
            if (!materials[i] || !materials[i].HasProperty(ColorId)) continue;
            Color value = colors[i];
            if (fade) value.a *= PresentationTokens.Current.occluderVisibility;
            else
            {
                // Only the material colour is tinted; cutoff and blend state
                // stay untouched.
                float tint = PresentationTokens.Current.bushTintStrength;
                // Example: (0.8, 0.6, 0.4) with a tint of 0.5 becomes (0.4, 0.3, 0.2); alpha keeps
                // its captured value.
                value.r *= tint;
                value.g *= tint;
                value.b *= tint;
            }
            working[i].SetColor(ColorId, value);
            source.SetPropertyBlock(working[i], i);
        }
    }

    internal void Restore()
    {
        // A destroyed renderer is skipped entirely.
        if (!source) return;
        // An empty snapshot is written back as null rather than as an empty block.
        for (int i = 0; i < materials.Length; i++)
            source.SetPropertyBlock(saved[i].isEmpty ? null : saved[i], i);
    }
}

internal sealed class NaturalOcclusionController
{
    private static readonly int Mask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "vehicle", "viewblock");

    /// <summary>
    /// nextCheck limits Update to one pass every 0.1 s; nextTrees limits the tree search to once a
    /// second.
    /// </summary>
    private float nextCheck, nextTrees;
    internal bool CameraObstructed { get; private set; }
    internal bool OnlyTreeRenderers { get; private set; }
    /// <summary>
    /// Renderers of marked roots whose own bounds cover the player; TreeRenderers is the subset
    /// that belongs to tree roots.
    /// </summary>
    internal readonly HashSet<Renderer> Hidden = new HashSet<Renderer>();
    internal readonly HashSet<Renderer> TreeRenderers = new HashSet<Renderer>();
    private readonly HashSet<Transform> roots = new HashSet<Transform>();
    /// <summary>
    /// Last time each root was marked; Update drops entries older than 0.35 s together with their
    /// cached renderer arrays.
    /// </summary>
    private readonly Dictionary<Transform, float> seen = new Dictionary<Transform, float>();
    private readonly Dictionary<Transform, Renderer[]> renderers = new Dictionary<Transform, Renderer[]>();
    private readonly List<Transform> expired = new List<Transform>();
    private readonly List<TreeBase> trees = new List<TreeBase>();
    /// <summary>
    /// Each entry holds a trunk base position in xyz and its radius in w; only the first TrunkCount
    /// entries are valid.
    /// </summary>
    internal readonly Vector4[] Trunks = new Vector4[16];
    internal int TrunkCount { get; private set; }
    private readonly List<Vector4> nearTrunks = new List<Vector4>();
    internal readonly TrunkGeometry Bark = new TrunkGeometry();
    internal readonly HashSet<Renderer> BarkSources = new HashSet<Renderer>();
    /// <summary>
    /// Roots that some player ray hit within 1 m horizontally of their origin.
    /// </summary>
    private readonly HashSet<Transform> onBodyRay = new HashSet<Transform>();
    /// <summary>
    /// Tree roots whose trunk hit on some ray lies more than 0.15 m nearer the player than that
    /// ray's farthest trunk hit.
    /// </summary>
    private readonly HashSet<Transform> rearTrunks = new HashSet<Transform>();
    private readonly Dictionary<Transform, float> rayTrunks = new Dictionary<Transform, float>();

    internal static bool IsNatural(Collider collider)
    {
        // Build pieces, characters and item drops never count as natural.
        if (!collider || collider.GetComponentInParent<Piece>() || collider.GetComponentInParent<Character>()) return false;
        if (collider.GetComponentInParent<ItemDrop>()) return false;
        Transform root = Root(collider);
        return root && (collider.GetComponentInParent<MineRock>() || collider.GetComponentInParent<MineRock5>() ||
            VisualRules.Natural(root.name, collider.GetComponentInParent<TreeBase>() || collider.GetComponentInParent<TreeLog>()));
    }

    private static Transform Root(Collider collider)
    {
        if (!collider) return null;
        // Root lookup order is tree, log, mine rock, MineRock5, destructible, then LOD group; with
        // none of them the collider's own transform is used.
        Component root = collider.GetComponentInParent<TreeBase>();
        if (!root) root = collider.GetComponentInParent<TreeLog>();
        if (!root) root = collider.GetComponentInParent<MineRock>();
        if (!root) root = collider.GetComponentInParent<MineRock5>();
        if (!root) root = collider.GetComponentInParent<Destructible>();
        if (!root) root = collider.GetComponentInParent<LODGroup>();
        return root ? root.transform : collider.transform;
    }

    /// <summary>
    /// Reflects the roots collected by the most recent Update.
    /// </summary>
    internal bool Contains(Collider collider) => collider && roots.Contains(Root(collider));

    internal void Update(Camera camera, Player player, float haloMetres)
    {
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.1f;
        Vector3 center = player.GetCenterPoint();
        // Per-run results are reset here; the seen stamps carry over between runs.
        CameraObstructed = false;
        onBodyRay.Clear();
        rearTrunks.Clear();
        BarkSources.Clear();

        // The three targets are the body centre, the top point, and 0.15 m above the feet.
        Vector3[] targets = { center, player.GetTopPoint(), player.transform.position + Vector3.up * 0.15f };
        foreach (Vector3 target in targets)
        {
            Vector3 direction = camera.transform.position - target;
            rayTrunks.Clear();
            float farthest = float.NegativeInfinity;
            // The ray starts 0.08 m toward the camera and is shortened by the same amount, so it
            // still ends at the camera; Mathf.Max stops the length going negative when the target
            // is within 0.08 m of the camera.
            foreach (RaycastHit hit in Physics.RaycastAll(target + direction.normalized * 0.08f, direction.normalized,
                Mathf.Max(0f, direction.magnitude - 0.08f), Mask, QueryTriggerInteraction.Ignore))
            {
                if (!IsNatural(hit.collider)) continue;
                Transform root = Root(hit.collider);
                // Every natural hit is marked, even when it is far from the root's axis.
                Mark(root);
                Vector3 local = hit.point - root.position;
                // Only hits within 1 m horizontally of the root origin count as trunk hits; the
                // squared distance is compared with 1.
                if (local.x * local.x + local.z * local.z >= 1f) continue;
                onBodyRay.Add(root);
                if (!root.GetComponent<TreeBase>()) continue;
                if (!rayTrunks.TryGetValue(root, out float previous) || hit.distance > previous) rayTrunks[root] = hit.distance;
                // hit.distance grows toward the camera. For example, trunk hits at 2 m and 5 m add
                // the 2 m tree to rearTrunks (2.15 < 5) but not the 5 m tree.
                farthest = Mathf.Max(farthest, hit.distance);
            }
            // rayTrunks holds the farthest trunk hit of this ray for each tree root.
            foreach (var item in rayTrunks) if (item.Value + 0.15f < farthest) rearTrunks.Add(item.Key);
        }

        if (Time.unscaledTime >= nextTrees)
        {
            trees.Clear();
            // The full scene search is done here only once a second; the other runs reuse this
            // list.
            trees.AddRange(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.InstanceID));
            // Renderer lists of roots that were inspected but not marked are dropped with each search.
            foreach (Transform root in renderers.Keys.Where(root => !seen.ContainsKey(root)).ToList()) renderers.Remove(root);
            nextTrees = Time.unscaledTime + 1f;
        }
        // Reaches at least 30 m, and 30 m below the player centre. With the camera 20 m above the
        // centre, the ray is 50 m long.
        float depth = Mathf.Max(30f, camera.transform.position.y - center.y + 30f);
        foreach (RaycastHit hit in Physics.RaycastAll(camera.transform.position, Vector3.down, depth,
            Mask, QueryTriggerInteraction.Ignore))
        {
            if (!IsNatural(hit.collider)) continue;
            Transform root = Root(hit.collider);
            Renderer[] values = Renderers(root);
            // The whole root is tested by the combined bounds of all its renderers; roots without
            // renderers are skipped.
            if (values.Length == 0 || !Covers(camera, center, Combine(root, values), haloMetres, out bool canopy)) continue;
            Mark(root);
            // CameraObstructed ends up true if any covering root counts as a canopy.
            CameraObstructed |= canopy;
        }
        foreach (TreeBase tree in trees)
        {
            // Destroyed, inactive and build-piece trees are skipped.
            if (!tree || !tree.gameObject.activeInHierarchy || tree.GetComponentInParent<Piece>()) continue;
            Vector3 position = tree.transform.position;
            // Keep the broad world scan local to the line between player and camera.
            if (!ViewOcclusion.NearSegment(new V.Vector3(position.x, 0f, position.z), new V.Vector3(center.x, 0f, center.z),
                new V.Vector3(camera.transform.position.x, 0f, camera.transform.position.z), 32f)) continue;
            Renderer[] values = Renderers(tree.transform);
            if (values.Length == 0) continue;
            if (!Covers(camera, center, Combine(tree.transform, values), haloMetres, out bool canopy)) continue;
            Mark(tree.transform);
            CameraObstructed |= canopy;
        }

        expired.Clear();
        // Stale keys are collected first because the dictionary cannot be changed while it is
        // being enumerated; destroyed roots expire too.
        foreach (var pair in seen) if (!pair.Key || Time.unscaledTime - pair.Value > 0.35f) expired.Add(pair.Key);
        foreach (Transform root in expired) { seen.Remove(root); renderers.Remove(root); }

        Hidden.Clear();
        TreeRenderers.Clear();
        roots.Clear();
        nearTrunks.Clear();
        // Stays true only if every hidden renderer belongs to a tree root; it is also true when
        // nothing is hidden.
        OnlyTreeRenderers = true;
        foreach (var item in seen)
        {
            if (!item.Key) continue;
            roots.Add(item.Key);
            Vector3 rootPosition = item.Key.position;
            bool treeRoot = item.Key.GetComponent<TreeBase>();
            // 100 is 10 m squared.
            bool closeToPlayer = (rootPosition - player.transform.position).sqrMagnitude < 100f;
            if (treeRoot)
            {
                Renderer[] rootRenderers = Renderers(item.Key);
                if (rootRenderers.Length > 0)
                {
                    Vector3 extents = Combine(item.Key, rootRenderers).extents;
                    // Estimate the trunk base radius, clamped to 0.55-2.4 m.
                    float radius = Mathf.Clamp(Mathf.Min(extents.x, extents.z) * 0.25f, 0.55f, 2.4f);
                    // Example: extents of 6 × 8 m give 6 × 0.25 = 1.5 m, while extents of 1 m give
                    // 0.25, which is raised to 0.55.
                    nearTrunks.Add(new Vector4(rootPosition.x, rootPosition.y, rootPosition.z, radius));
                    // Bark is prepared for trunks behind a ray hit, or for nearby
                    // trunks that no ray touched close to their base.
                    if (rearTrunks.Contains(item.Key) || (closeToPlayer && !onBodyRay.Contains(item.Key)))
                    {
                        foreach (Renderer renderer in rootRenderers)
                        {
                            if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                            LODGroup rendererLod = renderer.GetComponentInParent<LODGroup>();
                            // Renderers that are not in LOD 0 of their LOD group are skipped, so
                            // only the most detailed mesh feeds the bark.
                            if (rendererLod && rendererLod.lodCount > 0 && System.Array.IndexOf(rendererLod.GetLODs()[0].renderers, renderer) < 0) continue;
                            BarkSources.Add(renderer);
                            Bark.Prepare(renderer, item.Key);
                        }
                    }
                }
            }
            // Each renderer is tested on its own bounds, so parts of a marked root that do not
            // cover the player stay out of Hidden.
            foreach (Renderer renderer in Renderers(item.Key))
            {
                if (renderer && renderer.enabled && !renderer.forceRenderingOff &&
                    Covers(camera, center, renderer.bounds, haloMetres, out _))
                {
                    Hidden.Add(renderer);
                    if (treeRoot) TreeRenderers.Add(renderer);
                    OnlyTreeRenderers &= treeRoot;
                }
            }
        }
        // Sorted by distance to the player centre only when more than 16 trunks were found; the
        // cast to Vector3 drops the radius.
        if (nearTrunks.Count > Trunks.Length)
            nearTrunks.Sort((a, b) => ((Vector3)a - center).sqrMagnitude.CompareTo(((Vector3)b - center).sqrMagnitude));
        TrunkCount = Mathf.Min(Trunks.Length, nearTrunks.Count);
        // Bark receives this run's complete source set.
        Bark.Retain(BarkSources);
        nearTrunks.CopyTo(0, Trunks, 0, TrunkCount);
    }

    private void Mark(Transform root) { if (root) seen[root] = Time.unscaledTime; }

    private Renderer[] Renderers(Transform root)
    {
        // Cached arrays can later hold destroyed renderers, so callers check each entry.
        if (renderers.TryGetValue(root, out Renderer[] value)) return value;
        List<Renderer> values = new List<Renderer>();
        // Inactive children are excluded when the array is built.
        root.GetComponentsInChildren(false, values);
        values.RemoveAll(r => !r ||
            // A fade proxy is stored below the foliage, but it is live-state
            // data rather than imported renderer material. Combining its large
            // clip box would make a small tree look far in depth and height.
            r.GetComponent<FadeProxyMarker>() ||
            !(r is MeshRenderer || r is SkinnedMeshRenderer || r is BillboardRenderer));
        value = values.ToArray();
        renderers[root] = value;
        return value;
    }

    /// <summary>
    /// Assumes at least one element, because values[0] is read directly; both callers check Length
    /// first.
    /// </summary>
    private static Bounds Combine(Transform root, Renderer[] values)
    {
        // Without a first renderer the box starts at root.position rather
        // than at the world origin.
        Bounds result = values[0] ? values[0].bounds : new Bounds(root.position, Vector3.zero);
        foreach (Renderer renderer in values) if (renderer) result.Encapsulate(renderer.bounds);
        return result;
    }

    /// <summary>
    /// Returns whether the bounds cover the player's halo on screen. canopy is set only when they
    /// cover and ViewOcclusion.CameraCanopy also agrees.
    /// </summary>
    private static bool Covers(Camera camera, Vector3 player, Bounds bounds, float haloMetres, out bool canopy)
    {
        // Project the eight corners of the bounds into the viewport.
        Vector3 extents = bounds.extents;
        // A camera inside the box is treated as full-view coverage further down.
        bool contains = bounds.Contains(camera.transform.position);
        canopy = false;
        Vector2 minimumView = Vector2.one * float.PositiveInfinity;
        Vector2 maximumView = Vector2.one * float.NegativeInfinity;
        float nearest = float.PositiveInfinity;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bit 0 picks the x sign, bit 1 the y sign and bit 2 the z sign; corner 5 (binary 101)
            // gives (+, -, +).
            Vector3 signs = new Vector3(
                (corner & 1) == 0 ? -1f : 1f,
                (corner & 2) == 0 ? -1f : 1f,
                (corner & 4) == 0 ? -1f : 1f);
            Vector3 v = camera.WorldToViewportPoint(bounds.center + Vector3.Scale(extents, signs));
            // v.z is the depth along the view direction in world units.
            if (v.z <= camera.nearClipPlane)
            {
                // A corner behind the camera plane makes the box too coarse;
                // treat it as covering the whole view.
                contains = true;
                continue;
            }
            minimumView = Vector2.Min(minimumView, v);
            maximumView = Vector2.Max(maximumView, v);
            nearest = Mathf.Min(nearest, v.z);
        }
        // Bounds wholly behind the camera cover nothing.
        if (float.IsPositiveInfinity(nearest)) return false;
        Vector3 p = camera.WorldToViewportPoint(player);
        // Example: a halo of 2 m gives 1.2 m, and 0.2 m gives 0.35 m after clamping.
        float requestedRadius = Mathf.Clamp(haloMetres * 0.6f, 0.35f, 2.2f);
        Vector3 q = camera.WorldToViewportPoint(player + camera.transform.up * requestedRadius);
        // Measured as a fraction of viewport height and clamped to 0.005-0.05. The x half-size is
        // divided by the aspect ratio because viewport x spans the wider screen width.
        float viewRadius = Mathf.Clamp(Mathf.Abs(q.y - p.y), 0.005f, 0.05f);
        if (contains)
        {
            // A containing box is widened to the whole viewport, starting at the near plane.
            minimumView = Vector2.zero;
            maximumView = Vector2.one;
            nearest = camera.nearClipPlane;
        }
        canopy = ViewOcclusion.CameraCanopy(
            new V.Vector4(minimumView.x, minimumView.y, maximumView.x, maximumView.y),
            nearest, p.z, Vector3.Distance(bounds.center, player), contains);
        bool covers = VisualRules.CoversPlayer(minimumView.x, minimumView.y, maximumView.x, maximumView.y, nearest,
            p.z, p.x, p.y, viewRadius / camera.aspect, viewRadius);
        canopy &= covers;
        return covers;
    }

    /// <summary>
    /// Releases the bark geometry and clears the caches and timers, so the next Update runs both
    /// searches at once.
    /// </summary>
    internal void Dispose()
    {
        Bark.Dispose();
        BarkSources.Clear(); Hidden.Clear(); TreeRenderers.Clear(); roots.Clear(); seen.Clear(); renderers.Clear(); trees.Clear(); expired.Clear();
        nextCheck = nextTrees = 0f;
        CameraObstructed = false;
    }
}
