/*
 * Tests the isometric camera through a Host. F8 turns the view on and off, saves the choice to the
 * config file and gives back the game's camera, and it is ignored while chat, console, text input
 * or the configuration window is open. Control with F8 flips building cutaway only while the view
 * is on. Alt with an arrow turns the camera a quarter, and Alt with middle drag orbits within a
 * pitch range. The follow camera is placed from the settings and zoomed by the scroll wheel. The
 * cursor is confined while the view is on and left to the game otherwise.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace IsometricView.Tests;

public class CameraTests
{
    /// <summary>
    /// Scales the distance by tan 32.5° over the tangent of half the fov, so a narrower fov needs a
    /// longer distance: distance 10 at fov 20 gives 10 × 0.637 / 0.176, about 36.1.
    /// </summary>
    private static float Framed(float distance, float fov) => distance * Mathf.Tan(32.5f * Mathf.Deg2Rad) / Mathf.Tan(fov / 2f * Mathf.Deg2Rad);

    /// <summary>
    /// Checks the fov to two decimals and that the point that many units ahead along the camera's
    /// forward axis lies 2 above the player, so the camera looks at that point from that distance.
    /// </summary>
    private static void AssertFramed(Host host, Vector3 player, float distance, float fov)
    {
        Transform view = host.Camera.transform;
        Assert.Equal(fov, host.Camera.fieldOfView, 2);
        Assert.Equal(0f, Vector3.Distance(view.position + view.forward * distance, player + Vector3.up * 2f), 2);
    }

    [Fact]
    public void ToggleKeyFlipsTheViewSavesItAndGivesTheCameraBack()
    {
        using Host host = new();
        host.Frames(2);
        host.Tap(KeyCode.F8);
        // Turning the view off writes the setting to the config file and leaves the camera with
        // fov 65, far plane 1000 and 4 units from the head.
        Assert.False(host.Plugin.Settings.Enabled.Value);
        Assert.Contains("Enabled = false", File.ReadAllText(host.ConfigPath));
        Assert.False(host.Plugin.CameraController.Active);
        Assert.Equal(65f, host.Camera.fieldOfView);
        Assert.Equal(1000f, host.Camera.farClipPlane);
        Assert.Equal(4f, Vector3.Distance(host.Camera.transform.position, host.Player.GetHeadPoint()), 3);
        host.Tap(KeyCode.F8);
        host.Frames(1);
        Assert.True(host.Plugin.Settings.Enabled.Value);
        Assert.True(host.Plugin.CameraController.Active);
    }

    [Fact]
    public void ToggleIsIgnoredWhileChatConsoleTextInputOrConfigurationWindowIsOpen()
    {
        using Host host = new(otherPlugins: typeof(ConfigurationManager.ConfigurationManager));
        Chat chat = new GameObject("Chat").AddComponent<Chat>();
        var manager = (ConfigurationManager.ConfigurationManager)BepInEx.Bootstrap.Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
        // Each blocker opens one input owner, F8 is tapped while it is open and it is closed
        // again; the view must still be on after every one.
        Action<bool>[] blockers = { on => chat.m_focused = on, on => Console.s_visible = on, on => TextInput.s_visible = on, on => manager.DisplayingWindow = on };
        foreach (Action<bool> block in blockers)
        {
            block(true);
            host.Tap(KeyCode.F8);
            block(false);
            Assert.True(host.Plugin.Settings.Enabled.Value);
        }
    }

    [Fact]
    public void CtrlToggleFlipsBuildingCutawayOnlyWithTheViewActive()
    {
        using Host host = new();
        IsometricConfig settings = host.Plugin.Settings;
        host.Frames(2);
        // With the view on, Control plus F8 flips only the cutaway setting and saves it; once F8
        // alone has turned the view off, RightControl plus F8 changes neither setting.
        host.Tap(KeyCode.LeftControl, KeyCode.F8);
        Assert.False(settings.BuildingCutaway.Value);
        Assert.True(settings.Enabled.Value);
        Assert.Contains("BuildingCutaway = false", File.ReadAllText(host.ConfigPath));
        host.Tap(KeyCode.F8);
        host.Tap(KeyCode.RightControl, KeyCode.F8);
        Assert.False(settings.BuildingCutaway.Value);
        Assert.False(settings.Enabled.Value);
    }

    [Fact]
    public void AltArrowTurnsTheCameraAQuarterEasedOverTheTurnDuration()
    {
        using Host host = new();
        host.Frames(2);
        float start = host.Camera.transform.eulerAngles.y;
        ZInput.SetKey(KeyCode.LeftAlt, true);
        host.Tap(KeyCode.LeftArrow);
        // The expected 14.0625 is 90 × 0.15625, the value of 3t² − 2t³ at t = 0.25, and 0.0875 is
        // a quarter of 0.0875 + 0.2625; by the end of the next step the full 90 degrees must be
        // reached.
        host.Frames(1, 0.0875f - 1f / 60f);
        Assert.Equal(start + 14.0625f, host.Camera.transform.eulerAngles.y, 1);
        host.Frames(1, 0.2625f);
        Assert.Equal(start + 90f, host.Camera.transform.eulerAngles.y, 1);
    }

    [Fact]
    public void BothArrowsInOneFrameTurnNothing()
    {
        using Host host = new();
        host.Frames(2);
        float start = host.Camera.transform.eulerAngles.y;
        ZInput.SetKey(KeyCode.LeftAlt, true);
        // Left and right in the same frame cancel, so after 30 frames the yaw is unchanged.
        host.Tap(KeyCode.LeftArrow, KeyCode.RightArrow);
        host.Frames(30);
        Assert.Equal(start, host.Camera.transform.eulerAngles.y, 2);
    }

    [Fact]
    public void FollowCameraIsPlacedFromTheSettingsAndGivenBackWhenTheViewIsNotAllowed()
    {
        using Host host = new();
        IsometricConfig settings = host.Plugin.Settings;
        settings.CameraDistance.Value = 10f; settings.CameraHeight.Value = 2f; settings.CameraPitch.Value = 50f;
        settings.Fov.Value = 20f; settings.CameraFollowSmoothness.Value = 4f;
        host.Frames(2);
        // Distance 10 at fov 20 gives a camera about 36.1 units from the aim point, with the pitch
        // of 50 used as set.
        AssertFramed(host, Vector3.zero, Framed(10f, 20f), 20f);
        Assert.Equal(50f, host.Camera.transform.eulerAngles.x, 2);
        host.Player.transform.position = Vector3.up * 4000f;
        host.Frames(1);
        // Here the camera sits 30 away and the fov is the one that solves Framed(10, fov) = 30,
        // about 24 degrees, so the player is framed as the distance setting of 10 asks.
        AssertFramed(host, Vector3.up * 4000f, 30f, 2f * Mathf.Atan(10f * Mathf.Tan(32.5f * Mathf.Deg2Rad) / 30f) * Mathf.Rad2Deg);
        host.Player.transform.position = Vector3.zero;
        ZInput.SetMouseScrollWheel(1f);
        host.Frames(12);
        // Twelve frames of scrolling up reach the nearest distance of 3 and scrolling down the
        // farthest of 30; at fov 20 these frame as about 10.8 and 108.4 units.
        AssertFramed(host, Vector3.zero, Framed(3f, 20f), 20f);
        ZInput.SetMouseScrollWheel(-1f);
        host.Frames(12);
        AssertFramed(host, Vector3.zero, Framed(30f, 20f), 20f);
        ZInput.SetMouseScrollWheel(0f);
        Vector3 before = host.Camera.transform.position;
        host.Player.transform.position = Vector3.right * 10f;
        host.Frames(1);
        // The camera closes 1 − e^(−4/60) of a 10 unit jump in one frame, about 0.645 units, with
        // smoothness 4.
        Assert.Equal(10f * (1f - Mathf.Exp(-4f / 60f)), host.Camera.transform.position.x - before.x, 3);
        // Free fly means the view is not allowed, so the game's fov 65 and far plane 1000 must
        // come back.
        host.GameCamera.m_freeFly = true;
        host.Frames(1);
        Assert.False(host.Plugin.CameraController.Active);
        Assert.Equal(65f, host.Camera.fieldOfView);
        Assert.Equal(1000f, host.Camera.farClipPlane);
    }

    [Fact]
    public void AltMiddleDragOrbitsWithPitchKeptWithinRange()
    {
        using Host host = new();
        host.Plugin.Settings.FreeCameraRotation.Value = true;
        host.Frames(2);
        Transform view = host.Camera.transform;
        float yaw = view.eulerAngles.y;
        ZInput.SetKey(KeyCode.LeftAlt, true);
        ZInput.SetMouseButton(2, true);
        ZInput.SetMouseDelta(new Vector2(100f, -50f));
        host.Frames(1);
        // A drag of (100, −50) turns the yaw 22 degrees and raises the pitch 11 from its start,
        // 0.22 degrees per unit.
        Assert.Equal(yaw + 22f, view.eulerAngles.y, 2);
        Assert.Equal(35.26439f + 11f, view.eulerAngles.x, 2);
        ZInput.SetMouseDelta(new Vector2(0f, -1000f));
        host.Frames(1);
        // A large drag either way stops the pitch at 75 above and 25 below.
        Assert.Equal(75f, view.eulerAngles.x, 2);
        ZInput.SetMouseDelta(new Vector2(0f, 1000f));
        host.Frames(1);
        Assert.Equal(25f, view.eulerAngles.x, 2);
    }

    [Fact]
    public void CursorIsShownAndConfinedWhileAllowedAndVanillaCaptureRunsOtherwise()
    {
        using Host host = new();
        // A state the plug-in would put back on release, unlike the vanilla capture with a menu open.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        // One frame with the view on confines and shows the cursor; with a menu open the game's
        // own capture leaves it free and visible.
        host.Frames(1);
        Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
        Assert.True(Cursor.visible);
        Menu.s_visible = true;
        host.Frames(1);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
    }
}
