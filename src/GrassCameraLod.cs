/*
 * Widens grass generation and turns off distance LOD for grass while the isometric camera is
 * active. Install transpiles three game methods so that reads of the LOD flag and of the clutter
 * distance become calls to UseDistanceLod and PatchRadius. PatchRadius grows the patch radius to
 * cover the ground seen at the screen corners, caching that footprint once per frame and camera.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace IsometricView
{
    internal static class GrassCameraLod
    {
        private static readonly AccessTools.FieldRef<ClutterSystem, float> NativeRadius = AccessTools.FieldRefAccess<ClutterSystem, float>("m_distance");
        private static readonly AccessTools.FieldRef<ClutterSystem, float> PatchSize = AccessTools.FieldRefAccess<ClutterSystem, float>("m_grassPatchSize");
        private static readonly AccessTools.FieldRef<ClutterSystem, GameObject> GrassRoot = AccessTools.FieldRefAccess<ClutterSystem, GameObject>("m_grassRoot");
        private static readonly AccessTools.FieldRef<InstanceRenderer, bool> NativeLod = AccessTools.FieldRefAccess<InstanceRenderer, bool>("m_useLod");
        /// <summary>
        /// Cache of GroundFootprint, keyed by frame number and camera; the -1 frame forces the
        /// first call to compute it.
        /// </summary>
        private static float footprint;
        private static Camera footprintCamera;
        private static int footprintFrame = -1;

        /// <summary>
        /// Throws MissingMethodException before any patch is applied if one of the three targets
        /// cannot be found.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            MethodInfo lodSource = AccessTools.Method(typeof(InstanceRenderer), "CustomUpdate", new[] { typeof(float), typeof(float) });
            MethodInfo patchRadiusSource = AccessTools.Method(typeof(ClutterSystem), "GeneratePatches");
            MethodInfo singlePatchSource = AccessTools.Method(typeof(ClutterSystem), "GeneratePatch");
            if (lodSource == null || patchRadiusSource == null || singlePatchSource == null)
                throw new System.MissingMethodException("Grass renderer or patch generation has changed.");
            Patch(harmony, lodSource, nameof(ReplaceLod));
            Patch(harmony, patchRadiusSource, nameof(ReplaceRadius));
            Patch(harmony, singlePatchSource, nameof(ReplaceRadius));
        }

        private static void Patch(Harmony harmony, MethodInfo method, string patch) => harmony.Patch(method,
            transpiler: new HarmonyMethod(typeof(GrassCameraLod), patch));

        private static IEnumerable<CodeInstruction> ReplaceLod(IEnumerable<CodeInstruction> code) =>
            ReplaceRead(code, typeof(InstanceRenderer), "m_useLod", nameof(UseDistanceLod));

        private static IEnumerable<CodeInstruction> ReplaceRadius(IEnumerable<CodeInstruction> code) =>
            ReplaceRead(code, typeof(ClutterSystem), "m_distance", nameof(PatchRadius));

        /// <summary>
        /// Each ldfld of the field pops the instance and pushes the value. A static call taking
        /// that instance as its only parameter and returning the same type leaves the stack
        /// unchanged, so labels and the surrounding IL stay valid. Other opcodes, such as ldflda,
        /// pass through untouched.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceRead(IEnumerable<CodeInstruction> code, System.Type owner, string field, string wrapper)
        {
            FieldInfo original = AccessTools.Field(owner, field);
            MethodInfo replacement = AccessTools.Method(typeof(GrassCameraLod), wrapper);
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, original))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }

        private static Camera ActiveCamera()
        {
            Plugin plugin = Plugin.Instance;
            return plugin != null && plugin.CameraController.Active && plugin.Settings.Enabled.Value ? plugin.CameraController.Camera : null;
        }

        /// <summary>
        /// Keeps the game's choice when LOD is off. When LOD is on, it is disabled only for
        /// renderers under the grass root while the camera is active.
        /// </summary>
        private static bool UseDistanceLod(InstanceRenderer renderer)
        {
            if (!NativeLod(renderer)) return false;
            ClutterSystem clutter = ClutterSystem.instance;
            if (!clutter || !ActiveCamera()) return true;
            GameObject grass = GrassRoot(clutter);
            return !grass || !renderer.transform.IsChildOf(grass.transform);
        }

        private static float PatchRadius(ClutterSystem clutter)
        {
            float native = NativeRadius(clutter);
            Camera camera = ActiveCamera();
            Player player = Player.m_localPlayer;
            if (!camera || !player) return native;
            // Refreshed when the frame or the camera changes, so repeated calls within one frame
            // share one footprint.
            if (footprintFrame != Time.frameCount || footprintCamera != camera)
            {
                footprintCamera = camera;
                footprintFrame = Time.frameCount;
                footprint = GroundFootprint(camera, player.transform.position);
            }
            // Rounds the footprint up to whole patches and adds one more. For example, a footprint
            // of 37 with patch size 10 gives ceil(3.7) × 10 + 10 = 50, used if larger than the
            // native distance. The size is clamped to at least 1 so the division is defined.
            float patch = Mathf.Max(1f, PatchSize(clutter));
            return Mathf.Max(native, Mathf.Ceil(footprint / patch) * patch + patch);
        }

        // Measure the rectangular corners instead of the whole screen inscribed in an even larger
        // circle. A point is retained only while the player lies beneath it.
        private static float GroundFootprint(Camera camera, Vector3 player)
        {
            float result = 0f;
            for (int y = 0; y <= 1; ++y)
                for (int x = 0; x <= 1; ++x)
                {
                    Ray ray = camera.ViewportPointToRay(new Vector3(x, y));
                    // Rays pointing up, or almost level, are skipped. If every corner is skipped
                    // the footprint is 0, and PatchRadius falls back to the larger of the native
                    // distance and one patch.
                    if (ray.direction.y >= -.01f) continue;
                    // Distance along the ray to the horizontal plane through the player. For
                    // example, an origin 20 above the player with direction y of -0.5 gives 40.
                    float distance = (player.y - ray.origin.y) / ray.direction.y;
                    if (distance <= 0f) continue;
                    Vector3 offset = ray.GetPoint(distance) - player;
                    // Compares squared horizontal distances and takes the square root once at the
                    // end.
                    result = Mathf.Max(result, offset.x * offset.x + offset.z * offset.z);
                }
            return Mathf.Sqrt(result);
        }
    }
}
