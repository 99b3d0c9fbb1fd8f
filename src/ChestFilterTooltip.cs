/*
 * Integrates with an optional plugin's hover filter icon. Install finds that plugin by id, patches
 * its Track method with a transpiler and keeps delegates to Track and Flush; if the plugin or
 * methods are absent, nothing happens. The transpiler swaps the HUD hover label and hover object
 * for this mod's cursor label and target whenever one is displayed. Refresh runs Track, rebuilds
 * the label mesh and then runs Flush. Any exception in Install or Refresh goes to Report, which
 * disables Refresh and logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace IsometricView;

internal static class ChestFilterTooltip
{
    internal const string PluginId = "mironia.valheim.vanillachestitemcategory";
    private static Action<Hud, Player> track;
    private static Action flush;

    internal static void Install(Harmony harmony)
    {
        PluginInfo app;
        // Returns silently unless the plugin is loaded and has a live instance.
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out app) || !app.Instance)
            return;
        try
        {
            Type type = app.Instance.GetType().Assembly
                .GetType("VanillaChestItemCategory.HudHoverFilterIcon");
            if (type == null)
                return;
            MethodInfo method = AccessTools.Method(
                type,
                "Track",
                new[] { typeof(Hud), typeof(Player) });
            MethodInfo flushMethod = AccessTools.Method(type, "Flush", Type.EmptyTypes);
            if (method == null || flushMethod == null)
                return;
            harmony.Patch(
                method,
                transpiler: new HarmonyMethod(
                    typeof(ChestFilterTooltip),
                    nameof(UseCursorTooltip)));
            // The delegates are created only after Patch returns, so an exception while patching
            // leaves track null and Refresh does nothing.
            track = (Action<Hud, Player>)method.CreateDelegate(typeof(Action<Hud, Player>));
            flush = (Action)flushMethod.CreateDelegate(typeof(Action));
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// In Track's IL, replaces every read of Hud.m_hoverName with a call to Label and every
    /// GetHoverObject call, overrides included through the base-definition check, with a call to
    /// Target. The instance that was on the stack becomes the static method's only argument, so the
    /// stack shape is unchanged. Exactly one of each must be found; any other count throws rather
    /// than patching an unknown layout.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseCursorTooltip(
        IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> list = new(instructions);
        FieldInfo hoverName = AccessTools.Field(typeof(Hud), "m_hoverName");
        MethodInfo getHoverObject = AccessTools.Method(typeof(Humanoid), "GetHoverObject");
        int replacedLabels = 0;
        int replacedTargets = 0;
        foreach (CodeInstruction instruction in list)
        {
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, hoverName))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(
                    typeof(ChestFilterTooltip),
                    nameof(Label));
                replacedLabels++;
                continue;
            }
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                && instruction.operand is MethodInfo method
                && method.GetBaseDefinition() == getHoverObject.GetBaseDefinition())
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(
                    typeof(ChestFilterTooltip),
                    nameof(Target));
                replacedTargets++;
            }
        }
        if (replacedLabels != 1 || replacedTargets != 1)
            throw new InvalidOperationException("Unrecognized ChestItemFilter tooltip layout.");
        return list;
    }

    /// <summary>
    /// While a cursor label is displayed, its text object stands in for the HUD hover name;
    /// otherwise the original field value is returned.
    /// </summary>
    private static TextMeshProUGUI Label(Hud hud)
    {
        CursorInteractionController controller = Plugin.Instance?.Interactions;
        return controller?.DisplayedLabel ? controller.DisplayedLabel : hud.m_hoverName;
    }

    private static GameObject Target(Humanoid player)
    {
        CursorInteractionController controller = Plugin.Instance?.Interactions;
        // Uses the same DisplayedLabel test as Label, so the text and the target always come from
        // the same source.
        return controller?.DisplayedLabel ? controller.DisplayedTarget : player.GetHoverObject();
    }

    internal static void Refresh(TMP_Text label)
    {
        if (track == null)
            return;
        try
        {
            track(Hud.instance, Player.m_localPlayer);
            // ForceMeshUpdate runs between Track and Flush so the label's text geometry is current
            // before Flush.
            label.ForceMeshUpdate();
            flush();
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    private static void Report(Exception error)
    {
        // Clearing track turns every later Refresh into a no-op.
        track = null;
        Plugin.Instance?.Warn("Chest filter cursor icon unavailable: " + error.Message);
    }
}
