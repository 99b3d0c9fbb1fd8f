using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace IsometricView;

/// <summary>
/// Works out the room or building around the player each frame and turns it into per-renderer
/// visibility: hidden renderers, cut heights, sections behind a cut, and protected transforms.
/// Version changes whenever those published sets change. Generation changes whenever discovery
/// starts over.
/// </summary>
internal sealed class RoomCutawayController
{
    internal bool Inside { get; private set; }
    internal bool InDungeon { get; private set; }
    internal int Version { get; private set; }
    internal int Generation { get; private set; }
    internal int SnapshotCount { get; private set; }
    internal int LocalChangeCount { get; private set; }
    internal readonly HashSet<Renderer> Hidden = [];
    internal readonly Dictionary<Renderer, float> Cuts = [];
    internal readonly Dictionary<Renderer, List<SectionRun>> Sections = [];
    internal readonly HashSet<Transform> Protected = [];
    internal readonly FloorTracker Level = new();
    /// <summary>
    /// The halo is suppressed both inside and while on stairs.
    /// </summary>
    internal bool SuppressHalo => Inside || Level.OnStairs;
    internal bool BuildingMode { get; private set; }
    private readonly List<Piece> pieces = [];
    private readonly List<Info> infos = [];
    private readonly List<Info> contents = [];
    private readonly List<StoreyFloor> storeyFloors = [];
    private readonly HashSet<Piece> hiddenContents = [];
    private readonly List<Piece> watchedPieces = [];
    private readonly Dictionary<Piece, Info> infoByPiece = [];
    private readonly VisibilityOverlay<Piece, PartVisibility> selection = new();
    private readonly Dictionary<Piece, PartVisibility> localSelection = [];
    private static readonly int PieceMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small");
    private static readonly AccessTools.FieldRef<Character, Vector3> GroundPoint = AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundPoint");
    private static readonly AccessTools.FieldRef<Character, Vector3> Move = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
    private static readonly AccessTools.FieldRef<Player, bool> UnderRoof = AccessTools.FieldRefAccess<Player, bool>("m_underRoof");
    private readonly List<Renderer> renderers = [];
    private readonly List<Collider> colliders = [];
    private readonly List<RoomWall> walls = [];
    private readonly List<RoomCover> covers = [];
    private readonly HashSet<Piece> building = [];
    private readonly List<RoomCover> buildingFloor = [];
    private readonly List<RoomWall> sideWalls = [];
    internal Vector3 Focus { get; private set; }
    private readonly Dictionary<Piece, BuildingKind> kinds = [];
    private readonly Dictionary<Piece, bool> doors = [];
    private readonly Dictionary<Renderer, Piece> rendererPieces = [];
    private readonly HashSet<Piece> foreground = [];
    private readonly Dictionary<Piece, float> foregroundSeen = [];
    private readonly List<Piece> expiredForeground = [];
    /// <summary>
    /// A full buffer of 96 hits triggers the allocating fallback below.
    /// </summary>
    private readonly RaycastHit[] foregroundHits = new RaycastHit[96];
    internal bool RainInterior(out float floor, out float top)
    {
        // Rain is excluded only outside dungeons, and only when the ceiling lies above the floor.
        floor = residence.Floor;
        top = ceiling;
        return Inside && !InDungeon && top > floor;
    }

    internal bool ContainsRainInterior(Vector3 point)
    {
        Vector2 p = new(point.x, point.z);
        // An enclosed room uses its own outline. Otherwise the building's bounding box is checked
        // first, then its floor and roof footprints.
        return room.Enclosed ? room.Contains(p) : BuildingMode && p.X >= buildingMin.X && p.X <= buildingMax.X && p.Y >= buildingMin.Y && p.Y <= buildingMax.Y && InBuilding(p);
    }
    private readonly HashSet<Transform> walking = [];
    internal DungeonSlice? DungeonSection => InDungeon ? dungeon.Slice : null;
    private readonly RoomResidence residence = new();
    private RoomLayout room = new();
    private Vector2 viewPosition;
    private readonly DungeonCutaway dungeon = new();
    private float nextForeground;
    private Vector2 buildingAnchor;
    private Vector2 buildingMin;
    private Vector2 buildingMax;
    private long revision = -1;
    private float sector = float.NaN;
    private float nextProbe;
    private float ceiling;
    private float searchRadius;
    private float cutHeight;
    private bool roofs;
    private bool roofEvidence;
    private Vector3 scanned;
    private int lastFrame = -1;

