/*
 * Checks how the cursor and keys drive the player under the isometric view: facing the cursor,
 * movement relative to the camera, clearing an attack when a click is used for something else, and
 * building hover, hammer and copy along the cursor ray. Each test starts a host with the view
 * active, places the pointer with Point and reads the player's fields after more frames.
 * Directions are compared on the ground plane to within half a degree.
 */
using UnityEngine;
using Xunit;

namespace IsometricView.Tests;

public class ControlTests
{
    /// <summary>
    /// Three frames run before returning so the view is set up before a test places the pointer.
    /// </summary>
    private static Host Start()
    {
        Host host = new();
        host.Frames(3);
        return host;
    }

    /// <summary>
    /// This drops the height and normalises, so the tilted camera axes can be compared with
    /// ground-plane directions such as the move direction.
    /// </summary>
    private static Vector3 Flat(Vector3 value) => new Vector3(value.x, 0f, value.z).normalized;

    /// <summary>
    /// The pointer is set to the screen projection of a world point, as if the mouse were over it.
    /// </summary>
    private static void Point(Host host, Vector3 world) => ZInput.pointerPosition = host.Camera.WorldToScreenPoint(world);

    /// <summary>
    /// Mouse movement and a 30-degree pitch are fed in before the frame. The player must still face
    /// the cursor offset (3, 0, -2), and the pitch must come out zero.
    /// </summary>
    [Fact]
    public void PlayerFacesTheCursorAndMouseLookIsZeroed()
    {
        using Host host = Start();
        Vector3 offset = new Vector3(3f, 0f, -2f);
        Point(host, host.Player.GetCenterPoint() + offset);
        ZInput.SetMouseDelta(new Vector2(40f, 25f));
        host.Player.m_lookPitch = 30f;
        host.Frames();
        Assert.True(Vector3.Angle(offset, host.Player.transform.forward) < 0.5f);
        Assert.Equal(0f, host.Player.m_lookPitch);
    }

    /// <summary>
    /// W alone moves and faces the camera's forward direction. Once the left button is held, facing
    /// turns to the cursor at camera-right while movement stays camera-forward.
    /// </summary>
    [Fact]
    public void MovementFollowsTheCameraWhileFacingMovementOrCursor()
    {
        using Host host = Start();
        Vector3 forward = Flat(host.Camera.transform.forward), right = Flat(host.Camera.transform.right);
        Point(host, host.Player.GetCenterPoint() + right * 3f);
        ZInput.SetKey(KeyCode.W, true);
        host.Frames();
        Assert.True(Vector3.Angle(forward, host.Player.m_moveDir) < 0.5f);
        Assert.True(Vector3.Angle(forward, host.Player.GetLookDir()) < 0.5f);
        ZInput.SetMouseButton(0, true);
        host.Frames(2);
        Assert.True(Vector3.Angle(forward, host.Player.m_moveDir) < 0.5f);
        Assert.True(Vector3.Angle(right, host.Player.GetLookDir()) < 0.5f);
    }

    [Fact]
    public void AttackIsClearedWhenAnInteractionTakesTheClick()
    {
        using Host host = Start();
        Vector3 right = Flat(host.Camera.transform.right);
        ItemDrop stone = host.Add<ItemDrop>("stone", right * 2f + Vector3.up * 0.25f, "item", Vector3.one * 0.5f);
        // This point is on bare ground opposite the stone, so the click there has nothing else to
        // use it and becomes an attack.
        Point(host, -right * 2f);
        ZInput.SetMouseButton(0, true);
        host.Frames();
        Assert.True(host.Player.m_attack);
        ZInput.SetMouseButton(0, false);
        host.Frames();
        Point(host, stone.transform.position);
        ZInput.SetMouseButton(0, true);
        host.Frames();
        // The same button on the stone must pick it up and leave no attack set.
        Assert.False(host.Player.m_attack);
        Assert.Contains(stone.m_itemData, host.Player.m_inventory);
    }

    /// <summary>
    /// Once the inventory is shown the cursor no longer steers. W alone sets the facing, and the
    /// held attack is cleared even though the button is still down.
    /// </summary>
    [Fact]
    public void WithoutCursorInputMovementSetsTheFacingAndAttackIsCleared()
    {
        using Host host = Start();
        Vector3 forward = Flat(host.Camera.transform.forward), right = Flat(host.Camera.transform.right);
        Point(host, host.Player.GetCenterPoint() + right * 3f);
        ZInput.SetMouseButton(0, true);
        host.Frames();
        host.Inventory.Show(null);
        ZInput.SetKey(KeyCode.W, true);
        host.Frames(2);
        Assert.False(host.Player.m_attackHold);
        Assert.True(Vector3.Angle(forward, host.Player.GetLookDir()) < 0.5f);
        Assert.True(Vector3.Angle(forward, host.Player.m_moveDir) < 0.5f);
    }

    /// <summary>
    /// The pointer alone sets the hovered object. In place mode the middle button (2) copies the
    /// piece under the cursor, and the ghost must land within 0.9 units of it.
    /// </summary>
    [Fact]
    public void BuildingHoverHammerAndCopyUseTheCursorRay()
    {
        using Host host = Start();
        Piece piece = host.Add<Piece>("wall", Flat(host.Camera.transform.right) * 3f + Vector3.up * 0.5f, "piece");
        Point(host, piece.transform.position);
        host.Frames();
        Assert.Same(piece.gameObject, host.Player.m_hovering);
        GameObject ghost = host.Player.m_placementGhost = new GameObject("ghost");
        host.Player.m_placeMode = true;
        ZInput.SetMouseButton(2, true);
        host.Frames();
        Assert.True(Vector3.Distance(piece.transform.position, ghost.transform.position) < 0.9f);
        Assert.Same(piece, host.Player.m_hoveringPiece);
        Assert.Same(piece, host.Player.m_copiedPiece);
    }

    [Fact]
    public void CursorRaysSkipAPieceHiddenBetweenCameraAndPlayer()
    {
        using Host host = Start();
        Vector3 toCamera = Flat(host.Camera.transform.position - host.Player.transform.position);
        // The wall stands 2 units from the player toward the camera, 4 units tall, so it sits in
        // the line from the camera to the piece behind the player.
        Piece wall = host.Add<Piece>("wall", toCamera * 2f + Vector3.up * 2f, "piece", new Vector3(2f, 4f, 1f));
        // Only the wall is given a mesh renderer, so only it is something the camera draws in
        // front of the player.
        wall.gameObject.AddComponent<MeshFilter>();
        wall.gameObject.AddComponent<MeshRenderer>();
        Piece back = host.Add<Piece>("back", -toCamera * 1.2f + Vector3.up, "piece", new Vector3(1f, 2f, 1f));
        GameObject ghost = host.Player.m_placementGhost = new GameObject("ghost");
        host.Player.m_placeMode = true;
        Point(host, back.transform.position);
        // Obstacles are searched every 0.1 s.
        host.Frames(2, 0.1f);
        // Hover and the ghost must reach the piece behind the wall, not the wall itself.
        Assert.Same(back, host.Player.m_hoveringPiece);
        Assert.True(Vector3.Distance(back.transform.position, ghost.transform.position) < 1.2f);
    }
}
