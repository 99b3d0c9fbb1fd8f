/*
 * Counts structural changes near the cut room. Watch records a sphere and the pieces inside it;
 * Harmony postfixes on Piece.OnPlaced and Piece.OnDestroy then bump Revision and stamp LastChange
 * for qualifying placements inside the sphere and for the destruction of watched pieces. Stop sets
 * the radius to zero, which turns both postfixes into no-ops.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IsometricView
{
    internal static class RoomTopology
    {
        /// <summary>
        /// Increases once per qualifying change; readers compare it with a value they stored.
        /// </summary>
        internal static long Revision { get; private set; }
        internal static float LastChange { get; private set; }
        private static readonly HashSet<int> watched = new HashSet<int>();
        private static Vector3 center;
        private static float radius;

        internal static void Watch(Vector3 position, float range, IEnumerable<Piece> pieces)
        {
            center = position;
            radius = range;
            watched.Clear();
            foreach (Piece piece in pieces)
            {
                if (piece)
                {
                    watched.Add(piece.GetInstanceID());
                }
            }
        }

        internal static void Stop()
        {
            radius = 0f;
            watched.Clear();
        }

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Piece), "OnPlaced", Type.EmptyTypes), postfix: new HarmonyMethod(typeof(RoomTopology), nameof(Placed)));
            harmony.Patch(AccessTools.Method(typeof(Piece), "OnDestroy", Type.EmptyTypes), postfix: new HarmonyMethod(typeof(RoomTopology), nameof(Removed)));
        }

        private static void Placed(Piece __instance)
        {
            // Ignores calls while not watching, ghost-layer pieces and placements outside the
            // sphere, comparing squared distances.
            if (radius <= 0f || !__instance || __instance.gameObject.layer == LayerMask.NameToLayer("ghost") || (__instance.transform.position - center).sqrMagnitude > radius * radius)
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only pieces with a valid ZNetView that are structural or storey content count.
            if (!view || !view.IsValid() || !CutawayMath.Structural(RoomCutawayController.Classify(__instance)) && !RoomCutawayController.IsStoreyContent(__instance))
            {
                return;
            }
            ++Revision;
            // Unscaled time, so pauses or time scale don't shift the stamp.
            LastChange = Time.unscaledTime;
        }

        private static void Removed(Piece __instance)
        {
            // Remove succeeds once per watched piece, so each destruction counts at most once.
            if (radius <= 0f || !__instance || !watched.Remove(__instance.GetInstanceID()))
            {
                return;
            }
            ++Revision;
            LastChange = Time.unscaledTime;
        }
    }
}