    internal void Update(Camera camera, Player player, IsometricConfig config)
    {
        // The reconstruction pass and the draw may both ask; within the same frame the answer is identical.
        if (lastFrame == Time.frameCount) return;
        // Entering or leaving a dungeon interior starts over from a clean state.
        var nowDungeon = player.InInterior();
        // Dispose clears InDungeon along with everything else, so the new value is assigned only
        // after it.
        if (nowDungeon != InDungeon) Dispose();
        InDungeon = nowDungeon;
        lastFrame = Time.frameCount;
        Focus = player.GetCenterPoint();
        viewPosition = new(camera.transform.position.x, camera.transform.position.z);
        if (InDungeon)
        {
            // Interiors bring their own geometry and ceiling, so the room and building discovery
            // used outdoors is skipped here.
            Inside = true;
            // When the feature is off, discovery, classification, and the per-frame probe must not
            // run at all. The one thing that still runs is clearing a cut that was already applied:
            // toggling the setting off mid-game must not leave a stale section visible.
            if (!config.RoomCutaway.Value && !config.BuildingCutaway.Value)
            {
                if (Hidden.Count > 0 || Cuts.Count > 0) ClearSelection();
                dungeon.Clear();
                return;
            }
            if (dungeon.Update(camera, player, config, Hidden, Cuts, out var discovered))
                Version++;
            if (discovered) Generation++;
            return;
        }
        walking.Clear();
        var ground = player.GetLastGroundCollider();
        var walkedPiece = ground ? ground.GetComponentInParent<Piece>() : null;
        // The last ground point can be stale while airborne. Standing therefore also needs it to
        // lie within 1.5 m of the player's height.
        var standing = player.IsOnGround() && Mathf.Abs(GroundPoint(player).y - player.transform.position.y) < 1.5f;
        Level.Update(standing,
            KindOf(walkedPiece) == BuildingKind.Stair,
            standing ? GroundPoint(player).y : player.transform.position.y, Time.unscaledDeltaTime);
        if (walkedPiece) walking.Add(walkedPiece.transform);
        // The ground point cannot identify a thin floor beneath the player and the deck they climb to.
        // Probe along the travel direction and protect only an actual floor or stair collider, so a
        // wall beside the steps is not kept visible.
        var stepping = Move(player);
        stepping.y = 0f;
        // A zero move direction is left at zero, so all three probes then land at the player's own
        // position.
        if (stepping.sqrMagnitude > 0.001f) stepping.Normalize();
        for (var step = 1; step <= 3; step++)
        {
            // Probes sit 0.65, 1.3 and 1.95 m ahead and start 1.5 m up. A 3 m cast therefore
            // reaches 1.5 m below the feet.
            var start = player.transform.position + stepping * (step * 0.65f) + Vector3.up * 1.5f;
            if (!Physics.Raycast(start, Vector3.down, out var hit, 3f, PieceMask, QueryTriggerInteraction.Ignore)) continue;
            var stepPiece = hit.collider.GetComponentInParent<Piece>();
            var kind = KindOf(stepPiece);
            if (stepPiece && (kind == BuildingKind.Stair || kind == BuildingKind.Floor)) walking.Add(stepPiece.transform);
        }
        if (!config.RoomCutaway.Value && !config.BuildingCutaway.Value)
        {
            if (Inside || Hidden.Count > 0 || Cuts.Count > 0) ClearSelection();
            Inside = false;
            searchRadius = 0f;
            sector = float.NaN;
            roofEvidence = false;
            // Nothing is watched for topology changes while the feature is off.
            RoomTopology.Stop();
            return;
        }
        var underRoof = UnderRoof(player) || player.InShelter();
        var standingAt = new Vector2(player.transform.position.x, player.transform.position.z);
        var settingsChanged = searchRadius != config.RoomSearchRadius.Value || BuildingMode != config.BuildingCutaway.Value;
        // A topology change is acted on only after 0.3 s without further changes, so a burst of
        // placements causes one rescan.
        var changed = revision != RoomTopology.Revision && Time.unscaledTime >= RoomTopology.LastChange + 0.3f;
        // A pose in a building may sit on exposed steps outside its own footprint; a piece of the
        // building underfoot still counts as being within it.
        var withinBuilding = BuildingMode
            ? walkedPiece && building.Contains(walkedPiece) || InBuilding(standingAt)
            : room.Contains(standingAt);
        var departure = Inside
            ? residence.Check(withinBuilding, standing, Level.OnStairs, Level.Floor, Time.unscaledDeltaTime)
            : RoomDeparture.Roofed;
        var departed = departure != RoomDeparture.Roofed;
        // While outside, being under a roof is evidence of a ceiling; it is rechecked at most once a
        // second, and only after the player has moved half a metre or newly came under a roof.
        var roofed = !Inside && underRoof && Time.unscaledTime >= nextProbe &&
                     (!roofEvidence || (player.transform.position - scanned).sqrMagnitude >= 0.25f);
        // A rescan never starts mid-air or on stairs; it waits until the player stands on a level
        // floor.
        if (standing && !Level.OnStairs && (settingsChanged || changed || departed || roofed))
        {
            searchRadius = config.RoomSearchRadius.Value;
            BuildingMode = config.BuildingCutaway.Value;
            Plugin.Instance?.LogVisibility("Room refresh: " +
                (settingsChanged ? "settings/mode" : changed ? "placed/removed module" : departed ? departure.ToString() : "entry"));
            // A storey change with an existing scan only re-resolves the floor from the pieces
            // already collected. A settings or topology change always rescans.
            if (departure == RoomDeparture.Floor && !settingsChanged && !changed && infos.Count > 0) ResolveFloor(player);
            else Scan(player, searchRadius);
            scanned = player.transform.position;
            nextProbe = Time.unscaledTime + 1f;
            revision = RoomTopology.Revision;
            // NaN never equals the snapped view, so the check below always runs Select after a
            // rescan.
            sector = float.NaN;
        }
        roofEvidence = underRoof;
        var view = CameraMath.SnapDiagonalYaw(camera.transform.eulerAngles.y);
        if (sector != view)
        {
            foreground.Clear();
            foregroundSeen.Clear();
            nextForeground = 0f;
        }
        var foregroundChanged = UpdateForeground(camera, player);
        var cutHeight = BuildingMode ? config.BuildingWallHeight.Value : config.WallCutHeight.Value;
        var roofSetting = BuildingMode || config.HideRoofs.Value;
        // Select ends by applying the foreground itself, so returning here does not skip that
        // step.
        if (sector != view || this.cutHeight != cutHeight || roofs != roofSetting)
        {
            sector = view;
            this.cutHeight = cutHeight;
            roofs = roofSetting;
            Select();
            return;
        }
        if (foregroundChanged) ApplyForeground();
    }

