/*
 * Drives a follow camera that looks down on the local player at a set pitch and yaw, places it at
 * a framing distance, and narrows the field of view. Each Update call compares the player, game
 * camera and render camera against the last ones seen, and reinitialises the orientation and
 * anchor when any of them differ. It records the render and sky cameras' projection settings once,
 * then overwrites them every frame. Suspend restores those recorded values, hides the occlusion
 * reveal, disposes the trajectory preview and releases the cursor. Yaw comes either from the
 * stepped turn helper or from an Alt+middle-mouse orbit drag.
 */
using UnityEngine;

namespace IsometricView;

internal sealed class IsometricCameraController
{
    private Player followedPlayer;
    private GameCamera followedCamera;
    private Vector3 anchor;
    private float yaw;
    private float pitch;
    /// <summary>
    /// A mouse movement of 100 pixels turns the camera by 22 degrees.
    /// </summary>
    private const float OrbitDegreesPerPixel = .22f;
    private bool freeOrientation, orbitPress;
    private bool wasInterior;
    private readonly LocalOcclusionController visibility = new();
    private readonly BowTrajectoryPreview trajectory = new();
    /// <summary>
    /// Holds the frame in which the orbit delta was last applied, so the mouse delta is used at
    /// most once per frame; -1 means none yet.
    /// </summary>
    private int orbitFrame = -1;
    /// <summary>
    /// Set by the first CaptureCursor and cleared by ReleaseCursor, so the cursor state is recorded
    /// and restored only once per capture.
    /// </summary>
    private bool ownsCursor;
    private CursorLockMode previousLock;
    private bool previousVisible;
    /// <summary>
    /// True while the recorded projection values are valid and the cameras are being overwritten;
    /// Suspend clears it.
    /// </summary>
    private bool projectionOwned;
    private bool originalOrthographic;
    private float originalFov, originalNear, originalFar;
    private Camera originalSky;
    private float originalSkyFov;
    private readonly CameraTurn turn = new();
    private float viewDistance;                  // persistent camera framing
    /// <summary>
    /// NaN never equals any number, so the comparison in Update always fails on the first call and
    /// loads the configured distance.
    /// </summary>
    private float configuredDistance = float.NaN;// independent of the wheel, so wheel-only zoom persists
    internal bool Active { get; private set; }
    internal Camera Camera { get; private set; }
    /// <summary>
    /// Uses only yaw, so this is a horizontal direction whatever the pitch is.
    /// </summary>
    internal Vector3 Forward => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
    internal bool IsHiddenObstacle(Collider collider) => visibility.IsObstruction(collider);
    // Hammer editing needs the surface behind a hidden obstruction.
    internal bool HammerSurface(Ray ray, ref RaycastHit hit) => visibility.HammerSurface(ray, ref hit);
    /// <summary>
    /// A destroyed or null target returns false before any Piece lookup.
    /// </summary>
    internal bool IsHiddenContent(GameObject target) => target && visibility.IsContentHidden(target.GetComponentInParent<Piece>());
    internal void SetHoveredBush(Transform target) => visibility.SetHoveredBush(target);

    internal void Turn(int direction) { if (Active) turn.Turn(direction); }

