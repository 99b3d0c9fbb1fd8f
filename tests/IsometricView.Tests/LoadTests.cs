/*
 * Checks that loading the plugin installs a Harmony patch of the expected kind, owned by
 * Plugin.Guid, on every listed game method, and that the camera controller becomes active after a
 * couple of frames. The second test hides one target from AccessTools.Method by patching
 * AccessTools itself. It then loads the plugin and expects no target to carry a plugin-owned
 * patch, an error in the log and an inactive controller, which makes patching all or nothing. That
 * hiding patch must be in place during Load and removed before the assertions, which look methods
 * up through the same call.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace IsometricView.Tests;

public class LoadTests
{
    /// <summary>
    /// Each tuple names a game method and the patch list it must appear in; any kind other than
    /// "prefix" or "postfix" is checked against Transpilers.
    /// </summary>
    private static readonly (Type Type, string Name, string Kind)[] Targets =
    {
        (typeof(GameCamera), "UpdateCamera", "prefix"), (typeof(GameCamera), "UpdateMouseCapture", "prefix"),
        (typeof(Player), "SetMouseLook", "prefix"), (typeof(Player), "SetControls", "prefix"),
        (typeof(Attack), "GetProjectileSpawnPoint", "postfix"), (typeof(Player), "UpdateAttackBowDraw", "prefix"),
        (typeof(Player), "AlwaysRotateCamera", "postfix"), (typeof(Hud), "UpdateCrosshair", "postfix"),
        (typeof(KeyHints), "UpdateHints", "postfix"), (typeof(Player), "PieceRayTest", "transpiler"),
        (typeof(Player), "FindHoverObject", "transpiler"), (typeof(Attack), "FireProjectileBurst", "transpiler"),
        (typeof(EnemyHud), "TestShow", "postfix"), (typeof(EnemyHud), "LateUpdate", "prefix"),
        (typeof(Player), "Interact", "prefix"), (typeof(Player), "UpdateWearNTearHover", "transpiler"),
        (typeof(Player), "CopyPiece", "transpiler")
    };

    /// <summary>
    /// Harmony.GetPatchInfo yields null for a method with no patches, so callers either assert
    /// non-null or use null-conditional access.
    /// </summary>
    private static Patches Info(Type type, string name) => Harmony.GetPatchInfo(AccessTools.Method(type, name));

    [Fact]
    public void AwakePatchesEveryTargetAndHooksTheCamera()
    {
        using Host host = new();
        foreach (var (type, name, kind) in Targets)
        {
            Patches info = Info(type, name);
            Assert.NotNull(info);
            var own = kind switch { "prefix" => info.Prefixes, "postfix" => info.Postfixes, _ => info.Transpilers };
            // Only a patch owned by Plugin.Guid counts, so a patch from another owner on the same
            // method does not satisfy the check.
            Assert.Contains(own, patch => patch.owner == Plugin.Guid);
        }
        // OnPlaced is accepted with any patch kind, as long as the plugin is among its owners.
        Assert.Contains(Info(typeof(Piece), "OnPlaced").Owners, owner => owner == Plugin.Guid);
        // These three only need to carry some patch; their owner and kind are not checked.
        Assert.NotNull(Info(typeof(DamageText), "RPC_DamageText"));
        Assert.NotNull(Info(typeof(ClutterSystem), "GeneratePatches"));
        Assert.NotNull(Info(typeof(InstanceRenderer), "CustomUpdate"));
        Assert.True(host.Logged(LogLevel.Info, "local camera/input hooks installed"));
        // Lower BepInEx LogLevel values are more severe, so this rejects any fatal, error or
        // warning entry.
        Assert.False(host.Log.Exists(line => line.Level <= LogLevel.Warning));
        // The hooked Present runs for the controller's camera, so a frame leaves it active.
        host.Frames(2);
        Assert.True(host.Plugin.CameraController.Active);
        Assert.Same(host.Camera, host.Plugin.CameraController.Camera);
    }

    [Fact]
    public void MissingGameMethodLeavesTheGameUnpatched()
    {
        using Host host = new(load: false);
        Harmony guard = new Harmony("test.missing");
        // Hiding one target from AccessTools stands for a game build without that method.
        MethodInfo lookup = AccessTools.Method(typeof(AccessTools), nameof(AccessTools.Method), new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) });
        guard.Patch(lookup, postfix: new HarmonyMethod(typeof(LoadTests), nameof(HideCopyPiece)));
        // Unpatching in finally restores AccessTools even if Load throws, so the assertions below
        // and other tests resolve methods normally.
        try { host.Load(); }
        finally { guard.UnpatchAll("test.missing"); }
        foreach (var (type, name, _) in Targets)
            Assert.True(Info(type, name)?.Owners.Contains(Plugin.Guid) != true, name);
        Assert.True(host.Logged(LogLevel.Error, "IsometricView disabled"));
        host.Frames(2);
        Assert.False(host.Plugin.CameraController.Active);
    }

    /// <summary>
    /// Harmony binds name to the original parameter of the same name and __result to the return
    /// value, so only the "CopyPiece" lookup returns null.
    /// </summary>
    private static void HideCopyPiece(string name, ref MethodInfo __result) { if (name == "CopyPiece") __result = null; }
}