    // Tracks the building's walls and frames that stand between the camera and the player.
    private bool UpdateForeground(Camera camera, Player player)
    {
        if (!Inside)
        {
            var cleared = foreground.Count > 0;
            foreground.Clear();
            foregroundSeen.Clear();
            return cleared;
        }
        // The foreground rays run at most every 0.15 s.
        if (Time.unscaledTime < nextForeground) return false;
        nextForeground = Time.unscaledTime + .15f;
        // Game occlusion uses body volume, not one head-height segment. Probe both the centre and
        // the upper capsule end so a head or shoulders behind a wall still identify that wall.
        foreach (var aim in new[] { player.GetCenterPoint(), player.GetTopPoint() })
        {
            var ray = camera.transform.position - aim;
            // The origin moves 0.08 m toward the camera and the length shrinks by the same amount,
            // so the ray still ends at the camera.
            var origin = aim + ray.normalized * .08f;
            var hitCount = Physics.RaycastNonAlloc(origin, ray.normalized, foregroundHits,
                Mathf.Max(0f, ray.magnitude - .08f), PieceMask, QueryTriggerInteraction.Ignore);
            if (hitCount == foregroundHits.Length)
            {
                // A full buffer may have dropped hits, so fall back to the allocating query.
                foreach (var overflow in Physics.RaycastAll(origin, ray.normalized, Mathf.Max(0f, ray.magnitude - .08f), PieceMask, QueryTriggerInteraction.Ignore))
                    SeeForeground(overflow);
                continue;
            }
            for (var i = 0; i < hitCount; i++) SeeForeground(foregroundHits[i]);
        }
        // A wall that no longer crosses either camera ray expires after half a second, so brief
        // misses are still held.
        expiredForeground.Clear();
        foreach (var known in foregroundSeen)
            if (!known.Key || Time.unscaledTime - known.Value > .5f) expiredForeground.Add(known.Key);
        foreach (var expired in expiredForeground) foregroundSeen.Remove(expired);
        // Equal counts plus every held key already present means the two sets match, so nothing is
        // rewritten.
        var changed = foreground.Count != foregroundSeen.Count;
        foreach (var piece in foregroundSeen.Keys) if (!foreground.Contains(piece)) changed = true;
        if (changed)
        {
            foreground.Clear();
            foreach (var piece in foregroundSeen.Keys) foreground.Add(piece);
        }
        return changed;
    }
    private void SeeForeground(RaycastHit hit)
    {
        var collider = hit.collider;
        var piece = collider ? collider.GetComponentInParent<Piece>() : null;
        // Doors, pieces outside the reached building, and pieces the player walks on never become
        // foreground.
        if (!piece || IsDoor(piece) || !building.Contains(piece) ||
            walking.Contains(piece.transform)) return;
        var kind = KindOf(piece);
        // A wall counts only when it actually lies between the focus and the camera.
        if (kind == BuildingKind.Wall && infoByPiece.TryGetValue(piece, out var wallInfo) &&
            !ViewOcclusion.WallBetween(wallInfo.Wall, new Vector2(Focus.x, Focus.z), viewPosition)) return;
        // Only hits on the camera side of the focus count.
        if (!CutawayMath.CameraSide(new(hit.point.x, hit.point.z), new(Focus.x, Focus.z), viewPosition, .15f)) return;
        // A crossed floor belongs to the storey cut, not to the foreground; only walls and frames count.
        if (kind == BuildingKind.Wall || kind == BuildingKind.Frame) foregroundSeen[piece] = Time.unscaledTime;
    }
    private void Select()
    {
        SnapshotCount++;
        ClearSelection();
        if (!Inside) return;
        var baseline = new Dictionary<Piece, PartVisibility>();
        // The direction comes from the snapped yaw, not the exact camera. Small turns inside one
        // sector therefore give the same key point. For example, a view of 45 turns back into
        // (-0.707, -0.707), so at 10 m the key lies 7.07 m back on both axes.
        var directionVector = Quaternion.Euler(0f, sector, 0f) * Vector3.back;
        var direction = new Vector2(directionVector.x, directionVector.z);
        var focus = new Vector2(Focus.x, Focus.z);
        var key = focus + direction * Vector2.Distance(focus, viewPosition);
        // Example: a floor at 30 with a 1.5 m cut height cuts at 31.5.
        var cut = residence.Floor + cutHeight;
        sideWalls.Clear();
        // Side walls are collected first because frame support planes are built from them below.
        foreach (var info in infos)
            if (info.Piece && info.Kind == BuildingKind.Wall &&
                CutawayMath.WallOnFloor(info.Bounds.min.y, info.Bounds.max.y, info.Piece.transform.position.y, residence.Floor, info.Wall.Opening) && Selected(info))
                sideWalls.Add(info.Wall);
        foreach (var info in infos)
        {
            // Stairs are never hidden or cut, so the way between storeys stays visible.
            if (!info.Piece || IsDoor(info.Piece) || !CutawayMath.Structural(info.Kind) || info.Kind == BuildingKind.Stair) continue;
            if (!Selected(info)) continue;
            // A flat frame that approaches the ceiling is underside structure and follows the same
            // visibility preference as a conventional roof.
            var ceilingFrame = info.Kind == BuildingKind.Frame && info.Bounds.min.y >= ceiling - .75f &&
                               info.Bounds.size.y < Mathf.Max(info.Bounds.size.x, info.Bounds.size.z);
            // A piece starting within 0.12 m of the ceiling, or higher, counts as above the room.
            var above = info.Bounds.min.y >= ceiling - .12f || ceilingFrame;
            if (roofs && (info.Kind == BuildingKind.Roof || above))
            {
                baseline[info.Piece] = new(PartView.Hidden, 0f);
                continue;
            }
            if (info.Kind != BuildingKind.Wall && info.Kind != BuildingKind.Frame) continue;
            // Only a wall between the focus and the camera is cut; the others are protected.
            var front = ViewOcclusion.WallBetween(info.Wall, focus, key);
            List<SectionRun> sections = null;
            if (info.Kind == BuildingKind.Frame)
            {
                // The support planes beside a frame are fixed geometry. Compute them once for the
                // piece, then only select the runs whenever the view changes.
                info.SupportPlanes ??= BuildingLayout.SupportPlanes(new(info.Bounds.min.x, info.Bounds.min.z), new(info.Bounds.max.x, info.Bounds.max.z), sideWalls);
                sections = BuildingLayout.ViewSections(new(info.Bounds.min.x, info.Bounds.min.z), new(info.Bounds.max.x, info.Bounds.max.z), focus, key, info.SupportPlanes);
                // A frame counts as in front when any of its sections is.
                front = sections.Exists(section => section.Front);
            }
            baseline[info.Piece] = front ? CutState(info, cut, sections) : new(PartView.Protected, 0f);
        }
        SelectContents(baseline);
        // The baseline replaces any previous selection, and every resulting state is then written
        // out.
        selection.Reset(baseline);
        foreach (var state in selection.Current) WriteVisibility(state.Key, state.Value);
        ApplyForeground();
        Plugin.Instance?.LogVisibility($"Room snapshot {Version}: mode={(BuildingMode ? "Building" : "Room")}, floor={residence.Floor:F2}, view={sector:F0}, roofs={Hidden.Count}, cuts={Cuts.Count}, members={building.Count}; retained until a room/floor/view/topology change.");
    }
    // Hides the storey contents that the storey cut conceals, judged by each content's position
    // against the storey's floors.
    private void SelectContents(Dictionary<Piece, PartVisibility> baseline)
    {
        storeyFloors.Clear();
        // Each floor is recorded together with whether the baseline already hides it.
        foreach (var info in infos) if (info.Piece && info.Kind == BuildingKind.Floor)
        {
            var selected = baseline.TryGetValue(info.Piece, out var state) && state.View == PartView.Hidden;
            storeyFloors.Add(new(new(info.Bounds.min.x, info.Bounds.min.z), new(info.Bounds.max.x, info.Bounds.max.z), info.Bounds.min.y, info.Bounds.max.y, selected));
        }
        foreach (var info in contents)
        {
            if (!info.Piece || IsDoor(info.Piece)) continue;
            var p = info.Piece.transform.position;
            // The test uses the content's transform position and the bottom of its bounds against
            // the storey floors.
            if (!StoreyVisibility.Hidden(new(p.x, p.y, p.z), info.Bounds.min.y, residence.Floor, storeyFloors)) continue;
            hiddenContents.Add(info.Piece);
            baseline[info.Piece] = new(PartView.Hidden, 0f);
        }
    }

