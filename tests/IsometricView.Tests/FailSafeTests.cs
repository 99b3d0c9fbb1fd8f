/*
 * Checks that an exception inside one of the view's hooks switches the view off and gives control
 * back to the game. Afterwards the camera controller is inactive, the far clip is 1000, the cursor
 * is locked, no patch owned by the plug-in's ID remains, and one error is logged. F8 afterwards
 * must not revive it, even though the Enabled setting stays true.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace IsometricView.Tests;

public class FailSafeTests
{
    [Fact]
    public void ExceptionInAHookDisablesThePluginAndRestoresTheGame()
    {
        using Host host = new();
        host.Frames(3);
        Assert.True(host.Plugin.CameraController.Active);
        // These are the active-state values, so the later asserts prove each one was actually
        // changed back.
        Assert.True(host.Camera.farClipPlane > 1000f);
        Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
        // The camera hook asks whether the player is in an interior; that call now throws.
        Harmony fault = new("test.fault");
        fault.Patch(AccessTools.Method(typeof(Character), nameof(Character.InInterior), Type.EmptyTypes),
            prefix: new HarmonyMethod(typeof(FailSafeTests), nameof(Fault)));
        // The fault patch is removed in finally so that even a frame that throws leaves the
        // interior check working for later tests.
        try { host.Frames(); }
        finally { fault.UnpatchAll(fault.Id); }
        Assert.False(host.Plugin.CameraController.Active);
        Assert.Equal(1000f, host.Camera.farClipPlane);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));
        Assert.True(host.Logged(LogLevel.Error, "IsometricView disabled; vanilla control restored after an error: System.InvalidOperationException: hook fault"));
        host.Tap(KeyCode.F8);
        host.Frames(2);
        Assert.True(host.Plugin.Settings.Enabled.Value);
        Assert.False(host.Plugin.CameraController.Active);
    }

    /// <summary>
    /// The message must match the text the error log line is checked against.
    /// </summary>
    private static void Fault() => throw new InvalidOperationException("hook fault");
}