    internal bool IsOrbitHeld(InputContextGuard guard, IsometricConfig config)
    {
        // Either Alt key with the middle mouse button, but not while Shift is held.
        return Active && config.FreeCameraRotation.Value && guard.IsCursorInputAllowed()
            && ZInput.GetMouseButton(2) && (ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt))
            && !ZInput.GetKey(KeyCode.LeftShift) && !ZInput.GetKey(KeyCode.RightShift);
    }

    /// <summary>
    /// Latches ownership of the middle button: it becomes true once an orbit gesture is seen and
    /// stays true while the button is down, even after Alt, Shift or input permission changes.
    /// </summary>
    internal bool OrbitOwnsMiddle(InputContextGuard guard, IsometricConfig config)
    {
        if (!ZInput.GetMouseButton(2)) orbitPress = false;   // released while the camera was interior
        else if (IsOrbitHeld(guard, config)) orbitPress = true;
        return orbitPress;
    }

    internal void Update(GameCamera camera, Camera renderCamera, Camera skyCamera, float fov, float dt,
        InputContextGuard guard, IsometricConfig config)
    {
        Player player = Player.m_localPlayer;
        bool interior = player.InInterior();
        bool interiorChanged = interior != wasInterior;
        wasInterior = interior;
        // The render camera is compared only if one has been recorded; Suspend clears it, so after
        // a suspend this part does not count as a change.
        bool changed = player != followedPlayer || camera != followedCamera || (Camera && Camera != renderCamera);
        // Restores the old camera before recording, so the values recorded below come from an
        // unmodified camera.
        if (changed && projectionOwned) Suspend();
        if (!Active || changed)
        {
            // After a change, the camera starts from the game camera's current heading; otherwise
            // it keeps its own yaw. Both are snapped to a diagonal.
            yaw = CameraMath.SnapDiagonalYaw(changed ? camera.transform.eulerAngles.y : yaw);
            turn.Reset(yaw);
            pitch = config.CameraPitch.Value;
            freeOrientation = config.FreeCameraRotation.Value;
            anchor = player.transform.position;
            followedPlayer = player; followedCamera = camera;
        }
        Active = true;

        // The originals are recorded only once per ownership span, so values this class has
        // already written are never saved as originals.
        if (!projectionOwned)
        {
            originalOrthographic = renderCamera.orthographic; originalFov = renderCamera.fieldOfView;
            originalNear = renderCamera.nearClipPlane; originalFar = renderCamera.farClipPlane;
            originalSky = skyCamera; if (originalSky) originalSkyFov = originalSky.fieldOfView;
            projectionOwned = true;
        }
        Camera = renderCamera;
        // The wheel zoom keeps its value until the configured distance or the followed target
        // changes.
        if (changed || configuredDistance != config.CameraDistance.Value)
        {
            configuredDistance = config.CameraDistance.Value; viewDistance = configuredDistance;
        }
        if (guard.IsCameraControlAllowed())
            viewDistance = CameraMath.Zoom(viewDistance, ZInput.GetMouseScrollWheel(), config.CameraZoomSensitivity.Value);

        (float actualDistance, float actualFov) = interior
            ? CameraMath.InteriorProjection(viewDistance, fov, config.Fov.Value)
            : (CameraMath.SimulatedDistance(viewDistance, fov, config.Fov.Value), config.Fov.Value);
        var verticalOffset = Vector3.up * config.CameraHeight.Value;
        if (interiorChanged)
            // Entering or leaving an interior snaps the anchor to the player instead of smoothing.
            anchor = player.transform.position;
        else
        {
            // Smooth follow while the character is merely walking.
            anchor = Vector3.Lerp(anchor, player.transform.position, ControlMath.FollowWeight(config.CameraFollowSmoothness.Value, dt));
        }
        UpdateOrientation(guard, config, dt);
        Quaternion orientation = Quaternion.Euler(pitch, yaw, 0f);
        // The camera sits behind the raised anchor along the view direction, at anchor + height −
        // forward × distance.
        camera.transform.SetPositionAndRotation(anchor + verticalOffset - orientation * Vector3.forward * actualDistance, orientation);
        renderCamera.orthographic = false;
        // This drops any custom projection matrix, so the field of view set next takes effect.
        renderCamera.ResetProjectionMatrix();
        renderCamera.fieldOfView = actualFov;
        // The far plane is extended by the extra distance that the projection adds. For example,
        // viewDistance 14 with actualDistance 50 adds 36. It never goes below the original.
        renderCamera.farClipPlane = originalFar + Mathf.Max(0f, actualDistance - viewDistance);
        if (skyCamera) skyCamera.fieldOfView = renderCamera.fieldOfView;
        visibility.Update(renderCamera, player, Mathf.Max(0f, actualDistance - viewDistance), config);
    }

    private void UpdateOrientation(InputContextGuard guard, IsometricConfig config, float dt)
    {
        bool free = config.FreeCameraRotation.Value;
        if (!free)
        {
            // Turning free rotation off snaps the turn back to the nearest diagonal and resets the
            // pitch to the configured value.
            if (freeOrientation) turn.Reset(CameraMath.SnapDiagonalYaw(yaw));
            pitch = config.CameraPitch.Value;
        }
        freeOrientation = free;

        if (IsOrbitHeld(guard, config))
        {
            if (orbitFrame == Time.frameCount) return;   // camera Update and turn observation must coalesce
            orbitFrame = Time.frameCount;
            orbitPress = true;
            Vector2 delta = ZInput.GetMouseDelta() * OrbitDegreesPerPixel;
            yaw = CameraMath.NormalizeYaw(yaw + delta.x);
            // Uses the same 25–75 degree range as the CameraPitch setting.
            pitch = Mathf.Clamp(pitch - delta.y, 25f, 75f);
            // The turn is reset so it does not pull the yaw back once the drag ends.
            turn.Reset(yaw);
        }
        else yaw = turn.Advance(dt, PresentationTokens.Current.cameraTurnDuration);
    }

    internal void Present(InputContextGuard guard)
    {
        // The bow trajectory shows only while gameplay input is allowed.
        if (guard.IsGameplayInputAllowed()) trajectory.Update(Camera, Player.m_localPlayer);
        else trajectory.Hide();
    }

    internal void CaptureCursor()
    {
        if (!ownsCursor)
        {
            previousLock = ZCursor.LockState; previousVisible = Cursor.visible; ownsCursor = true;
        }
        ZCursor.LockState = CursorLockMode.Confined; ZCursor.Show();
    }
    internal void ReleaseCursor()
    {
        // Does nothing unless CaptureCursor took the cursor.
        if (!ownsCursor) return;
        ZCursor.LockState = previousLock;
        if (previousVisible) ZCursor.Show(); else ZCursor.Hide();
        ownsCursor = false;
    }

    internal void Suspend()
    {
        visibility.Suspend();
        if (projectionOwned && Camera)
        {
            Camera.orthographic = originalOrthographic; Camera.fieldOfView = originalFov;
            Camera.nearClipPlane = originalNear; Camera.farClipPlane = originalFar;
            Camera.ResetProjectionMatrix();
            if (originalSky) originalSky.fieldOfView = originalSkyFov;
        }
        // Clearing Camera and orbitFrame makes the next Update record fresh originals and accept a
        // new orbit delta.
        projectionOwned = false; Active = false; orbitPress = false; orbitFrame = -1; Camera = null;
        trajectory.Dispose();
        ReleaseCursor();
    }
}