    // Where a selected part stands relative to the cut: wholly above it is hidden unless some of
    // its sections lie behind, crossing it is cut at the cut height, and below it stays native.
    private static PartVisibility CutState(Info info, float cut, List<SectionRun> sections)
    {
        // Example with the cut at 31.5: a piece from 32 to 34 is hidden, one from 30 to 33 is cut
        // at 31.5, and one from 29 to 31 stays native. A piece wholly above the cut but with
        // sections behind is cut rather than hidden, so those sections can stay.
        var cutsBehind = sections != null && sections.Exists(section => !section.Front);
        if (info.Bounds.min.y >= cut && !cutsBehind) return new(PartView.Hidden, 0f);
        if (info.Bounds.max.y > cut) return new(PartView.Cut, cut, cutsBehind ? sections : null);
        return new(PartView.Native, 0f);
    }

    // Foreground parts are applied as overrides on top of the stable selection, and their state
    // disappears when that exposure stops rather than waiting for the next room snapshot.
    private void ApplyForeground()
    {
        localSelection.Clear();
        var directionVector = Quaternion.Euler(0f, sector, 0f) * Vector3.back;
        var direction = new Vector2(directionVector.x, directionVector.z);
        var focus = new Vector2(Focus.x, Focus.z);
        var key = focus + direction * Vector2.Distance(focus, viewPosition);
        foreach (var piece in foreground)
        {
            if (!piece || !infoByPiece.TryGetValue(piece, out var info)) continue;
            // A part the baseline already hides stays hidden.
            if (selection.TryBaseline(piece, out var baseline) && baseline.View == PartView.Hidden)
            {
                localSelection.Add(piece, baseline);
                continue;
            }
            // An override the selection already holds is reused rather than recomputed.
            if (selection.TryOverride(piece, out var held))
            {
                localSelection.Add(piece, held);
                continue;
            }
            // Foreground frames get camera sections only; no support planes are involved here.
            var sections = info.Kind == BuildingKind.Frame
                ? BuildingLayout.CameraSections(new(info.Bounds.min.x, info.Bounds.min.z), new(info.Bounds.max.x, info.Bounds.max.z), focus, key)
                : null;
            // Otherwise the foreground part is cut at the same height as the rest of the cutaway.
            localSelection.Add(piece, CutState(info, residence.Floor + cutHeight, sections));
        }
        // Only pieces whose state actually changed are rewritten. A piece with no remaining state
        // goes back to native.
        var changed = selection.Replace(localSelection);
        if (changed.Count == 0) return;
        LocalChangeCount++;
        foreach (var piece in changed)
            WriteVisibility(piece, selection.Current.TryGetValue(piece, out var state) ? state : new(PartView.Native, 0f));
        Version++;
    }

