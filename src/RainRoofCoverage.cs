/*
 * Decides whether a rain particle is sheltered. Roof heights come from downward raycasts on a
 * 0.75-unit ground grid. They are cached for two seconds and probed at most 32 times per frame.
 * CoversRoomInView instead tests depth against the projected room interior on a viewport grid.
 * Begin must run each frame before the other queries, because it sets the player, budget and clock
 * they use. It clears the cache when the player changes height band, moves 8 units, or the room
 * topology revision changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IsometricView;

internal sealed class RainRoofCoverage
{
    private const int MaxProbesPerFrame = 32, ViewColumns = 192, ViewRows = 108;
    private const float CellSize = 0.75f, HeightBand = 8f;
    private static readonly int RoofMask = LayerMask.GetMask(
        "piece", "Default", "static_solid", "Default_small");

    /// <summary>
    /// When all 32 slots fill, RoofHeight repeats the cast with RaycastAll so no hit is lost.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[MaxProbesPerFrame];
    /// <summary>
    /// Maps a grid cell to its highest roof or floor hit and the unscaled time when that value must
    /// be probed again.
    /// </summary>
    private readonly Dictionary<Vector2Int, (float height, float expires)>
        columns = [];
    /// <summary>
    /// Filled lazily and cleared every frame, because the camera moves.
    /// </summary>
    private readonly Dictionary<Vector2Int, float> viewDepths = [];
    private Vector3 playerPosition, cacheAnchor;
    private Camera camera;
    private RoomCutawayController room;
    private bool projectInterior;
    private float roomFloor, roomTop;
    /// <summary>
    /// Starting at -1 makes the first Begin do its full setup.
    /// </summary>
    private int frame = -1, budget;
    private float bandBase, radiusSquared, now;
    private long revision = -1;

    internal void Begin(
        Camera renderCamera,
        Player player,
        RoomCutawayController cutaway,
        float radius)
    {
        // Position and radius update on every call, but the rest runs only once per frame.
        playerPosition = player.transform.position;
        radiusSquared = radius * radius;
        if (frame == Time.frameCount) return;

        frame = Time.frameCount;
        camera = renderCamera;
        room = cutaway;
        projectInterior = room.RainInterior(out roomFloor, out roomTop);
        viewDepths.Clear();
        budget = MaxProbesPerFrame;
        now = Time.unscaledTime;

        // Bands are 8 units high, so y = 13 gives floor(1.625) × 8 = 8.
        float nextBand = Mathf.Floor(playerPosition.y / HeightBand) * HeightBand;
        // 64 is 8 units squared.
        if (nextBand == bandBase && revision == RoomTopology.Revision &&
            (playerPosition - cacheAnchor).sqrMagnitude < 64f) return;

        cacheAnchor = playerPosition;
        bandBase = nextBand;
        revision = RoomTopology.Revision;
        columns.Clear();
    }

    internal bool Covers(Vector3 particle)
    {
        var offset = particle - playerPosition;
        // Only particles within the horizontal radius and from bandBase − 8 to bandBase + 16
        // count, so band 8 covers y from 0 to 24.
        if (offset.x * offset.x + offset.z * offset.z > radiusSquared ||
            particle.y < bandBase - HeightBand ||
            particle.y > bandBase + 2f * HeightBand) return false;

        var cell = new Vector2Int(Mathf.FloorToInt(particle.x / CellSize),
            Mathf.FloorToInt(particle.z / CellSize));
        bool known = columns.TryGetValue(cell, out var record);
        // When the budget is used up, unknown cells report uncovered and expired cells keep their
        // old height until a later frame probes them.
        if (budget > 0 && (!known || now >= record.expires))
        {
            budget--;
            record = (RoofHeight(cell), now + 2f);
            columns[cell] = record;
            known = true;
        }

        // A cell with no roof holds negative infinity, so it never covers.
        return known && particle.y <= record.height;
    }

    internal bool CoversRoomInView(Vector3 point)
    {
        if (!projectInterior) return false;
        var view = camera.WorldToViewportPoint(point);
        if (view.z <= 0f || view.x < 0f || view.x >= 1f || view.y < 0f ||
            view.y >= 1f) return false;

        // A viewport x of 0.5 gives column 96.
        var cell = new Vector2Int((int)(view.x * ViewColumns),
            (int)(view.y * ViewRows));
        if (!viewDepths.TryGetValue(cell, out float roofDepth))
            viewDepths[cell] = roofDepth = InteriorDepth(cell);
        // A depth of 0 means no interior in that cell, so any visible point fails the test.
        return view.z <= roofDepth;
    }

    internal bool HasProjectedInterior => projectInterior;

    /// <summary>
    /// Marches the cell's centre ray from where it crosses the floor plane back toward the ceiling
    /// plane in 0.25 steps. Both planes are inset by 0.05. It returns the viewport depth of the
    /// first point inside the interior, which is the deepest one. Rays that are level or rising
    /// return 0.
    /// </summary>
    private float InteriorDepth(Vector2Int cell)
    {
        var ray = camera.ViewportPointToRay(new Vector3(
            (cell.x + .5f) / ViewColumns, (cell.y + .5f) / ViewRows));
        if (ray.direction.y >= -.01f) return 0f;

        float floorY = roomFloor + .05f, ceilingY = roomTop - .05f;
        float start = (floorY - ray.origin.y) / ray.direction.y;
        // Clamping at 0 keeps the march from going behind the ray origin.
        float end = Mathf.Max(0f, (ceilingY - ray.origin.y) / ray.direction.y);
        // A floor crossing nearer than the ceiling crossing gives no span to search.
        if (start < end) return 0f;

        for (float t = start; t >= end; t -= .25f)
        {
            var point = ray.GetPoint(t);
            if (room.ContainsRainInterior(point))
                return camera.WorldToViewportPoint(point).z;
        }
        return 0f;
    }

    private float RoofHeight(Vector2Int cell)
    {
        // The ray starts four bands above bandBase and travels five bands, so band 8 probes from y
        // 40 down to 0.
        var start = new Vector3((cell.x + .5f) * CellSize,
            bandBase + 4f * HeightBand, (cell.y + .5f) * CellSize);
        int count = Physics.RaycastNonAlloc(start, Vector3.down, hits,
            5f * HeightBand, RoofMask, QueryTriggerInteraction.Ignore);
        var candidates = count == hits.Length
            ? Physics.RaycastAll(start, Vector3.down, 5f * HeightBand,
                RoofMask, QueryTriggerInteraction.Ignore)
            : hits;
        if (!ReferenceEquals(candidates, hits)) count = candidates.Length;

        // Only colliders whose piece is classed as Roof or Floor count, and the highest such hit
        // wins.
        float roof = float.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            var hit = candidates[i];
            if (!hit.collider || hit.point.y <= roof) continue;
            var piece = hit.collider.GetComponentInParent<Piece>();
            var kind = RoomCutawayController.Classify(piece);
            if (kind == BuildingKind.Roof || kind == BuildingKind.Floor)
                roof = hit.point.y;
        }
        return roof;
    }

    internal void Clear()
    {
        // Resetting frame makes the next Begin do its full setup again.
        frame = -1;
        columns.Clear();
        viewDepths.Clear();
        camera = null;
        room = null;
        projectInterior = false;
    }
}
