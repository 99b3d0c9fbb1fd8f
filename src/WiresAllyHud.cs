using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace IsometricView;

/// <summary>
/// When Wire's ally HUD is loaded, its own nameplate for the local player is hidden while the
/// isometric view draws the local nameplate, so the two never show together.
/// </summary>
internal static class WiresAllyHud
{
    internal const string PluginId = "fenlaren.valheim.enemyhudrework";

    internal static void Install(Harmony harmony)
    {
        PluginInfo app;
        // The add-on is optional; without it or its instance, nothing is patched.
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out app) || !app.Instance)
            return;
        // A missing type or method throws, and Plugin reports it as a warning.
        Type type = app.Instance.GetType().Assembly.GetType("AllyHud.Nameplates", true);
        MethodInfo shown = AccessTools.Method(type, "IsShown", new[] { typeof(Player) })
            ?? throw new MissingMethodException(type.FullName, "IsShown");
        harmony.Patch(shown, postfix: new HarmonyMethod(typeof(WiresAllyHud), nameof(HideLocal)));
    }

    /// <summary>
    /// With both PlayerName and PlayerHealthBar off this plug-in draws no local nameplate, so
    /// Wire's stays.
    /// </summary>
    private static void HideLocal(Player __0, ref bool __result)
    {
        Plugin plugin = Plugin.Instance;
        if (plugin == null || !__result)
            return;
        try
        {
            if (plugin.Guard.IsLocal(__0) && plugin.CameraController.Active && plugin.Guard.IsCameraViewAllowed() &&
                (plugin.Settings.PlayerName.Value || plugin.Settings.PlayerHealthBar.Value))
                __result = false;
        }
        catch (Exception exception)
        {
            plugin.Fail(exception);
        }
    }
}