    // Writes a piece's visibility state to its protection entry and its listed renderers.
    private void WriteVisibility(Piece piece, PartVisibility state)
    {
        if (!piece || !infoByPiece.TryGetValue(piece, out var info)) return;
        // Removing first and re-adding only for Protected ensures a piece leaving protection loses
        // its entry.
        Protected.Remove(piece.transform);
        if (state.View == PartView.Protected) Protected.Add(piece.transform);
        foreach (var renderer in info.Renderers)
        {
            if (!renderer) continue;
            // Clearing all three first means a renderer is never in more than one of Hidden, Cuts
            // and Sections.
            Hidden.Remove(renderer); Cuts.Remove(renderer); Sections.Remove(renderer);
            if (state.View == PartView.Hidden) Hidden.Add(renderer);
            else if (state.View == PartView.Cut)
            {
                Cuts[renderer] = state.Height;
                // The sections are copied into a new list for each renderer.
                if (state.Sections != null) Sections[renderer] = [.. state.Sections];
            }
        }
    }

    // Building mode selects by measured storey (the pieces the flood fill reached), not by footprint
    // — a floor above is never part of it even directly overhead. Room mode stays footprint-based.
    private bool Selected(Info info) => BuildingMode
        ? building.Contains(info.Piece)
        : room.Intersects(new(info.Bounds.min.x - .1f, info.Bounds.min.z - .1f), new(info.Bounds.max.x + .1f, info.Bounds.max.z + .1f));

    // Whether a point lies over one of the reached storey's floors or roofs.
    private bool InBuilding(Vector2 point)
    {
        foreach (var cover in buildingFloor) if (cover.Contains(point)) return true;
        return false;
    }

    private void ClearSelection()
    {
        Hidden.Clear();
        Cuts.Clear();
        Sections.Clear();
        Protected.Clear();
        hiddenContents.Clear();
        selection.Clear();
        localSelection.Clear();
        Version++;
    }

    private void Scan(Player player, float radius)
    {
        Generation++;
        pieces.Clear(); infos.Clear(); contents.Clear(); infoByPiece.Clear(); walls.Clear(); covers.Clear(); kinds.Clear(); doors.Clear(); rendererPieces.Clear();
        // Building mode searches twice the radius; a radius of 20 collects pieces within 40.
        var scanRadius = BuildingMode ? radius * 2f : radius;
        // Sort by instance id so that discovery runs in a stable order.
        Piece.GetAllPiecesInRadius(player.transform.position, scanRadius, pieces);
        pieces.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
        var floor = Level.Floor;
        foreach (var piece in pieces)
        {
            if (!piece) continue;
            var kind = KindOf(piece);
            // Storey contents keep any renderer they own; structural pieces keep only the mesh
            // renderers they actually own.
            var content = kind == BuildingKind.Other && IsStoreyContent(piece);
            if (!content && !CutawayMath.Structural(kind)) continue;
            renderers.Clear();
            piece.GetComponentsInChildren(false, renderers);
            // This drops nulls, fade proxies and character renderers, and renderers owned by a
            // nested piece. It also drops renderers that are not mesh or skinned for structural
            // pieces.
            renderers.RemoveAll(r => !r || !(content || r is MeshRenderer || r is SkinnedMeshRenderer) ||
                r.GetComponent<FadeProxyMarker>() || r.GetComponentInParent<Character>() ||
                r.GetComponentInParent<Piece>() != piece);
            if (renderers.Count == 0) continue;
            var found = false;
            var bounds = new Bounds(piece.transform.position, Vector3.zero);
            foreach (var renderer in renderers) if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
            {
                // Bounds come only from mesh and skinned renderers. A piece without any is
                // skipped, even if it is content.
                if (found) bounds.Encapsulate(renderer.bounds); else { bounds = renderer.bounds; found = true; }
            }
            if (!found) continue;
            var normal = piece.transform.forward;
            normal.y = 0;
            // A piece whose forward points nearly straight up or down falls back to world forward.
            if (normal.sqrMagnitude < .1f) normal = Vector3.forward;
            normal.Normalize();
            var lateral = Vector3.Cross(Vector3.up, normal);
            // This is the AABB extent along the wall's lateral axis. A wall facing +z has lateral
            // (1, 0, 0), so extents of 2 by 0.25 give a half width of 2 and a depth of 0.25.
            var halfWidth = Mathf.Abs(lateral.x) * bounds.extents.x + Mathf.Abs(lateral.z) * bounds.extents.z;
            var door = IsDoor(piece);
            // A door is treated as a thin plane 0.08 m deep at its transform, at least 1 m wide on
            // each side.
            if (door) halfWidth = Mathf.Max(1f, halfWidth);
            // AABB dimensions are dominated by world-axis rotation when a wall is diagonal, but the
            // physical wall's long axis is still its longitudinal axis. Depth must then be measured
            // across that same axis; using the two footprint extents independently made a square
            // diagonal wall's perpendicular and longitudinal coverage symmetric and impossible to cut.
            var longitudinal = Mathf.Abs(normal.x) * bounds.extents.x + Mathf.Abs(normal.z) * bounds.extents.z;
            var center = door ? piece.transform.position : bounds.center;
            if (door) longitudinal = .08f;
            else if (kind == BuildingKind.Wall) WallGeometry(piece, ref center, ref normal, ref halfWidth, ref longitudinal);
            var wall = new RoomWall(new(center.x, center.z), new(normal.x, normal.z), halfWidth,
                CutawayMath.Opening(piece.name, door), longitudinal);
            var info = new Info { Piece = piece, Kind = kind, Bounds = bounds, Renderers = [.. renderers], Wall = wall };
            (content ? contents : infos).Add(info);
            infoByPiece[piece] = info; foreach (var renderer in renderers) rendererPieces[renderer] = piece;
            if (kind == BuildingKind.Wall && CutawayMath.WallOnFloor(bounds.min.y, bounds.max.y, piece.transform.position.y, floor, wall.Opening)) walls.Add(wall);
        }
        // FindBuilding indexes infos, so it must run after they are all collected.
        FindBuilding(player);
        // Watch the building's pieces and the storey contents so that placing or removing one
        // triggers a rescan.
        watchedPieces.Clear();
        watchedPieces.AddRange(building);
        foreach (var info in contents) watchedPieces.Add(info.Piece);
        RoomTopology.Watch(player.transform.position, scanRadius + 2f, watchedPieces);
        // Resolving last lets Inside use the building just found.
        ResolveFloor(player);
    }

