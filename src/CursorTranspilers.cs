/*
 * Harmony IL transpilers. CursorRay finds each GameCamera.instance.transform position or forward
 * read and swaps the final getter for ldarg.0 plus a NativeCursorRays call, which then receives
 * the transform and argument 0. The five-argument Physics.Raycast is swapped in the same way for
 * HammerCast or PlacementCast. PrecisionSpread inserts a ProjectileAim.Accuracy call after each
 * load of local 4 that follows GetProjectileSpawnPoint. Exact match counts are required, otherwise
 * it throws.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace IsometricView;

// Native placement and hover code derives its camera origin and ray direction
// from the game camera's transform. Replacing exact property-call sequences
// keeps every callback intact and changes only the camera authority for these
// cursor rays. A change in the observed native shape abandons the whole
// transpiler; it never installs a partial cursor source.
internal static class CursorTranspilers
{
    internal static IEnumerable<CodeInstruction> CursorRay(IEnumerable<CodeInstruction> source, bool building, bool hammer = false)
    {
        var code = new List<CodeInstruction>(source);
        int replacedCameraReads = 0, replacedCasts = 0;
        // Starts at 2 because each match looks back two instructions.
        for (int i = 2; i < code.Count; ++i)
        {
            if (code[i - 2].operand is not MethodInfo call || call.DeclaringType != typeof(GameCamera) || call.Name != "get_instance") continue;
            if (code[i - 1].operand is not MethodInfo accessor || accessor.Name != "get_transform") continue;
            if (code[i].operand is not MethodInfo property || property.DeclaringType != typeof(Transform) || (property.Name != "get_position" && property.Name != "get_forward")) continue;
            code[i].opcode = OpCodes.Ldarg_0; code[i].operand = null;
            // The pre-increment steps past the inserted call so it is not scanned again.
            code.Insert(++i, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeCursorRays), property.Name == "get_position" ? nameof(NativeCursorRays.Origin) : nameof(NativeCursorRays.Forward))));
            ++replacedCameraReads;
        }
        for (int i = 0; i < code.Count; ++i)
        {
            if (code[i].operand is not MethodInfo raycast || raycast.DeclaringType != typeof(Physics) || raycast.Name != "Raycast") continue;
            var parameters = raycast.GetParameters(); if (parameters.Length != 5 || parameters[0].ParameterType != typeof(Vector3) || parameters[1].ParameterType != typeof(Vector3) || !parameters[2].ParameterType.IsByRef) continue;
            code[i].opcode = OpCodes.Ldarg_0; code[i].operand = null;
            code.Insert(++i, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NativeCursorRays), hammer ? nameof(NativeCursorRays.HammerCast) : nameof(NativeCursorRays.PlacementCast))));
            ++replacedCasts;
        }
        // Requires exactly two camera reads, plus exactly one raycast for building code and none
        // otherwise.
        if (replacedCameraReads != 2 || replacedCasts != (building ? 1 : 0)) throw new System.InvalidOperationException("Native cursor-ray structure changed; no placement or hover replacement was installed.");
        return code;
    }

    internal static IEnumerable<CodeInstruction> PrecisionSpread(IEnumerable<CodeInstruction> source)
    {
        bool afterSpawn = false; int replaced = 0;
        foreach (var instruction in source)
        {
            if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(Attack) && method.Name == "GetProjectileSpawnPoint") afterSpawn = true;
            yield return instruction;
            if (!afterSpawn || (instruction.opcode != OpCodes.Ldloc_S && instruction.opcode != OpCodes.Ldloc)) continue;
            // The local index can arrive as a LocalVariableInfo, int or byte operand.
            int index = instruction.operand is LocalVariableInfo local ? local.LocalIndex : instruction.operand is int integer ? integer : instruction.operand is byte small ? small : -1;
            if (index != 4) continue;
            ++replaced;
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProjectileAim), nameof(ProjectileAim.Accuracy)));
        }
        // The iterator is lazy, so this check only runs after Harmony has read the whole sequence.
        if (replaced != 6) throw new System.InvalidOperationException("Native projectile accuracy structure changed; precision aiming was not installed.");
    }
}
