/*
 * Rewrites DamageText.RPC_DamageText so each Transform.position getter call in it goes to Origin
 * instead. Origin returns the local player's position while the camera controller is active and a
 * local player exists, and otherwise the transform's own position.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace IsometricView;

internal static class CombatTextRange
{
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(DamageText), "RPC_DamageText"),
            transpiler: new HarmonyMethod(typeof(CombatTextRange), nameof(Rewrite)));
    }

    private static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo position = AccessTools.PropertyGetter(typeof(Transform), "position");
        MethodInfo origin = AccessTools.Method(typeof(CombatTextRange), nameof(Origin));
        foreach (CodeInstruction instruction in instructions)
        {
            // The getter is an instance call with one value on the stack, so replacing it with the
            // static Origin(Transform) leaves the stack unchanged.
            if (instruction.Calls(position))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = origin;
            }
            yield return instruction;
        }
    }

    private static Vector3 Origin(Transform camera)
    {
        Player player = Player.m_localPlayer;
        return Plugin.Instance?.CameraController.Active == true && player
            ? player.transform.position
            : camera.position;
    }
}