    private void WallGeometry(Piece piece, ref Vector3 center, ref Vector3 normal, ref float width, ref float halfDepth)
    {
        colliders.Clear();
        piece.GetComponentsInChildren(false, colliders);
        var bestArea = 0f;
        foreach (var collider in colliders)
        {
            if (!collider || collider.isTrigger || collider.GetComponentInParent<Piece>() != piece) continue;
            Bounds local;
            if (collider is BoxCollider box) local = new(box.center, box.size);
            else if (collider is MeshCollider mesh && mesh.sharedMesh) local = mesh.sharedMesh.bounds;
            else continue;
            var horizontalU = collider.transform.TransformVector(Vector3.right * local.size.x);
            var horizontalV = collider.transform.TransformVector(Vector3.forward * local.size.z);
            var lengthU = horizontalU.magnitude;
            var lengthV = horizontalV.magnitude;
            // Faces that are degenerate or close to square are skipped. The long side must be at
            // least 1.5 times the short one, so 4 by 0.3 passes and 2 by 1.5 does not.
            if (Mathf.Min(lengthU, lengthV) <= .001f || Mathf.Max(lengthU, lengthV) < Mathf.Min(lengthU, lengthV) * 1.5f) continue;
            var area = Mathf.Max(lengthU, lengthV) * local.size.y;
            if (area <= bestArea) continue;
            var thinAxis = lengthU < lengthV ? horizontalU : horizontalV;
            thinAxis.y = 0;
            // A thin axis that is vertical gives no horizontal normal, so that collider is
            // ignored.
            if (thinAxis.sqrMagnitude < .0001f) continue;
            bestArea = area;
            center = collider.transform.TransformPoint(local.center);
            // The thin horizontal axis of the largest collider face is the wall's normal; width and
            // depth are half its long and short horizontal extents.
            normal = thinAxis.normalized;
            width = Mathf.Max(lengthU, lengthV) * .5f;
            halfDepth = Mathf.Min(lengthU, lengthV) * .5f;
        }
    }

