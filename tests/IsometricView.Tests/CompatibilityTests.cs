/*
 * Checks that the isometric view works alongside other game systems and plug-ins: grass patches
 * and floating damage numbers, a chest-filter icon, experience numbers, nameplates, windows that
 * block the cursor, and reports of other Harmony patches on the camera update. Each test builds a
 * fresh Host, sometimes loading further plug-in types through the chainloader after the view's
 * own, then steps frames and reads component state and the captured log. Many tests also assert
 * that nothing at Warning or worse was logged. A compatibility path that only gets through by
 * logging an error therefore still fails.
 */
using System;
using System.Linq;
using System.Reflection;
using Almanac;
using Almanac.UI;
using AllyHud;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using PoV;
using TMPro;
using UnityEngine;
using VanillaChestItemCategory;
using Xunit;

namespace IsometricView.Tests;

public class CompatibilityTests
{
    /// <summary>
    /// At a 30-unit camera distance the camera ends up farther from the player than the damage
    /// text's own range. A hit at the player must still produce one text, so the range has to be
    /// measured from the player. Grass must also exist under all four screen corners and be drawn
    /// in full.
    /// </summary>
    [Fact]
    public void GrassReachesTheCameraFootprintAndDamageNumbersRangeFromThePlayer()
    {
        using Host host = new();
        ClutterSystem clutter = new GameObject("clutter").AddComponent<ClutterSystem>();
        DamageText damage = new GameObject("damage").AddComponent<DamageText>();
        host.Plugin.Settings.CameraDistance.Value = 30f;
        host.Frames(3);
        // This precondition is needed because otherwise the test would pass even if the range were
        // still measured from the camera.
        Assert.True(Vector3.Distance(host.Camera.transform.position, host.Player.transform.position) > damage.m_maxTextDistance);
        damage.RPC_DamageText(0L, host.Player.transform.position, 12f);
        Assert.Single(damage.m_worldTexts);
        foreach (float x in new[] { 0f, 1f })
            foreach (float y in new[] { 0f, 1f })
            {
                // Each viewport corner's ray is cut at ground height zero with t = -origin.y /
                // direction.y, so an origin 20 up with direction.y -0.5 gives t 40. The hit point
                // is then floored into a 10-unit patch cell, so x 23.4, z -3 becomes key (2, -1).
                Ray ray = host.Camera.ViewportPointToRay(new Vector3(x, y));
                Vector3 ground = ray.GetPoint(-ray.origin.y / ray.direction.y);
                Assert.True(clutter.m_patches.ContainsKey((Mathf.FloorToInt(ground.x / 10f), Mathf.FloorToInt(ground.z / 10f))));
            }
        // A draw count below the instance count here would mean some instances in that patch were
        // left undrawn.
        Assert.All(clutter.m_patches.Values, patch => Assert.Equal(patch.m_instanceCount, patch.m_drawCount));
    }

    /// <summary>
    /// With the view toggled off by F8, both systems go back to camera-based behaviour. A hit 28
    /// units past the player, on the side away from the camera, is dropped, and at least one patch
    /// draws fewer instances than it holds.
    /// </summary>
    [Fact]
    public void GrassAndDamageNumbersFollowTheGameCameraWhileTheViewIsOff()
    {
        using Host host = new();
        ClutterSystem clutter = new GameObject("clutter").AddComponent<ClutterSystem>();
        DamageText damage = new GameObject("damage").AddComponent<DamageText>();
        host.Tap(KeyCode.F8);
        host.Frames(2);
        // The away vector points from the camera through the player and is flattened so the hit
        // stays at the player's height.
        Vector3 player = host.Player.transform.position, away = player - host.Camera.transform.position;
        away.y = 0f;
        damage.RPC_DamageText(0L, player + away.normalized * 28f, 12f);
        Assert.Empty(damage.m_worldTexts);
        Assert.Contains(clutter.m_patches.Values, patch => patch.m_drawCount < patch.m_instanceCount);
    }

    [Fact]
    public void ChestFilterIconFollowsTheCursorLabel()
    {
        using Host host = Scene(typeof(VanillaChestItemCategoryPlugin));
        // The icon is created under the Hud before any frame runs, so the loaded plug-in has an
        // icon to place.
        HudHoverFilterIcon.Icon = Hud.Element<RectTransform>("icon", host.Hud.transform);
        // Beyond the game's interact distance, so only the cursor label names the chest.
        Container chest = host.Add<Container>("chest", new Vector3(5f, 0.5f, 5f), "piece");
        host.Frames(3);
        // The pointer goes on the chest's screen point, so the game's own hover stays null while
        // the view's cursor label picks the chest up.
        ZInput.pointerPosition = host.Camera.WorldToScreenPoint(chest.transform.position);
        host.Frames(2);
        Assert.Null(host.Player.GetHoverObject());
        TextMeshProUGUI label = host.Plugin.Interactions.DisplayedLabel;
        Assert.NotNull(label);
        Assert.Same(label, HudHoverFilterIcon.Label);
        Assert.Same(chest.gameObject, HudHoverFilterIcon.Target);
        Assert.True(HudHoverFilterIcon.Icon.gameObject.activeSelf);
        Assert.Equal(label.transform.position, HudHoverFilterIcon.Icon.position);
        Assert.DoesNotContain(host.Log, line => line.Level <= LogLevel.Warning);
    }

