/*
 * Starts the plugin from config text holding non-finite numbers and old ExperienceAbovePlayer
 * values. It reads back the written settings file and checks each private IsometricConfig entry:
 * it must appear with its range description on the line above it, and a float entry must be finite
 * and already within its range. The second test covers migration of the old text, where boolean
 * text keeps its value and anything else becomes true.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace IsometricView.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsFileHoldsEveryEntryWithItsRangeAndRecoversBadValues()
    {
        using Host host = new(configText: "[Camera]\nCameraDistance = NaN\nFov = Infinity\n[Compability PoV]\nExperienceAbovePlayer = Disabled\n");
        IsometricConfig settings = host.Plugin.Settings;
        // Assigning negative infinity after load checks that values set at runtime are corrected
        // too, not just values parsed from the file.
        settings.CameraPitch.Value = float.NegativeInfinity;
        string file = File.ReadAllText(host.ConfigPath);
        foreach (FieldInfo field in typeof(IsometricConfig).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            ConfigEntryBase entry = (ConfigEntryBase)field.GetValue(settings);
            AcceptableValueBase range = entry.Description.AcceptableValues;
            string line = entry.Definition.Key + " = " + entry.GetSerializedValue();
            // An entry with a range must be preceded by its range description and a newline; one
            // without a range is matched by its key line alone.
            Assert.Contains(range == null ? line : range.ToDescriptionString() + Environment.NewLine + line, file);
            if (entry.BoxedValue is float value) Assert.True(float.IsFinite(value) && value.Equals(range.Clamp(value)), entry.Definition.Key);
        }
        // "Disabled" is not boolean text, yet ends up false.
        Assert.False(settings.ExperienceAbovePlayer.Value);
    }

    [Fact]
    public void OldExperienceTextMigratesByBooleanTextOrElseStaysOn()
    {
        // "False" parses as a boolean and is kept, while "Shown" is not boolean text and migrates
        // to true.
        foreach (var (text, expected) in new[] { ("False", "false"), ("Shown", "true") })
        {
            using Host host = new(configText: "[Compability PoV]\nExperienceAbovePlayer = " + text + "\n");
            Assert.Equal(expected == "true", host.Plugin.Settings.ExperienceAbovePlayer.Value);
            Assert.Contains("ExperienceAbovePlayer = " + expected, File.ReadAllText(host.ConfigPath));
        }
    }
}
