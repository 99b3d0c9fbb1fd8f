/*
 * Reports whether the local player's controller currently accepts input by calling its non-public
 * TakeInput(bool) through a delegate built once with Harmony's AccessTools; the controller lookup
 * is cached per player.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace IsometricView;

internal static class NativeInputGate
{
    private static readonly Func<PlayerController, bool, bool> TakeInput =
        AccessTools.MethodDelegate<Func<PlayerController, bool, bool>>(
            AccessTools.Method(typeof(PlayerController), "TakeInput", new[] { typeof(bool) }));

    private static Player currentPlayer;
    private static PlayerController controller;

    internal static bool IsAllowed()
    {
        Player player = Player.m_localPlayer;
        if (!player) return false;
        // The controller is fetched again only when the local player changes or the cached
        // component has been destroyed.
        if (player != currentPlayer || !controller)
        {
            currentPlayer = player;
            controller = player.GetComponent<PlayerController>();
        }
        return controller && TakeInput(controller, false);
    }
}
