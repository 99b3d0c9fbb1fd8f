/*
 * Checks the view's HUD: selecting an enemy by click and mirroring its bar at the top of the
 * screen, dropping the selection out of sight, on death or on a ground click, forced bars and
 * ground rings for hostiles, a separate widget for bosses, the local nameplate with the stealth
 * bar, and fading of remote players' bars. Helpers find the created HUD objects by name and text,
 * because the tests keep no references to them.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IsometricView.Tests;

public class HudTests
{
    /// <summary>
    /// The local player is named so its nameplate text can be checked, and three frames run so the
    /// view is active.
    /// </summary>
    private static Host Scene()
    {
        Host host = new();
        host.Player.m_name = "Ragnar";
        host.Frames(3);
        return host;
    }

    /// <summary>
    /// The body gets the same capsule as the host's player and takes its object name as its
    /// character name, so widgets can be found by that text.
    /// </summary>
    private static T Body<T>(string name, Vector3 position) where T : Character
    {
        GameObject item = new GameObject(name, typeof(CapsuleCollider)) { layer = LayerMask.NameToLayer("character") };
        CapsuleCollider body = item.GetComponent<CapsuleCollider>();
        body.height = 1.8f; body.radius = 0.4f; body.center = new Vector3(0f, 0.9f, 0f);
        item.transform.position = position;
        T character = item.AddComponent<T>();
        character.m_name = name;
        return character;
    }

    /// <summary>
    /// This does a one-frame left click, then two frames after release so the selection can update.
    /// </summary>
    private static void Select(Host host, Vector3 world)
    {
        ZInput.pointerPosition = host.Camera.WorldToScreenPoint(world);
        ZInput.SetMouseButton(0, true);
        host.Frames();
        ZInput.SetMouseButton(0, false);
        host.Frames(2);
    }

    /// <summary>
    /// The wall is a 2×6×2 box on the Default layer. The tests place it where it leaves the target
    /// out of sight.
    /// </summary>
    private static GameObject Wall(Host host, Vector3 position) => host.Add<BoxCollider>("wall", position, "Default", new Vector3(2f, 6f, 2f)).gameObject;

    private static RectTransform Mirror() => GameObject.Find("SelectedHudMirror")?.GetComponent<RectTransform>();

    /// <summary>
    /// This returns the first hostile ring whose first point lies within 1.5 units of the given
    /// position, or null.
    /// </summary>
    private static LineRenderer Ring(Vector3 around) => Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None)
        .FirstOrDefault(line => line.name == "Isometric hostile surface ring" && Vector3.Distance(line.GetPosition(0), around) < 1.5f);

    /// <summary>
    /// This finds the view's own health widget by its Name text under a parent named
    /// IsometricHealth, and returns null if there is none.
    /// </summary>
    private static GameObject Widget(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
        .FirstOrDefault(text => text.name == "Name" && text.text == name && text.transform.parent.name == "IsometricHealth")?.transform.parent.gameObject;

    /// <summary>
    /// The stealth bar's centre must share the bar's x, to 2 decimals, and lie above the bar's top
    /// edge.
    /// </summary>
    private static void StealthAbove(Host host, RectTransform bar)
    {
        RectTransform stealth = (RectTransform)host.Hud.m_stealthBar.transform;
        Vector3 centre = stealth.TransformPoint(stealth.rect.center);
        Assert.Equal(bar.position.x, centre.x, 2);
        Assert.True(centre.y > bar.TransformPoint(bar.rect.max).y);
    }

    [Fact]
    public void ClickOnEnemySelectsItAndMirrorsItsBarAtTop()
    {
        using Host host = Scene();
        Character wolf = Body<Character>("Wolf", new Vector3(4f, 0f, 0f));
        host.Frames(2);
        Assert.Null(Mirror());
        Select(host, wolf.GetCenterPoint());
        RectTransform mirror = Mirror();
        Assert.NotNull(mirror);
        Assert.Equal("IsometricHud", mirror.parent.name);
        Assert.Equal(new Vector2(0.5f, 1f), mirror.anchorMin);
        Transform bar = EnemyPresentation.NativeBar(wolf).transform;
        Assert.Equal(((RectTransform)bar).rect.size, mirror.sizeDelta);
        // The mirror is sized like the native bar and copies its children one for one.
        Assert.Equal(bar.childCount, mirror.GetChild(0).childCount);
    }

    /// <summary>
    /// Following the steps: the selection survives 30 frames in sight, clears when the wall
    /// appears, returns on a new click after the wall is gone, clears on a click at empty ground,
    /// and clears again two frames after the re-selected wolf's health drops to zero.
    /// </summary>
    [Fact]
    public void TargetKeptInSightAndDroppedOutOfSightDeadOrOnGroundClick()
    {
        using Host host = Scene();
        Character wolf = Body<Character>("Wolf", new Vector3(6f, 0f, -6f));
        host.Frames(2);
        Select(host, wolf.GetCenterPoint());
        host.Frames(30);
        Assert.NotNull(Mirror());
        GameObject wall = Wall(host, new Vector3(4.5f, 3f, -7.5f));
        host.Frames(2);
        Assert.Null(Mirror());
        Object.DestroyImmediate(wall);
        Select(host, wolf.GetCenterPoint());
        Assert.NotNull(Mirror());
        Select(host, new Vector3(-3f, 0f, 3f));
        Assert.Null(Mirror());
        Select(host, wolf.GetCenterPoint());
        wolf.SetHealth(0f);
        host.Frames(2);
        Assert.Null(Mirror());
    }

    [Fact]
    public void VisibleHostilesGetForcedBarsAndGroundRings()
    {
        using Host host = Scene();
        Character wolf = Body<Character>("Wolf", new Vector3(8.5f, 0f, -8.5f));
        host.Frames(3);
        GameObject bar = EnemyPresentation.NativeBar(wolf);
        Assert.True(bar && bar.activeInHierarchy);
        Assert.True(Ring(wolf.transform.position).enabled);
        // An ordinary hostile keeps its native bar, forced visible, and gets no widget of the
        // view's own.
        Assert.Null(Widget("Wolf"));
        host.Plugin.Settings.EnemyGroundRings.Value = false;
        host.Frames(2);
        Assert.False(Ring(wolf.transform.position).enabled);
    }

    [Fact]
    public void BossGetsOwnWidgetAndItsNativeBarFadesOutOfSight()
    {
        using Host host = Scene();
        Character troll = Body<Character>("Troll", new Vector3(6f, 0f, -6f));
        troll.m_boss = true;
        host.Frames(3);
        GameObject widget = Widget("Troll");
        Assert.True(widget && widget.activeSelf);
        // The widget shows current and maximum health as "10 / 10".
        Assert.Equal("10 / 10", widget.transform.Find("HealthValue").GetComponent<TMP_Text>().text);
        GameObject bar = EnemyPresentation.NativeBar(troll);
        Assert.True(bar.activeInHierarchy);
        // A missing CanvasGroup counts as fully visible, since the group is only needed once the
        // bar is faded.
        Assert.True(bar.GetComponent<CanvasGroup>() == null || bar.GetComponent<CanvasGroup>().alpha == 1f);
        Wall(host, new Vector3(4.5f, 3f, -7.5f));
        host.Frames(2);
        Assert.Equal(0f, bar.GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void LocalNameplateSitsAboveHeadWithStealthBesideAndGroundRing()
    {
        using Host host = Scene();
        RectTransform bar = (RectTransform)EnemyPresentation.NativeBar(host.Player).transform;
        // The bar must sit exactly on the scaled screen point 0.55 units above the head.
        Vector3 head = Utils.WorldToScreenPointScaled(host.Camera, host.Player.GetHeadPoint() + Vector3.up * 0.55f);
        Assert.True(bar.gameObject.activeInHierarchy);
        Assert.Equal(new Vector2(head.x, head.y), (Vector2)bar.position);
        Assert.Equal("Ragnar", EnemyPresentation.NativeName(host.Player).GetComponent<TMP_Text>().text);
        StealthAbove(host, bar);
        Assert.True(Ring(host.Player.transform.position).enabled);
    }

    [Fact]
    public void PlayerBarSettingsHideTheirParts()
    {
        using Host host = Scene();
        GameObject bar = EnemyPresentation.NativeBar(host.Player), name = EnemyPresentation.NativeName(host.Player);
        host.Plugin.Settings.PlayerHealthBar.Value = false;
        host.Frames(2);
        // Turning the health bar off disables its images but leaves the name text shown. Turning
        // the name off deactivates the name object instead.
        Assert.All(bar.GetComponentsInChildren<Image>(true), image => Assert.False(image.enabled));
        Assert.True(name.activeInHierarchy && name.GetComponent<TMP_Text>().enabled);
        host.Plugin.Settings.PlayerHealthBar.Value = true;
        host.Plugin.Settings.PlayerName.Value = false;
        host.Frames(2);
        Assert.All(bar.GetComponentsInChildren<Image>(true), image => Assert.True(image.enabled));
        Assert.False(name.activeSelf);
    }

    [Fact]
    public void RemotePlayerBarsFadeWithDistance()
    {
        using Host host = Scene();
        Player near = Body<Player>("Near", new Vector3(3f, 0f, -3f));
        Player far = Body<Player>("Far", new Vector3(9.9f, 0f, -9.9f));
        host.Frames(3);
        CanvasGroup group = EnemyPresentation.NativeBar(near).GetComponent<CanvasGroup>();
        Assert.True(group == null || group.alpha == 1f);
        // The near player is about 4.2 units from the player at the origin and stays opaque. The
        // far one, at about 14, is expected at alpha 0.8.
        Assert.Equal(0.8f, EnemyPresentation.NativeBar(far).GetComponent<CanvasGroup>().alpha, 2);
    }

    /// <summary>
    /// Once the game's EnemyHud is destroyed there is no native bar, so the view's own widget must
    /// carry the nameplate 0.55 above the head top, with the stealth bar above it.
    /// </summary>
    [Fact]
    public void WithoutNativeBarFallbackWidgetCarriesNameplateAndStealth()
    {
        using Host host = Scene();
        Object.DestroyImmediate(host.EnemyHud.gameObject);
        host.Frames(2);
        GameObject widget = Widget("Ragnar");
        Assert.True(widget && widget.activeInHierarchy);
        RectTransform root = (RectTransform)widget.transform;
        Vector3 top = host.Camera.WorldToViewportPoint(host.Player.GetTopPoint() + Vector3.up * 0.55f);
        Assert.Equal(new Vector2(top.x, top.y), root.anchorMin);
        StealthAbove(host, root);
    }
}
