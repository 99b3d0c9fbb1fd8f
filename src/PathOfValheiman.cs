using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace IsometricView;

/// <summary>
/// When Path of Valheiman is loaded and ExperienceAbovePlayer is on, its experience numbers are
/// moved above the local player while the isometric view is active.
/// </summary>
internal static class PathOfValheiman
{
    internal const string PluginId = "prirazo.pathofvalheiman";

    internal static void Install(Harmony harmony)
    {
        PluginInfo app;
        // The add-on is optional; without it or its instance, nothing is patched.
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out app) || !app.Instance)
            return;
        // A missing type or method throws, and Plugin reports it as a warning.
        Type type = app.Instance.GetType().Assembly.GetType("PoV.ExperienceNumbers", true);
        MethodInfo place = AccessTools.Method(type, "LateUpdate", Type.EmptyTypes)
            ?? throw new MissingMethodException(type.FullName, "LateUpdate");
        harmony.Patch(place, postfix: new HarmonyMethod(typeof(PathOfValheiman), nameof(AbovePlayer)));
    }

    /// <summary>
    /// Runs after the add-on placed its numbers, so they stay where it put them whenever this
    /// returns early.
    /// </summary>
    private static void AbovePlayer(RectTransform ___Numbers)
    {
        Plugin plugin = Plugin.Instance;
        Player player = Player.m_localPlayer;
        if (plugin == null || !___Numbers || !player || !plugin.Settings.ExperienceAbovePlayer.Value ||
            !plugin.CameraController.Active || !plugin.Guard.IsCameraViewAllowed())
            return;
        try
        {
            // Half a metre over the local nameplate, which sits headOffset + 0.25 m over the top
            // point.
            ScreenCoordinates.PlaceAbove(___Numbers, plugin.CameraController.Camera,
                player.GetTopPoint() + Vector3.up * (PresentationTokens.Current.headOffset + 0.75f));
        }
        catch (Exception exception)
        {
            plugin.Fail(exception);
        }
    }
}
