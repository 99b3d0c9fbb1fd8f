/*
 * Decides, from the local player's state, open game windows and the plugin config, whether each
 * kind of isometric input is accepted right now. Most public predicates combine ModeAllowed, with
 * or without swimming and seating, with UI checks and an optional host delegate that allows by
 * default. Windows from other plugins are found by reflection over the loaded plugins. They are
 * cached in static lists shared by every instance and rebuilt only when the loaded plugin count
 * changes.
 */
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace IsometricView;

internal sealed class InputContextGuard
{
    private readonly IsometricConfig config;
    private readonly Func<bool> available;
    private readonly Func<bool> nativeInputAllowed;
    private static readonly List<(object instance, PropertyInfo displaying)> ConfigurationWindows = new();
    private static readonly List<Func<bool>> AlmanacWindows = new();
    /// <summary>
    /// -1 never equals a real count, so the first query always builds the caches.
    /// </summary>
    private static int cachedPluginCount = -1;

    internal InputContextGuard(IsometricConfig config, Func<bool> available, Func<bool> nativeInputAllowed = null)
    {
        this.config = config; this.available = available;
        this.nativeInputAllowed = nativeInputAllowed ?? (() => true);
    }

    internal bool IsLocal(Player player) => player && player == Player.m_localPlayer && player.IsOwner();
    internal bool IsModeAllowed() => ModeAllowed(false);
    // allowSeated admits only a character actually seated.
    private bool ModeAllowed(bool allowSwimming, bool allowSeated = false)
    {
        var player = Player.m_localPlayer;
        // Seated replaces the attached, sitting and emote checks, so a seated player passes even
        // though IsSitting is true.
        var seated = allowSeated && player && player.IsSitting();
        // IsLocal runs before any player method, so a missing local player short-circuits to false
        // instead of being dereferenced.
        return available() && config.Enabled.Value && Application.isFocused &&
            IsLocal(player) && GameCamera.instance && !GameCamera.InFreeFly() &&
            !ZInput.IsGamepadActive() && !player.IsDead() && !player.IsTeleporting() &&
            !player.InCutscene() && !player.InIntro() && (allowSwimming || !player.IsSwimming()) &&
            !player.IsRiding() && (seated || (!player.IsAttached() && !player.IsSitting() && !player.InEmote())) &&
            player.GetDoodadController() == null && !player.GetControlledShip();
    }

    internal bool IsUiOpen()
    {
        return InventoryGui.IsVisible() || IsModalUiOpen();
    }

    // Modal game UI only. Inventory belongs to IsUiOpen, not here.
    internal bool IsModalUiOpen()
    {
        // ConfigurationWindowOpen refreshes the reflection caches and runs before
        // AlmanacWindowOpen, so that list is read only after a refresh.
        return Menu.IsVisible() || Menu.IsActive() || Console.IsVisible() || Minimap.IsOpen() ||
            Minimap.InTextInput() || TextInput.IsVisible() || StoreGui.IsVisible() ||
            UnifiedPopup.IsVisible() || ZNet.IsPasswordDialogShowing() || Hud.IsPieceSelectionVisible() || Hud.InRadial() ||
            PlayerCustomizaton.IsBarberGuiVisible() || (Chat.instance && Chat.instance.HasFocus()) ||
            ConfigurationWindowOpen() || AlmanacWindowOpen();
    }

    private static void RefreshWindowBindings()
    {
        if (cachedPluginCount == Chainloader.PluginInfos.Count) return;
        ConfigurationWindows.Clear(); AlmanacWindows.Clear(); cachedPluginCount = Chainloader.PluginInfos.Count;
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            if (info.Instance == null) continue;
            var guid = info.Metadata.GUID;
            // A plugin matches when its GUID contains the substring, ignoring case, and it has a
            // public instance bool property named DisplayingWindow; the instance is kept so the
            // property can be read later.
            if (guid.IndexOf("configurationmanager", StringComparison.OrdinalIgnoreCase) >= 0 &&
                info.Instance.GetType().GetProperty("DisplayingWindow", BindingFlags.Instance | BindingFlags.Public)
                    is { PropertyType: not null } property && property.PropertyType == typeof(bool))
                ConfigurationWindows.Add((info.Instance, property));
            if (!guid.Equals("RustyMods.Almanac", StringComparison.OrdinalIgnoreCase)) continue;
            var assembly = info.Instance.GetType().Assembly;
            // For the one exact GUID, three panel types are looked up in that plugin's assembly.
            // Each must have a parameterless static IsVisible returning bool. With
            // throwOnBindFailure false, a failed bind yields null and is skipped.
            foreach (var panel in new[] { "AlmanacPanel", "DialoguePanel", "NPCCustomization" })
                if (assembly.GetType("Almanac.UI." + panel)?.GetMethod("IsVisible",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                    is { ReturnType: not null } method && method.ReturnType == typeof(bool) &&
                    Delegate.CreateDelegate(typeof(Func<bool>), method, false) is Func<bool> predicate)
                    AlmanacWindows.Add(predicate);
        }
    }
    internal static bool ConfigurationWindowOpen()
    {
        RefreshWindowBindings();
        foreach (var window in ConfigurationWindows)
            if ((bool)window.displaying.GetValue(window.instance, null)) return true;
        return false;
    }
    private static bool AlmanacWindowOpen()
    {
        foreach (var predicate in AlmanacWindows) if (predicate()) return true;
        return false;
    }
    /// <summary>
    /// Build placement mode blocks gameplay input but not cursor queries.
    /// </summary>
    internal bool IsGameplayInputAllowed() =>
        IsModeAllowed() && !Player.m_localPlayer.InPlaceMode() && !IsUiOpen() && nativeInputAllowed();
    // Cursor queries only; does not imply permission to move or zoom the camera.
    internal bool IsCursorInputAllowed() => IsModeAllowed() && !IsUiOpen() && nativeInputAllowed();
    internal bool IsCameraControlAllowed() => IsGameplayInputAllowed();
    /// <summary>
    /// Pointer capture tolerates swimming and a seated character.
    /// </summary>
    internal bool IsPointerCaptureAllowed() => ModeAllowed(true, true) && !IsUiOpen() && nativeInputAllowed();
    internal bool IsWorldPointerContext() => ModeAllowed(false, true);
    internal bool IsWorldPointerAllowed() => IsWorldPointerContext() && !IsUiOpen() && nativeInputAllowed();
    /// <summary>
    /// Movement override ignores open UI entirely.
    /// </summary>
    internal bool IsMovementOverrideAllowed() => ModeAllowed(true) && nativeInputAllowed();
    /// <summary>
    /// The inventory must be open, but no modal window may be.
    /// </summary>
    internal bool IsInventoryWorldClickAllowed() => IsWorldPointerContext() && InventoryGui.IsVisible() && !IsModalUiOpen();
    /// <summary>
    /// Checks only availability, config, the local player and the camera; focus, gamepad, player
    /// state and UI are not consulted.
    /// </summary>
    internal bool IsCameraViewAllowed() =>
        available() && config.Enabled.Value && IsLocal(Player.m_localPlayer) && GameCamera.instance && !GameCamera.InFreeFly();
}