    private void ResolveFloor(Player player)
    {
        var floor = Level.Floor;
        // Walls and covers are rebuilt for this floor; the foreground and cached support planes
        // start clean.
        walls.Clear(); covers.Clear();
        foreground.Clear(); foregroundSeen.Clear();
        // Support planes depend on the walls of the current floor, so they are rebuilt lazily
        // after a floor change.
        foreach (var info in infos) info.SupportPlanes = null;
        foreach (var info in infos) if (info.Piece && info.Kind == BuildingKind.Wall &&
            CutawayMath.WallOnFloor(info.Bounds.min.y, info.Bounds.max.y, info.Piece.transform.position.y, floor, info.Wall.Opening))
            walls.Add(info.Wall);
        ceiling = float.PositiveInfinity;
        // Probe upward from five points around the player for the lowest floor or roof above head
        // height.
        var probe = new Vector3(player.transform.position.x, floor + .2f, player.transform.position.z);
        for (var i = 0; i < 5; i++)
        {
            // The probes are the centre plus 0.35 m offsets along plus and minus x and z, each
            // reaching up to the search radius from 0.2 m above the floor.
            var offset = i == 0 ? Vector3.zero : new Vector3(i == 1 ? .35f : i == 2 ? -.35f : 0f, 0f, i == 3 ? .35f : i == 4 ? -.35f : 0f);
            foreach (var hit in Physics.RaycastAll(probe + offset, Vector3.up, searchRadius, PieceMask, QueryTriggerInteraction.Ignore))
            {
                // A floor counts too: a storey's ceiling is some other storey's floor. Walls and
                // frames do not count.
                var piece = hit.collider ? hit.collider.GetComponentInParent<Piece>() : null;
                var kind = KindOf(piece);
                // Only hits more than 0.8 m above the floor count, so the floor underfoot is never
                // taken as the ceiling. With a floor at 30, only hits above 30.8 qualify.
                if ((kind == BuildingKind.Floor || kind == BuildingKind.Roof) && hit.point.y > floor + .8f) ceiling = Mathf.Min(ceiling, hit.point.y);
            }
        }
        var center = new Vector2(player.transform.position.x, player.transform.position.z);
        // Without a probed ceiling, a roof or floor piece above head height whose footprint covers
        // the player still counts.
        if (float.IsPositiveInfinity(ceiling))
            foreach (var info in infos)
            {
                if ((info.Kind == BuildingKind.Roof || info.Kind == BuildingKind.Floor) && info.Bounds.min.y > floor + .8f && new RoomCover(new(info.Bounds.min.x, info.Bounds.min.z), new(info.Bounds.max.x, info.Bounds.max.z)).Contains(center))
                    ceiling = Mathf.Min(ceiling, info.Bounds.min.y);
            }
        // Read covers only after a ceiling has been found: this pass admits any floor/roof piece at
        // that level whose footprint may differ from the wall layer.
        if (!float.IsPositiveInfinity(ceiling))
            foreach (var info in infos)
            {
                if (info.Kind != BuildingKind.Roof && info.Kind != BuildingKind.Floor) continue;
                var acceptedRange = info.Kind == BuildingKind.Roof ? 2.5f : .75f;
                // With a ceiling at 33, a floor piece qualifies when it reaches 32.8 and starts no
                // higher than 33.75. A roof may start as high as 35.5.
                if (info.Bounds.max.y < ceiling - .2f || info.Bounds.min.y > ceiling + acceptedRange || info.Bounds.max.y <= floor + .8f) continue;
                covers.Add(new(new(info.Bounds.min.x, info.Bounds.min.z), new(info.Bounds.max.x, info.Bounds.max.z)));
            }
        room = new();
        room.Resolve(new(player.transform.position.x, player.transform.position.z), searchRadius, walls, covers);
        // Inside needs an enclosure (surrounding walls, or a reached building of at least three
        // pieces) and some evidence of a roof: a found ceiling, shelter, or the engine's roof flag.
        Inside = (room.Enclosed || BuildingMode && building.Count >= 3) &&
            (!float.IsPositiveInfinity(ceiling) || player.InShelter() || UnderRoof(player));
        // The 4 m fallback is set only after Inside is decided, so it never counts as evidence of
        // a roof.
        if (float.IsPositiveInfinity(ceiling)) ceiling = floor + 4f;
        // The floor and its anchor are only recorded from a successful resolution.
        if (Inside) residence.Commit(floor, BuildingMode ? buildingAnchor : room.Center);
        Plugin.Instance?.LogVisibility($"Room discovery: {(Inside ? "inside" : "outside")}; walls={walls.Count}, ceiling={ceiling:F2}, floor={floor:F2}; windows and passages retain virtual boundaries.");
    }
    // Flood-fills the pieces connected to the one the player stands on, or else to the nearest one.
    private void FindBuilding(Player player)
    {
        building.Clear(); buildingFloor.Clear();
        var candidates = new List<BuildingPart>();
        var start = -1;
        var startDistance = float.PositiveInfinity;
        var ground = player.GetLastGroundCollider();
        var standing = ground ? ground.GetComponentInParent<Piece>() : null;
        var position = player.transform.position;
        for (var i = 0; i < infos.Count; i++)
        {
            var info = infos[i];
            candidates.Add(new(new(info.Bounds.min.x, info.Bounds.min.y, info.Bounds.min.z), new(info.Bounds.max.x, info.Bounds.max.y, info.Bounds.max.z)));
            // The piece underfoot always wins; otherwise the nearest piece is the start.
            var distance = (info.Bounds.ClosestPoint(position) - position).sqrMagnitude;
            // A distance of -1 marks the piece underfoot. Later pieces cannot replace it because
            // the distance check requires a non-negative value.
            if (info.Piece == standing) { start = i; startDistance = -1f; }
            else if (startDistance >= 0f && distance < startDistance) { start = i; startDistance = distance; }
        }
        // With nothing reached, the bounds stay inverted, so every bounds test in
        // ContainsRainInterior fails.
        buildingMin = new(float.PositiveInfinity);
        buildingMax = new(float.NegativeInfinity);
        foreach (var index in BuildingLayout.Connected(candidates, start))
        {
            var info = infos[index];
            building.Add(info.Piece);
            var low = new Vector2(info.Bounds.min.x, info.Bounds.min.z);
            var high = new Vector2(info.Bounds.max.x, info.Bounds.max.z);
            buildingMin = Vector2.Min(buildingMin, low); buildingMax = Vector2.Max(buildingMax, high);
            // The storey footprint takes floors within 0.75 m of the tracked floor height, and
            // every roof.
            if ((info.Kind == BuildingKind.Floor && info.Bounds.min.y < Level.Floor + .75f && info.Bounds.max.y > Level.Floor - .75f) ||
                info.Kind == BuildingKind.Roof) buildingFloor.Add(new(low, high));
        }
        // With nothing reached, the anchor falls back to the player's position.
        buildingAnchor = building.Count > 0 ? (buildingMin + buildingMax) * .5f : new(position.x, position.z);
    }
    internal bool Protects(Collider collider) => ProtectsPiece(collider ? collider.GetComponentInParent<Piece>() : null);
    internal bool IsFloor(Piece piece) => KindOf(piece) == BuildingKind.Floor;
    internal bool ProtectsPiece(Piece piece)
    {
        if (!piece) return false;
        // The storey cut hides a piece's renderers but leaves its collider standing, and a chair's
        // collider is what a ray stops at before the floor's. Exempting the same concealed pieces
        // here is what lets the floor behind them answer targeting.
        if (hiddenContents.Contains(piece)) return false;
        var kind = KindOf(piece);
        // This returns false only for a structural piece that is not a door or stair and holds no
        // protection entry, unless the player is walking on it.
        return !(!IsDoor(piece) && CutawayMath.Structural(kind) && kind != BuildingKind.Stair && !Protected.Contains(piece.transform)) ||
                walking.Contains(piece.transform);
    }
    internal bool IsHiddenContent(Piece piece) => piece && hiddenContents.Contains(piece);

