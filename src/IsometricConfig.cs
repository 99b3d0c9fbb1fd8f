/*
 * Binds every setting of the isometric view to a BepInEx config file, under the General, HUD,
 * Camera and Visibility sections, plus one boolean in a compatibility section that is converted
 * from a string entry. Each float setting has an accepted range. After binding, each float is also
 * checked for NaN or infinity, both at once and on every later change, and falls back to the
 * default it was bound with. The camera controller reads these entries' values on every update, so
 * a change takes effect on the next frame.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace IsometricView;

internal sealed class IsometricConfig
{
    /// <summary>
    /// These are assigned only in the constructor; callers read .Value to get the live setting.
    /// </summary>
    internal readonly ConfigEntry<bool> Enabled, HideRoofs, RoomCutaway, BuildingCutaway,
        EnemyGroundRings, PlayerGroundRing, PlayerHealthBar, PlayerName, FreeCameraRotation;
    internal readonly ConfigEntry<KeyCode> ViewToggleKey;
    internal readonly ConfigEntry<bool> ExperienceAbovePlayer;
    internal readonly ConfigEntry<float> CameraDistance, CameraHeight, CameraPitch, CameraFollowSmoothness, CameraZoomSensitivity, Fov;
    internal readonly ConfigEntry<float> OcclusionRadius, HaloFeather, WallCutHeight, RoomSearchRadius, BuildingWallHeight;

    internal IsometricConfig(ConfigFile config)
    {
        Enabled = config.Bind("General", nameof(Enabled), true, "Enable local isometric camera and mouse aiming.");
        ViewToggleKey = config.Bind("General", nameof(ViewToggleKey), KeyCode.F8,
            "Switch camera views. Hold either Ctrl key with this key to toggle the building cutaway.");
        EnemyGroundRings = config.Bind("HUD", nameof(EnemyGroundRings), true,
            "Show ground rings below visible hostile creatures in isometric mode. Health bars remain independent.");
        PlayerGroundRing = config.Bind("HUD", nameof(PlayerGroundRing), true,
            "Show a ground ring below the local player in isometric mode.");
        PlayerHealthBar = config.Bind("HUD", nameof(PlayerHealthBar), true,
            "Show the player's overhead health bar, values, status icons and other nameplate decorations. The name has a separate setting.");
        PlayerName = config.Bind("HUD", nameof(PlayerName), true,
            "Show the local player's name above the character. This does not hide names of other players.");
        FreeCameraRotation = config.Bind("Camera", nameof(FreeCameraRotation), false,
            "Hold Alt and middle mouse, then drag to orbit the player.");
        // Mouse-wheel zoom changes a working copy in the camera controller, never this entry.
        CameraDistance = config.Bind("Camera", nameof(CameraDistance), 14f,
            new ConfigDescription("Distance from the elevated follow point in metres.", new AcceptableValueRange<float>(3f, 30f)));
        CameraHeight = config.Bind("Camera", nameof(CameraHeight), 1.5f,
            new ConfigDescription("Follow point height above the player's feet in metres.", new AcceptableValueRange<float>(0f, 5f)));
        // The 25–75 degree range matches the clamp applied while orbiting.
        CameraPitch = config.Bind("Camera", nameof(CameraPitch), CameraMath.IsometricPitch,
            new ConfigDescription("Downward view angle in degrees. The default gives equal isometric axes.", new AcceptableValueRange<float>(25f, 75f)));
        CameraFollowSmoothness = config.Bind("Camera", nameof(CameraFollowSmoothness), 8f,
            new ConfigDescription("Follow responsiveness per second; larger values follow faster.", new AcceptableValueRange<float>(1f, 30f)));
        // Distance is adjusted to keep the framing. The default of 15 degrees is far narrower than
        // a normal perspective view.
        Fov = config.Bind("Camera", nameof(Fov), 15f,
            new ConfigDescription("Narrow perspective field of view. Distance adjusts to keep framing.", new AcceptableValueRange<float>(10f, 25f)));
        CameraZoomSensitivity = config.Bind("Camera", nameof(CameraZoomSensitivity), 3f,
            new ConfigDescription("Framing distance change per wheel input unit. Wheel remains native while building.", new AcceptableValueRange<float>(.25f, 10f)));
        OcclusionRadius = config.Bind("Visibility", nameof(OcclusionRadius), 3.5f,
            new ConfigDescription("Radius of the local obstruction and ceiling reveal area in metres.", new AcceptableValueRange<float>(.5f, 8f)));
        HideRoofs = config.Bind("Visibility", nameof(HideRoofs), true, "Reveal building roofs and upper floors above the local player.");
        HaloFeather = config.Bind("Visibility", nameof(HaloFeather), .65f,
            new ConfigDescription("Fraction of the reveal radius used for the smooth transparency transition.", new AcceptableValueRange<float>(.1f, 1f)));
        RoomCutaway = config.Bind("Visibility", nameof(RoomCutaway), true,
            "Enable local room and storey cutaway with protected rear walls and walking surfaces.");
        WallCutHeight = config.Bind("Visibility", nameof(WallCutHeight), .5f,
            new ConfigDescription("Visible height of camera-facing room walls above the current floor in metres.", new AcceptableValueRange<float>(.1f, 1.5f)));
        RoomSearchRadius = config.Bind("Visibility", nameof(RoomSearchRadius), 16f,
            new ConfigDescription("Maximum local room boundary search radius in metres.", new AcceptableValueRange<float>(6f, 24f)));
        BuildingCutaway = config.Bind("Visibility", nameof(BuildingCutaway), true,
            "Use a connected-building cutaway with hidden roof, lower front sides and complete rear sides. Ctrl plus the view toggle key toggles it in camera mode.");
        BuildingWallHeight = config.Bind("Visibility", nameof(BuildingWallHeight), 1f,
            new ConfigDescription("Lower front wall course height in the Building cutaway, in metres.", new AcceptableValueRange<float>(.25f, 2f)));
        // Bound after all other settings; it manages auto-save itself.
        ExperienceAbovePlayer = BindExperienceToggle(config);
        // Each fallback equals the default passed to Bind for the same entry.
        KeepFinite(BuildingWallHeight, 1f); KeepFinite(HaloFeather, .65f); KeepFinite(WallCutHeight, .5f);
        KeepFinite(RoomSearchRadius, 16f); KeepFinite(OcclusionRadius, 3.5f); KeepFinite(CameraDistance, 14f);
        KeepFinite(CameraHeight, 1.5f); KeepFinite(CameraPitch, CameraMath.IsometricPitch); KeepFinite(CameraFollowSmoothness, 8f);
        KeepFinite(CameraZoomSensitivity, 3f); KeepFinite(Fov, 15f);
    }

    private static ConfigEntry<bool> BindExperienceToggle(ConfigFile config)
    {
        // Migrates the old string entry to a boolean one; saving is deferred until the boolean entry is bound.
        bool saveOnConfigSet = config.SaveOnConfigSet;
        // Auto-save is turned off so the removal and rebinding do not write the file part-way
        // through. The finally block restores the flag even if binding throws.
        config.SaveOnConfigSet = false;
        try
        {
            // Binding as a string reads whatever text is stored under this key.
            var migrated = config.Bind("Compability PoV", "ExperienceAbovePlayer", "true");
            string raw = migrated.Value.Trim();
            // Anything but "Disabled" or an explicit false keeps the option on.
            bool enabled = !string.Equals(raw, "Disabled", System.StringComparison.OrdinalIgnoreCase);
            // For example, "False" gives false, "disabled" gives false, "True" gives true and
            // "off" gives true, since it is neither "Disabled" nor a parseable boolean.
            if (bool.TryParse(raw, out bool stored)) enabled = stored;
            // Removing the string definition frees the key, so it can be bound again with a bool
            // type.
            config.Remove(migrated.Definition);
            var entry = config.Bind("Compability PoV", "ExperienceAbovePlayer", true,
                "Move Path of Valheiman experience numbers above the local player in isometric view.");
            // The converted value is set explicitly, so the result does not depend on how the bool
            // binding reads the stored text.
            entry.Value = enabled;
            return entry;
        }
        finally
        {
            config.SaveOnConfigSet = saveOnConfigSet;
            // Saves once with the final bool entry, and only if auto-save was on before.
            if (saveOnConfigSet) config.Save();
        }
    }

    /// <summary>
    /// The local function captures both entry and fallback, so each subscribed handler repairs its
    /// own entry.
    /// </summary>
    private static void KeepFinite(ConfigEntry<float> entry, float fallback)
    {
        void Recover()
        {
            if (float.IsNaN(entry.Value) || float.IsInfinity(entry.Value)) entry.Value = fallback;
        }
        Recover();
        // Setting the fallback inside the handler raises SettingChanged again. That second call
        // finds a finite value and stops, provided the fallback is finite.
        entry.SettingChanged += (_, _) => Recover();
    }
}
