/*
 * Hides, cuts or recolors renderers that stand between a camera and the local player, and fixes
 * pointer-driven aiming and cursor raycasts. LocalOcclusionController hooks Camera.onPreCull and
 * Camera.onPostRender in Update. For each render of the main camera, BeforeCull restores the
 * previous changes, refreshes the room, natural and obstacle sets, and Apply changes renderers,
 * fog, shadow distance and occlusion culling. AfterRender undoes them and reapplies them when a
 * nested camera finishes inside the main camera's render. MouseAimController caches one
 * pointer-ray aim point per frame, and NativeCursorRays swaps native origins, forwards and
 * placement casts for pointer-ray ones when cursor input is active for the local player.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace IsometricView
{
    internal sealed class LocalOcclusionController
    {
        /// <summary>
        /// Layers scanned by Trace and by the camera overlap sphere; unlike the aim mask below,
        /// this one leaves out terrain and every character layer.
        /// </summary>
        private static readonly int WorldMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "viewblock");
        /// <summary>
        /// Built in the constructor from Capture, ApplyRenderer and a delegate that writes back the
        /// captured colors, forceRenderingOff and shadow mode; Apply begins it over the sorted
        /// candidate list and Restore ends it.
        /// </summary>
        private readonly StateLease<Renderer, ViewState> lease;
        /// <summary>
        /// Mesh and skinned renderers of objects hit by the obstacle traces, filtered again in
        /// BeforeCull before being merged into revealSources.
        /// </summary>
        private readonly HashSet<Renderer> blockers = new HashSet<Renderer>();
        /// <summary>
        /// Colliders that passed every AddObstacle filter; IsObstruction consults them only while
        /// the natural reveal renderer is active.
        /// </summary>
        private readonly HashSet<Collider> obstacles = new HashSet<Collider>();
        /// <summary>
        /// Shared scratch list: SetHoveredBush, AddObstacle and Apply each clear and refill it, so
        /// its contents belong to whichever of them ran last.
        /// </summary>
        private readonly List<Renderer> candidates = new List<Renderer>();
        private readonly HashSet<Renderer> candidateSet = new HashSet<Renderer>();
        /// <summary>
        /// Union of naturally hidden renderers and blockers, handed to the reveal renderer; when it
        /// is non-empty, Apply also turns occlusion culling off.
        /// </summary>
        private readonly HashSet<Renderer> revealSources = new HashSet<Renderer>();
        /// <summary>
        /// Cameras whose BeforeCull ran and whose AfterRender has not yet popped them, so
        /// AfterRender can tell whether the main camera's render is still in progress.
        /// </summary>
        private readonly List<Camera> renderStack = new List<Camera>();
        private readonly List<Character> nearbyCharacters = new List<Character>();
        /// <summary>
        /// When a query fills all 128 slots, the results may be cut short, so the callers repeat it
        /// with the allocating Physics overload.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[128];
        private readonly Collider[] overlaps = new Collider[128];
        /// <summary>
        /// Color snapshots reused across frames for bush renderers; CollectObstacles empties the
        /// cache once it grows past 128 entries.
        /// </summary>
        private readonly Dictionary<Renderer, NativeRendererColors> colorStates = new Dictionary<Renderer, NativeRendererColors>();
        /// <summary>
        /// Roots already expanded by AddObstacle, so several colliders of one object gather its
        /// renderers only once.
        /// </summary>
        private readonly HashSet<Transform> obstacleRoots = new HashSet<Transform>();
        private readonly HashSet<Renderer> bushRenderers = new HashSet<Renderer>();
        private readonly RoomCutawayController room = new RoomCutawayController();
        private readonly RoomCutawayRenderer roomRenderer = new RoomCutawayRenderer();
        private readonly NaturalOcclusionController natural = new NaturalOcclusionController();
        private readonly NaturalRevealRenderer naturalRenderer = new NaturalRevealRenderer(m => Plugin.Instance?.Warn(m), null);
        private readonly VisibilityTiming timing = new VisibilityTiming();
        private readonly IsometricFog fog = new IsometricFog();
        private Transform bush;
        /// <summary>
        /// Reveal circle radius in world units: set from config when the camera changes, rescaled
        /// each main-camera BeforeCull, and read by HammerSurface.
        /// </summary>
        private float revealRadius;
        private IsometricConfig config;
        private Camera main;
        private Player player;
        private float shadowOffset;
        private float originalShadow;
        /// <summary>
        /// Ownership flags make Restore write back shadow distance and occlusion culling only after
        /// Apply has saved them, so repeated Restore calls change nothing.
        /// </summary>
        private bool ownsShadow;
        private bool ownsOcclusion;
        private bool originalOcclusion;
        /// <summary>
        /// Unscaled time before which CollectObstacles is not run again; zero forces a search on
        /// the next main-camera cull.
        /// </summary>
        private float nextSearch;
        internal LocalOcclusionController()
        {
            // The key selector is the renderer itself; restore leaves colors alone for renderers
            // captured without them, because the null check skips them.
            lease = new StateLease<Renderer, ViewState>(item => item, Capture, ApplyRenderer,
                (item, state) =>
                {
                    state.colors?.Restore();
                    item.forceRenderingOff = state.hidden;
                    item.shadowCastingMode = state.shadow;
                });
        }
        /// <summary>
        /// Colors are snapshotted only for hovered-bush renderers that the room logic does not hide
        /// or cut, so a renderer never gets both a tint and a cut. The NativeRendererColors object
        /// is cached per renderer, but Capture still runs each time to record the current colors.
        /// </summary>
        private ViewState Capture(Renderer renderer)
        {
            bool isBush = bushRenderers.Contains(renderer)
                && !room.Hidden.Contains(renderer)
                && !roomRenderer.CutSources.Contains(renderer);
            NativeRendererColors colors = null;
            if (isBush)
            {
                if (!colorStates.TryGetValue(renderer, out colors))
                {
                    colors = new NativeRendererColors(renderer);
                    colorStates.Add(renderer, colors);
                }
                colors.Capture();
            }
            return new ViewState(renderer, colors);
        }
        /// <summary>
        /// Bush renderers get their colors applied and stay visible. Room-cut renderers that cast
        /// no shadow are turned off outright; the others switch to ShadowsOnly, so the mesh
        /// disappears while its shadow remains. Every other renderer is left as captured.
        /// </summary>
        private void ApplyRenderer(Renderer renderer, ViewState state)
        {
            bool cut = room.Hidden.Contains(renderer)
                || roomRenderer.CutSources.Contains(renderer);
            if (state.colors != null) state.colors.Apply(false);
            else if (cut)
            {
                if (state.shadow == ShadowCastingMode.Off) renderer.forceRenderingOff = true;
                else renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
        }
        /// <summary>
        /// Setting the same target again does nothing. A null or destroyed target clears the set,
        /// and the leased colors fall back at the next Restore. Only active child renderers are
        /// taken, skipping fade proxies and anything under a Character.
        /// </summary>
        internal void SetHoveredBush(Transform target)
        {
            if (bush == target) return;
            bush = target;
            bushRenderers.Clear();
            if (!bush) return;
            candidates.Clear();
            bush.GetComponentsInChildren(false, candidates);
            foreach (Renderer renderer in candidates)
                if (renderer && !renderer.GetComponent<FadeProxyMarker>()
                    && !renderer.GetComponentInParent<Character>())
                    bushRenderers.Add(renderer);
        }
        /// <summary>
        /// A protected collider never counts. Natural and room-masked colliders always count, and
        /// collected obstacles count only while the reveal renderer is active. Matching by root
        /// lets a sibling collider of a collected object count too.
        /// </summary>
        internal bool IsObstruction(Collider collider)
        {
            return collider && !room.Protects(collider)
                && (natural.Contains(collider) || HasRoomMask(collider)
                || (naturalRenderer.Active && (obstacles.Contains(collider)
                || obstacleRoots.Contains(Root(collider)))));
        }
        internal bool IsContentHidden(Piece piece) => room.IsHiddenContent(piece);
        /// <summary>
        /// Returns true when the hammer should accept this hit. Room-masked pieces are left to the
        /// room controller, which may rewrite the hit. Otherwise, with the reveal active, a hit is
        /// rejected only when it is nearer the camera than the player and inside the on-screen
        /// reveal circle.
        /// </summary>
        internal bool HammerSurface(Ray ray, ref RaycastHit hit)
        {
            if (!IsObstruction(hit.collider)) return true;
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            if (room.HasMask(piece, roomRenderer.CutSources))
                return room.HammerSurface(piece, ray, ref hit);
            if (!main || !player || !naturalRenderer.Active) return true;
            Vector3 subject = main.WorldToViewportPoint(player.GetCenterPoint());
            Vector3 impact = main.WorldToViewportPoint(hit.point);
            if (impact.z >= subject.z) return true;
            // The circle radius in viewport units is how far a point revealRadius above the player
            // along camera up moves vertically on screen.
            Vector3 lift = main.WorldToViewportPoint(player.GetCenterPoint() + main.transform.up * revealRadius);
            // X is scaled by aspect so the circle stays round: at 16:9 an impact 0.1 right of the
            // player measures 0.178, which lies outside a 0.15 lift and is accepted.
            Vector2 difference = new Vector2((impact.x - subject.x) * main.aspect, impact.y - subject.y);
            return difference.magnitude >= Mathf.Abs(lift.y - subject.y);
        }
        private bool HasRoomMask(Collider collider)
        {
            return collider && room.HasMask(collider.GetComponentInParent<Piece>(), roomRenderer.CutSources);
        }
        /// <summary>
        /// The owner is searched in a fixed order: Piece, TreeBase, Destructible, LODGroup, then
        /// attached rigidbody. If none is found, the collider's own transform is the root.
        /// </summary>
        private static Transform Root(Collider collider)
        {
            Component owner = collider.GetComponentInParent<Piece>();
            if (!owner) owner = collider.GetComponentInParent<TreeBase>();
            if (!owner) owner = collider.GetComponentInParent<Destructible>();
            if (!owner) owner = collider.GetComponentInParent<LODGroup>();
            if (!owner) owner = collider.attachedRigidbody;
            return owner ? owner.transform : collider.transform;
        }
        /// <summary>
        /// Every call restores the current changes first and stores the latest offset and settings.
        /// Hooks are added only when the camera or player changed, and Suspend removes the old
        /// handlers first, so they are never subscribed twice.
        /// </summary>
        internal void Update(Camera camera, Player localPlayer, float extraDistance,
            IsometricConfig settings)
        {
            Restore();
            renderStack.Clear();
            shadowOffset = extraDistance;
            config = settings;
            if (ReferenceEquals(main, camera) && ReferenceEquals(player, localPlayer)) return;
            Suspend();
            main = camera;
            player = localPlayer;
            revealRadius = settings.OcclusionRadius.Value;
            Camera.onPreCull += BeforeCull;
            Camera.onPostRender += AfterRender;
        }
        /// <summary>
        /// Runs for every camera. During a reveal capture it only shows bark and skips all restore
        /// and apply work. Otherwise it pushes the camera onto the render stack, and only the main
        /// camera goes on to rebuild and apply the hidden sets.
        /// </summary>
        private void BeforeCull(Camera camera)
        {
            if (naturalRenderer.Capturing)
            {
                natural.Bark.Show(natural.BarkSources);
                return;
            }
            if (!main || !player) return;
            try
            {
                Restore();
                renderStack.Add(camera);
                if (!ReferenceEquals(camera, main)) return;
                long started = VisibilityTiming.Begin();
                room.Update(main, player, config);
                timing.End(VisibilityStage.RoomSelection, started);
                started = VisibilityTiming.Begin();
                roomRenderer.Prepare(room);
                timing.End(VisibilityStage.RoomGeometry, started);
                started = VisibilityTiming.Begin();
                natural.Update(main, player, config.OcclusionRadius.Value);
                // On stairs the obstacle sets are emptied; otherwise they are rebuilt at most
                // every 0.1 seconds of unscaled time.
                if (room.Level.OnStairs)
                {
                    blockers.Clear();
                    obstacles.Clear();
                    obstacleRoots.Clear();
                }
                else if (Time.unscaledTime >= nextSearch)
                {
                    CollectObstacles();
                    nextSearch = Time.unscaledTime + 0.1f;
                }
                // Destroyed or protected renderers drop out every frame. In dungeons, room-hidden
                // or cut renderers also leave blockers so that only the room logic handles them.
                blockers.RemoveWhere(renderer => !renderer || ProtectedRenderer(renderer));
                if (room.InDungeon)
                    blockers.RemoveWhere(renderer => room.Hidden.Contains(renderer)
                        || roomRenderer.CutSources.Contains(renderer));
                revealSources.Clear();
                revealSources.UnionWith(natural.Hidden);
                revealSources.UnionWith(blockers);
                timing.End(VisibilityStage.Discovery, started);
                started = VisibilityTiming.Begin();
                Apply();
                timing.End(VisibilityStage.ApplyRestore, started);
                started = VisibilityTiming.Begin();
                PresentationTokens tokens = PresentationTokens.Current;
                revealRadius = config.OcclusionRadius.Value * tokens.blockedRevealScale;
                // Blockers with no natural hiding use the unscaled radius, a feather of at least
                // 0.85 and a fixed 0.55 fade instead of the token values.
                bool compactBlockedReveal = blockers.Count > 0 && natural.Hidden.Count == 0;
                if (compactBlockedReveal) revealRadius = config.OcclusionRadius.Value;
                // The finally hides the bark even when Prepare throws, pairing the Show that runs
                // during capture.
                try
                {
                    naturalRenderer.Prepare(main, player.GetCenterPoint(),
                        revealRadius, compactBlockedReveal
                            ? Mathf.Max(0.85f, config.HaloFeather.Value)
                            : config.HaloFeather.Value,
                        tokens.occluderVisibility, compactBlockedReveal
                            ? 0.55f : tokens.haloFadeDuration,
                        Time.unscaledDeltaTime, revealSources, natural.CameraObstructed,
                        natural.Trunks, natural.TrunkCount,
                        blockers.Count == 0 && natural.OnlyTreeRenderers,
                        natural.TreeRenderers);
                }
                finally { natural.Bark.Hide(); }
                timing.End(VisibilityStage.RenderHalo, started);
                // Report returns null when there is nothing to log yet.
                string report = timing.Report(room.SnapshotCount, room.LocalChangeCount,
                    room.Hidden.Count, roomRenderer.CutSources.Count);
                if (report != null) Plugin.Instance?.LogVisibility(report);
            }
            catch (Exception exception)
            {
                // Suspend removes the hooks and clears main, so the feature stays off until the
                // next Update call subscribes again.
                Suspend();
                Plugin.Instance?.Warn($"Camera obstruction hiding stopped: {exception}");
            }
        }
        /// <summary>
        /// Undoes the changes after any camera renders, then pops this camera and any cameras
        /// pushed after it. If the main camera is then on top, a nested camera finished inside its
        /// render, so the changes are applied again for the rest of that render.
        /// </summary>
        private void AfterRender(Camera camera)
        {
            if (naturalRenderer.Capturing) { natural.Bark.Hide(); return; }
            if (!main) return;
            try
            {
                Restore();
                int index = renderStack.LastIndexOf(camera);
                if (index >= 0) renderStack.RemoveRange(index, renderStack.Count - index);
                if (renderStack.Count > 0 && ReferenceEquals(renderStack[renderStack.Count - 1], main))
                    Apply();
            }
            catch (Exception exception)
            {
                Suspend();
                Plugin.Instance?.Warn($"Camera render restoration stopped: {exception}");
            }
        }
        /// <summary>
        /// Saves the current occlusion culling and shadow distance and marks them owned before
        /// changing them. Culling is turned off whenever anything is revealed, hidden or cut.
        /// Shadow distance grows by shadowOffset only when shadows are on and the distance is
        /// positive.
        /// </summary>
        private void Apply()
        {
            fog.Apply(main, player, room, config.RoomSearchRadius.Value + 4f);
            originalOcclusion = main.useOcclusionCulling;
            ownsOcclusion = true;
            if (revealSources.Count > 0 || room.Hidden.Count > 0 || roomRenderer.CutSources.Count > 0)
                main.useOcclusionCulling = false;
            originalShadow = QualitySettings.shadowDistance;
            ownsShadow = true;
            if (originalShadow > 0f && QualitySettings.shadows != ShadowQuality.Disable)
                QualitySettings.shadowDistance = originalShadow + shadowOffset;
            // Room-hidden and cut renderers, minus protected ones, plus the hovered bush form the
            // lease candidates, de-duplicated through the set.
            candidateSet.Clear();
            foreach (Renderer renderer in room.Hidden)
                if (renderer && !ProtectedRenderer(renderer)) candidateSet.Add(renderer);
            foreach (Renderer renderer in roomRenderer.CutSources)
                if (renderer && !ProtectedRenderer(renderer)) candidateSet.Add(renderer);
            candidateSet.UnionWith(bushRenderers);
            candidates.Clear();
            candidates.AddRange(candidateSet);
            // Sorting by instance ID gives the lease the same order every frame, whatever the
            // set's iteration order.
            candidates.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            roomRenderer.SetVisible(true, main, room);
            lease.Begin(candidates);
        }
        private void Restore()
        {
            // The finally restores fog, shadow distance and occlusion culling even if the lease
            // end throws; culling is written back only while the main camera still exists.
            long started = VisibilityTiming.Begin();
            try
            {
                roomRenderer.SetVisible(false, null, room);
                lease.End();
            }
            finally
            {
                fog.Restore();
                if (ownsShadow) QualitySettings.shadowDistance = originalShadow;
                ownsShadow = false;
                if (ownsOcclusion && main) main.useOcclusionCulling = originalOcclusion;
                ownsOcclusion = false;
                timing.End(VisibilityStage.Restore, started);
            }
        }
        /// <summary>
        /// Five rays go from the player to the camera: center, top, left and right of center by 0.6
        /// of the player radius along camera right, and 0.15 above the feet. Then up to six
        /// eligible live characters are traced, nearest first. A 1.2-unit sphere around the camera
        /// catches geometry the camera sits inside.
        /// </summary>
        private void CollectObstacles()
        {
            blockers.Clear();
            obstacles.Clear();
            obstacleRoots.Clear();
            if (colorStates.Count > 128) colorStates.Clear();
            Vector3 target = player.GetCenterPoint();
            Vector3 direction = (main.transform.position - target).normalized;
            Vector3 side = main.transform.right * player.GetRadius() * 0.6f;
            Trace(target, direction);
            Trace(player.GetTopPoint(), direction);
            Trace(target + side, direction);
            Trace(target - side, direction);
            Trace(player.transform.position + Vector3.up * 0.15f, direction);
            nearbyCharacters.Clear();
            nearbyCharacters.AddRange(Character.GetAllCharacters());
            // Null characters sort last, and equal distances fall back to instance ID, so the six
            // traced characters stay stable from frame to frame.
            nearbyCharacters.Sort((a, b) =>
            {
                if (!a) return b ? 1 : 0;
                if (!b) return -1;
                int distance = (a.transform.position - player.transform.position).sqrMagnitude
                    .CompareTo((b.transform.position - player.transform.position).sqrMagnitude);
                return distance != 0 ? distance : a.GetInstanceID().CompareTo(b.GetInstanceID());
            });
            int enemyTraces = 0;
            foreach (Character character in nearbyCharacters)
            {
                if (!character || character == player || character.IsDead()) continue;
                Vector3 marker = main.WorldToViewportPoint(character.GetCenterPoint());
                if (!OcclusionRules.Eligible(marker.x, marker.y, marker.z,
                    Vector3.Distance(character.transform.position, player.transform.position))) continue;
                Trace(character.GetCenterPoint(),
                    (main.transform.position - character.GetCenterPoint()).normalized);
                // Only characters actually traced count toward the limit of six; skipped ones do
                // not.
                if (++enemyTraces >= 6) break;
            }
            int found = Physics.OverlapSphereNonAlloc(main.transform.position, 1.2f,
                overlaps, WorldMask, QueryTriggerInteraction.Ignore);
            if (found == overlaps.Length)
                foreach (Collider collider in Physics.OverlapSphere(main.transform.position, 1.2f,
                    WorldMask, QueryTriggerInteraction.Ignore)) AddObstacle(collider);
            else for (int index = 0; index < found; index++) AddObstacle(overlaps[index]);
        }
        /// <summary>
        /// Casts from origin toward the camera, starting 0.08 along the ray and shortened by the
        /// same amount so the subject's own surface is skipped. For example, a camera 10 units away
        /// gives a 9.92-unit cast; a camera within 0.08 gives distance zero.
        /// </summary>
        private void Trace(Vector3 origin, Vector3 direction)
        {
            Vector3 delta = main.transform.position - origin;
            direction = delta.normalized;
            float distance = Mathf.Max(0f, delta.magnitude - 0.08f);
            origin += direction * 0.08f;
            int found = Physics.RaycastNonAlloc(origin, direction, hits,
                distance, WorldMask, QueryTriggerInteraction.Ignore);
            if (found == hits.Length)
                foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, distance,
                    WorldMask, QueryTriggerInteraction.Ignore)) AddObstacle(hit.collider);
            else for (int index = 0; index < found; index++)
                AddObstacle(hits[index].collider);
        }
        /// <summary>
        /// Natural, trigger, terrain, character, container and crafting-station colliders are
        /// skipped, as are room floors, protected colliders and the player's placement ghost. A
        /// root that is new gets its active renderers collected, falling back to the collider's
        /// parent renderer when the root has none. Only enabled, visible mesh or skinned renderers
        /// outside characters become blockers.
        /// </summary>
        private void AddObstacle(Collider collider)
        {
            if (NaturalOcclusionController.IsNatural(collider)) return;
            if (!collider || collider.isTrigger || collider is TerrainCollider
                || collider.GetComponentInParent<Character>()
                || collider.GetComponentInParent<Container>()
                || collider.GetComponentInParent<CraftingStation>()) return;
            if (room.IsFloor(collider.GetComponentInParent<Piece>())) return;
            if (room.Protects(collider)) return;
            GameObject ghost = player ? NativeCursorRays.Ghost(player) : null;
            if (ghost && collider.transform.IsChildOf(ghost.transform)) return;
            obstacles.Add(collider);
            Transform root = Root(collider);
            if (!obstacleRoots.Add(root)) return;
            candidates.Clear();
            root.GetComponentsInChildren(false, candidates);
            if (candidates.Count == 0)
            {
                Renderer renderer = collider.GetComponentInParent<Renderer>();
                if (renderer) candidates.Add(renderer);
            }
            foreach (Renderer candidate in candidates)
                if (candidate && !candidate.GetComponent<FadeProxyMarker>() && candidate.enabled
                    && !candidate.forceRenderingOff
                    && (candidate is MeshRenderer || candidate is SkinnedMeshRenderer)
                    && !candidate.GetComponentInParent<Character>()) blockers.Add(candidate);
        }
        /// <summary>
        /// A renderer is protected when the room controller protects the piece it maps it to.
        /// </summary>
        private bool ProtectedRenderer(Renderer renderer)
        {
            Piece piece = room.PieceOf(renderer);
            return room.ProtectsPiece(piece);
        }
        /// <summary>
        /// Removes both hooks before anything else, so no callback runs against the disposed
        /// subsystems. It then restores the frame's changes and clears every cache. Nulling main
        /// and player makes the next Update subscribe afresh.
        /// </summary>
        internal void Suspend()
        {
            Camera.onPreCull -= BeforeCull;
            Camera.onPostRender -= AfterRender;
            Restore();
            fog.ClearRainCoverage();
            naturalRenderer.Dispose();
            natural.Dispose();
            roomRenderer.Dispose();
            room.Dispose();
            MeshChannels.ClearCache();
            renderStack.Clear();
            blockers.Clear();
            obstacles.Clear();
            revealSources.Clear();
            nearbyCharacters.Clear();
            nextSearch = 0f;
            obstacleRoots.Clear();
            colorStates.Clear();
            bushRenderers.Clear();
            bush = null;
            timing.Reset();
            main = null;
            player = null;
        }
        /// <summary>
        /// Snapshot taken in Capture, before ApplyRenderer changes the renderer, and used by the
        /// lease's restore delegate.
        /// </summary>
        private readonly struct ViewState
        {
            internal readonly NativeRendererColors colors;
            internal readonly bool hidden;
            internal readonly ShadowCastingMode shadow;
            internal ViewState(Renderer renderer, NativeRendererColors colors)
            {
                this.colors = colors;
                hidden = renderer.forceRenderingOff;
                shadow = renderer.shadowCastingMode;
            }
        }
    }
    internal static class MouseAimController
    {
        /// <summary>
        /// Unlike the occlusion mask, this one includes terrain and character layers, so the cursor
        /// can aim at ground and creatures.
        /// </summary>
        private static readonly int AimMask = LayerMask.GetMask("Default", "static_solid",
            "Default_small", "piece", "terrain", "character", "character_net",
            "character_ghost", "hitbox", "vehicle", "viewblock");
        private static readonly RaycastHit[] HitBuffer = new RaycastHit[128];
        /// <summary>
        /// The cached point is reused only within the same frame and only while camera, player,
        /// pointer, camera pose, field of view and aspect are all unchanged.
        /// </summary>
        private static int cachedFrame = -1;
        private static Camera cachedCamera;
        private static Player cachedPlayer;
        private static Vector3 cachedPointer;
        private static Vector3 cachedCameraPosition;
        private static Vector3 cachedPoint;
        private static Quaternion cachedCameraRotation;
        private static float cachedFov;
        private static float cachedAspect;
        private static bool cachedValid;
        /// <summary>
        /// Null-safe: a missing item or missing shared data counts as not ranged.
        /// </summary>
        internal static bool IsRanged(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && (item.m_shared.m_skillType == Skills.SkillType.Bows
                || item.m_shared.m_skillType == Skills.SkillType.Crossbows);
        }
        /// <summary>
        /// Picks the nearest hit along the pointer ray. It skips the player's own colliders, hits
        /// that cursor occlusion says to ignore, and triggers unless they belong to a character or
        /// an archery target. Equal distances go to the lower collider ID, so the result does not
        /// depend on hit order. Failing that, it uses the ray's crossing with the horizontal plane
        /// at the player's feet height. Failing both, it returns false with a point 100 units ahead
        /// along camera forward.
        /// </summary>
        private static bool TryPoint(Camera camera, Player player, out Vector3 aimPoint)
        {
            Vector3 pointer = ZInput.pointerPosition;
            if (cachedFrame == Time.frameCount && ReferenceEquals(cachedCamera, camera)
                && ReferenceEquals(cachedPlayer, player) && cachedPointer == pointer
                && cachedCameraPosition == camera.transform.position
                && cachedCameraRotation == camera.transform.rotation
                && cachedFov == camera.fieldOfView && cachedAspect == camera.aspect)
            { aimPoint = cachedPoint; return cachedValid; }
            // The cache keys are stored before the search, so a failed result is also reused for
            // the rest of the frame.
            cachedFrame = Time.frameCount;
            cachedCamera = camera;
            cachedPlayer = player;
            cachedPointer = pointer;
            cachedCameraPosition = camera.transform.position;
            cachedCameraRotation = camera.transform.rotation;
            cachedFov = camera.fieldOfView;
            cachedAspect = camera.aspect;
            Ray ray = ScreenCoordinates.PointerRay(camera);
            int found = Physics.RaycastNonAlloc(ray, HitBuffer, 1000f, AimMask,
                QueryTriggerInteraction.Collide);
            RaycastHit[] hits = HitBuffer;
            if (found == HitBuffer.Length)
            {
                hits = Physics.RaycastAll(ray, 1000f, AimMask,
                    QueryTriggerInteraction.Collide);
                found = hits.Length;
            }
            float closest = float.PositiveInfinity;
            int closestId = int.MaxValue;
            aimPoint = default;
            for (int index = 0; index < found; index++)
            {
                RaycastHit hit = hits[index];
                if (!hit.collider || hit.collider.transform.IsChildOf(player.transform)
                    || hit.collider.GetComponentInParent<Character>() == player
                    || CursorOcclusion.Ignore(hit, camera, player)
                    || (hit.collider.isTrigger
                        && !hit.collider.GetComponentInParent<Character>()
                        && !hit.collider.GetComponentInParent<ArcheryTarget>())) continue;
                int id = hit.collider.GetInstanceID();
                if (hit.distance > closest || (hit.distance == closest && id >= closestId))
                    continue;
                closest = hit.distance;
                closestId = id;
                aimPoint = hit.point;
            }
            if (closest < float.PositiveInfinity)
            {
                cachedPoint = aimPoint;
                cachedValid = true;
                return true;
            }
            if (ControlMath.PlanePoint(
                CameraRelativeMovement.ToNumerics(ray.origin),
                CameraRelativeMovement.ToNumerics(ray.direction),
                player.transform.position.y,
                out System.Numerics.Vector3 planePoint))
            {
                aimPoint = CameraRelativeMovement.ToUnity(planePoint);
                cachedPoint = aimPoint;
                cachedValid = true;
                return true;
            }
            aimPoint = player.GetCenterPoint() + camera.transform.forward * 100f;
            cachedPoint = aimPoint;
            cachedValid = false;
            return false;
        }
        internal static Vector3 Point(Camera camera, Player player)
        {
            TryPoint(camera, player, out Vector3 point);
            return point;
        }
        /// <summary>
        /// With no aim point, or with a point within about 0.001 units of the spawn (squared length
        /// at most 1e-6), it falls back to camera forward.
        /// </summary>
        internal static Vector3 Direction(Camera camera, Player player, Vector3 spawn)
        {
            if (!TryPoint(camera, player, out Vector3 point))
                return camera.transform.forward;
            Vector3 direction = point - spawn;
            return direction.sqrMagnitude > 0.000001f ? direction.normalized : camera.transform.forward;
        }
    }
    internal static class NativeCursorRays
    {
        /// <summary>
        /// Reads the player's private placement ghost object, so casts can skip the ghost's own
        /// colliders.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly RaycastHit[] PlacementHits = new RaycastHit[128];
        /// <summary>
        /// For anyone but the local player, or while the camera controller is inactive or cursor
        /// input is blocked, it keeps the native position. Otherwise it derives the origin from the
        /// pointer ray and the local player's eye position.
        /// </summary>
        internal static Vector3 Origin(Transform native, Player subject)
        {
            Plugin instance = Plugin.Instance;
            if (instance == null || !instance.Guard.IsLocal(subject)
                || !instance.CameraController.Active
                || !instance.Guard.IsCursorInputAllowed()) return native.position;
            Ray ray = ScreenCoordinates.PointerRay(instance.CameraController.Camera);
            return CameraRelativeMovement.ToUnity(InteractionMath.NearRayOrigin(
                CameraRelativeMovement.ToNumerics(ray.origin),
                CameraRelativeMovement.ToNumerics(ray.direction),
                CameraRelativeMovement.ToNumerics(Player.m_localPlayer.m_eye.position)));
        }
        internal static Vector3 Forward(Transform native, Player subject)
        {
            Plugin instance = Plugin.Instance;
            return instance != null && instance.Guard.IsLocal(subject)
                && instance.CameraController.Active && instance.Guard.IsCursorInputAllowed()
                ? ScreenCoordinates.PointerRay(instance.CameraController.Camera).direction
                : native.forward;
        }
        /// <summary>
        /// Placement casts drop hits on obstacles the camera controller reports as hidden.
        /// </summary>
        internal static bool PlacementCast(Vector3 origin, Vector3 direction,
            out RaycastHit closest, float distance, int mask, Player subject)
            => Cast(origin, direction, out closest, distance, mask, subject, false);
        /// <summary>
        /// Hammer casts let HammerSurface accept or reject each hit, and it may rewrite the hit
        /// through the ref.
        /// </summary>
        internal static bool HammerCast(Vector3 origin, Vector3 direction,
            out RaycastHit closest, float distance, int mask, Player subject)
            => Cast(origin, direction, out closest, distance, mask, subject, true);
        /// <summary>
        /// Outside cursor mode this is a plain Physics.Raycast. Otherwise it keeps the nearest
        /// remaining hit, skipping the subject's character and its placement ghost. Ties go to the
        /// lower collider ID, and it returns false when no hit survives.
        /// </summary>
        private static bool Cast(Vector3 origin, Vector3 direction,
            out RaycastHit closest, float distance, int mask, Player subject, bool hammer)
        {
            Plugin instance = Plugin.Instance;
            if (instance == null || !instance.Guard.IsLocal(subject)
                || !instance.CameraController.Active
                || !instance.Guard.IsCursorInputAllowed())
                return Physics.Raycast(origin, direction, out closest, distance, mask);
            int found = Physics.RaycastNonAlloc(origin, direction, PlacementHits, distance,
                mask, QueryTriggerInteraction.UseGlobal);
            RaycastHit[] hits = PlacementHits;
            if (found == hits.Length)
            {
                hits = Physics.RaycastAll(origin, direction, distance, mask,
                    QueryTriggerInteraction.UseGlobal);
                found = hits.Length;
            }
            closest = default;
            float nearest = float.PositiveInfinity;
            int nearestId = int.MaxValue;
            GameObject ghost = Ghost(subject);
            Ray ray = new Ray(origin, direction);
            for (int index = 0; index < found; index++)
            {
                RaycastHit hit = hits[index];
                if (!hit.collider || hit.collider.GetComponentInParent<Character>() == subject
                    || (ghost && hit.collider.transform.IsChildOf(ghost.transform))) continue;
                if (hammer ? !instance.CameraController.HammerSurface(ray, ref hit)
                    : instance.CameraController.IsHiddenObstacle(hit.collider)) continue;
                int id = hit.collider.GetInstanceID();
                if (hit.distance > nearest || (hit.distance == nearest && id >= nearestId))
                    continue;
                nearest = hit.distance;
                nearestId = id;
                closest = hit;
            }
            return nearest < float.PositiveInfinity;
        }
    }
}