    // Storey contents: furnishings, crafting pieces, comfort items, containers, beds and portals,
    // but never a door.
    internal static bool IsStoreyContent(Piece piece) =>
        piece && !piece.GetComponentInChildren<Door>(true) &&
        (piece.m_category is Piece.PieceCategory.Furniture or Piece.PieceCategory.Crafting
            || piece.m_comfort > 0 || piece.GetComponent<Container>() || piece.GetComponent<CraftingStation>() || piece.GetComponent<Bed>()
        || piece.GetComponentInChildren<TeleportWorld>(true));
    /// <summary>
    /// These lookups are memoised per piece or renderer until the next scan. A renderer without a
    /// piece is cached as null too.
    /// </summary>
    private bool IsDoor(Piece piece) { if (!piece) return false; if (!doors.TryGetValue(piece, out var door)) doors[piece] = door = piece.GetComponentInChildren<Door>(true); return door; }
    private BuildingKind KindOf(Piece piece) { if (!piece) return BuildingKind.Other; if (!kinds.TryGetValue(piece, out var kind)) kinds[piece] = kind = Classify(piece); return kind; }
    internal Piece PieceOf(Renderer renderer) { if (!renderer) return null; if (!rendererPieces.TryGetValue(renderer, out var piece)) rendererPieces[renderer] = piece = renderer.GetComponentInParent<Piece>(); return piece; }
    internal bool IsFrame(Renderer renderer)
    {
        var piece = PieceOf(renderer);
        // Walls whose opening is a passage are treated as frames.
        return KindOf(piece) == BuildingKind.Frame || (piece && infoByPiece.TryGetValue(piece, out var info) && info.Wall.Opening == RoomOpening.Passage);
    }
    internal bool IsForeground(Renderer renderer) => foreground.Contains(PieceOf(renderer));

    internal bool HasMask(Piece piece, HashSet<Renderer> cuts)
    {
        if (!Inside || !piece || !infoByPiece.TryGetValue(piece, out var info)) return false;
        foreach (var renderer in info.Renderers)
            if (renderer && (Hidden.Contains(renderer) || cuts.Contains(renderer))) return true;
        return false;
    }

    internal bool HammerSurface(Piece piece, Ray ray, ref RaycastHit hit)
    {
        // A piece with no state keeps its hit, and a hidden piece never takes one.
        if (!selection.Current.TryGetValue(piece, out var state)) return true;
        if (state.View == PartView.Hidden) return false;
        if (state.View != PartView.Cut || hit.point.y <= state.Height) return true;
        // Above the cut, a hit inside a run behind the cut stands as it is. Otherwise the hit is
        // moved down onto the cut plane, but only where that point lies on a convex collider.
        if (state.Sections != null)
            foreach (var section in state.Sections)
            {
                var fromCamera = section.AlongX ? hit.point.x : hit.point.z;
                if (!section.Front && fromCamera >= section.From && fromCamera <= section.To) return true;
            }
        // A ray that is not heading down can never reach the cut plane from above. This check also
        // avoids dividing by zero below.
        if (ray.direction.y >= 0) return false;
        var collider = hit.collider;
        // Collider.ClosestPoint supports only box, sphere, capsule and convex mesh colliders, so
        // other shapes reject the hit.
        if (collider is not BoxCollider and not SphereCollider and not CapsuleCollider &&
            collider is not MeshCollider { convex: true }) return false;
        // Example: a cut at 31.5 with the ray leaving from height 40 and direction y of -0.5 meets
        // the plane 17 units along.
        var distance = (state.Height - ray.origin.y) / ray.direction.y;
        var point = ray.GetPoint(distance);
        // The plane point must lie past the original hit and within 1 mm of the collider's
        // surface.
        if (distance < hit.distance || (collider.ClosestPoint(point) - point).sqrMagnitude > 1e-6f) return false;
        hit.distance = distance; hit.point = point; hit.normal = Vector3.up;
        return true;
    }

    internal static BuildingKind Classify(Piece piece)
    {
        if (!piece) return BuildingKind.Other;
        var furnishing = piece.m_category is Piece.PieceCategory.Furniture or Piece.PieceCategory.Crafting ||
            piece.m_comfort > 0 || piece.GetComponent<Bed>() || piece.GetComponent<Container>() || piece.GetComponent<CraftingStation>() ||
            piece.GetComponentInChildren<TeleportWorld>(true);
        var wear = piece.GetComponent<WearNTear>();
        var structure = piece.m_category is Piece.PieceCategory.BuildingWorkbench or Piece.PieceCategory.BuildingStonecutter ||
            wear && wear.m_supports;
        return CutawayMath.Kind(piece.name, piece.GetComponent<Door>(), furnishing, structure);
    }

    internal void Dispose()
    {
        dungeon.Clear();
        InDungeon = false;
        Level.Reset();
        ClearSelection();
        Generation++;
        walking.Clear();
        pieces.Clear(); infos.Clear(); contents.Clear(); storeyFloors.Clear(); watchedPieces.Clear(); walls.Clear(); covers.Clear(); building.Clear(); buildingFloor.Clear(); sideWalls.Clear(); kinds.Clear(); doors.Clear(); rendererPieces.Clear(); infoByPiece.Clear();
        foreground.Clear(); foregroundSeen.Clear();
        // Resetting lastFrame lets the very next Update run even if it falls in the same frame.
        Inside = false; LocalChangeCount = SnapshotCount = 0; revision = -1; sector = float.NaN; searchRadius = 0f; nextProbe = 0f; nextForeground = 0f; roofEvidence = false; lastFrame = -1;
        RoomTopology.Stop();
    }

    private sealed class Info
    {
        internal Piece Piece;
        internal BuildingKind Kind;
        internal Bounds Bounds;
        internal Renderer[] Renderers;
        internal RoomWall Wall;
        internal List<RoomWall> SupportPlanes;
    }
}