    /// <summary>
    /// The numbers must sit at the head's viewport x, to 3 decimals, and above the head, but only
    /// while the view is active and the setting is on. Turning either off must put the anchor back
    /// to Home.
    /// </summary>
    [Fact]
    public void ExperienceNumbersSitAboveThePlayerOnlyWhileTheViewIsActiveAndTheSettingIsOn()
    {
        using Host host = new(otherPlugins: typeof(PoVPlugin));
        ExperienceNumbers numbers = new GameObject("xp").AddComponent<ExperienceNumbers>();
        numbers.Numbers = Hud.Element<RectTransform>("numbers", host.Hud.transform);
        host.Frames(3);
        Vector3 head = host.Camera.WorldToViewportPoint(host.Player.GetTopPoint());
        Assert.Equal(head.x, numbers.Numbers.anchorMin.x, 3);
        Assert.True(numbers.Numbers.anchorMin.y > head.y);
        host.Plugin.Settings.ExperienceAbovePlayer.Value = false;
        host.Frames();
        Assert.Equal(numbers.Home, numbers.Numbers.anchorMin);
        host.Plugin.Settings.ExperienceAbovePlayer.Value = true;
        host.Tap(KeyCode.F8);
        // No frame runs after Tap, so the anchor has to be restored within the frame that toggles
        // the view off.
        Assert.Equal(numbers.Home, numbers.Numbers.anchorMin);
        Assert.DoesNotContain(host.Log, line => line.Level <= LogLevel.Warning);
    }

    /// <summary>
    /// Another plug-in's nameplate is hidden for the local player while the view draws its own name
    /// or health bar, but stays shown for any other player.
    /// </summary>
    [Fact]
    public void WiresNameplateLeavesTheLocalPlayerWhileTheViewDrawsOne()
    {
        using Host host = new(otherPlugins: typeof(AllyHudPlugin));
        Player other = new GameObject("Other").AddComponent<Player>();
        host.Frames(3);
        Assert.False(Nameplates.IsShown(host.Player));
        Assert.True(Nameplates.IsShown(other));
        // The chained assignment turns off both the name and the health bar. No frame follows, so
        // IsShown must reflect the settings as soon as it is called.
        host.Plugin.Settings.PlayerName.Value = host.Plugin.Settings.PlayerHealthBar.Value = false;
        Assert.True(Nameplates.IsShown(host.Player));
        Assert.DoesNotContain(host.Log, line => line.Level <= LogLevel.Warning);
    }

    [Fact]
    public void ConfigurationManagerAndAlmanacWindowsBlockCursorInput()
    {
        using Host host = Scene(typeof(ConfigurationManager.ConfigurationManager), typeof(AlmanacPlugin));
        // The manager instance is looked up by its GUID in the chainloader's table of loaded
        // plug-ins.
        var manager = (ConfigurationManager.ConfigurationManager)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
        Action<bool>[] windows = { open => manager.DisplayingWindow = open, open => AlmanacPanel.Open = open,
            open => DialoguePanel.Open = open, open => NPCCustomization.Open = open };
        host.Frames(3);
        // Each window in turn must lift the Confined lock within one frame of opening, and closing
        // it must bring Confined back before the next window is checked. The finally block closes
        // every window because these open flags are static and would otherwise leak into later
        // tests.
        try
        {
            foreach (Action<bool> window in windows)
            {
                Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
                window(true);
                host.Frames();
                Assert.NotEqual(CursorLockMode.Confined, Cursor.lockState);
                window(false);
                host.Frames();
            }
        }
        finally { foreach (Action<bool> window in windows) window(false); }
    }

    /// <summary>
    /// A hook from a recognised ID, applied before the host loads, is logged once at Info as
    /// compatible. An unknown hook added after Awake is only found by the periodic re-check and is
    /// warned about once. Neither message may repeat on later re-checks.
    /// </summary>
    [Fact]
    public void OverlappingPatchesAreReportedOnceEach()
    {
        Harmony known = new("fenlaren.valheim.enemyhudrework"), unknown = new("test.overlap");
        MethodInfo target = AccessTools.Method(typeof(GameCamera), "UpdateCamera");
        HarmonyMethod noop = new(typeof(CompatibilityTests), nameof(Noop));
        // Both patches are removed in finally because Harmony patches are process-wide and would
        // reach every later test.
        try
        {
            known.Patch(target, prefix: noop);
            using Host host = new();
            Assert.Equal(1, Count(host, LogLevel.Info, "Compatible camera hook: fenlaren.valheim.enemyhudrework"));
            // Patched after Awake, so only the 5-second re-check can find it.
            unknown.Patch(target, prefix: noop);
            // Four frames of 3 s advance 12 s, passing the 5-second re-check more than once, so a
            // repeated report would show up in the counts.
            host.Frames(4, 3f);
            Assert.Equal(1, Count(host, LogLevel.Info, "Compatible camera hook"));
            Assert.Equal(1, Count(host, LogLevel.Warning, "GameCamera.UpdateCamera is also patched by test.overlap"));
            // Matching on the bare word catches any second warning about the overlap, however it
            // is worded.
            Assert.Equal(1, Count(host, LogLevel.Warning, "overlap"));
        }
        finally { known.UnpatchAll(known.Id); unknown.UnpatchAll(unknown.Id); }
    }

    private static Host Scene(params Type[] otherPlugins) => new(otherPlugins: otherPlugins);

    /// <summary>
    /// The text is matched as a substring and the level must match exactly.
    /// </summary>
    private static int Count(Host host, LogLevel level, string text) => host.Log.Count(line => line.Level == level && line.Text.Contains(text));

    /// <summary>
    /// This is an empty void prefix, so the patched method still runs normally.
    /// </summary>
    private static void Noop() { }
}
