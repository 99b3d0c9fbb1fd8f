/*
 * Tests how the plug-in changes attacks in the isometric view. Each test starts a Host, gives the
 * player a weapon made by Weapon, puts the pointer over a world point through Aim, and presses and
 * releases the left mouse button over a number of frames. It then finds the fired Projectile by
 * its owner and checks its direction and fall, the spread on other shots, the bow draw and its
 * trajectory line, and the HUD parts hidden or moved while the view is on.
 */
using System;
using UnityEngine;
using Xunit;

namespace IsometricView.Tests;

public class AimTests
{
    private const float Gravity = 20f;

    private static Host Start()
    {
        Host host = new();
        host.Frames(3);
        return host;
    }

    /// <summary>
    /// Builds an item whose attack fires a projectile with gravity 20 and both speeds set to 30;
    /// bow draw is on only for the Bows skill, so a sword attack fires at once.
    /// </summary>
    private static ItemDrop.ItemData Weapon(Skills.SkillType skill)
    {
        Projectile arrow = new GameObject("arrow").AddComponent<Projectile>();
        arrow.m_gravity = Gravity;
        ItemDrop.ItemData item = new();
        item.m_shared.m_skillType = skill;
        Attack attack = item.m_shared.m_attack;
        attack.m_bowDraw = skill == Skills.SkillType.Bows;
        attack.m_attackProjectile = arrow.gameObject;
        attack.m_projectileVel = attack.m_projectileVelMin = 30f;
        attack.m_drawDurationMin = 0.1f;
        return item;
    }

    /// <summary>
    /// Gives the first Projectile owned by the character, or null when there is none, which the
    /// release test uses to show that no arrow was fired.
    /// </summary>
    private static Projectile Shot(Character owner) => Array.Find(UnityEngine.Object.FindObjectsOfType<Projectile>(), shot => shot.m_owner == owner);

    private static Vector3 Flat(Vector3 value) => new Vector3(value.x, 0f, value.z);

    /// <summary>
    /// Moves the pointer to the target's screen point through the current camera and returns the
    /// target, so the test keeps the world point it aimed at.
    /// </summary>
    private static Vector3 Aim(Host host, Vector3 target)
    {
        ZInput.pointerPosition = host.Camera.WorldToScreenPoint(target);
        return target;
    }

    [Fact]
    public void BowShotFliesBallisticallyToTheCursorWithoutSpread()
    {
        using Host host = Start();
        host.Player.m_rightItem = Weapon(Skills.SkillType.Bows);
        Vector3 target = Aim(host, new Vector3(6f, 0f, 2f));
        ZInput.SetMouseButton(0, true);
        host.Frames(12);
        ZInput.SetMouseButton(0, false);
        host.Frames();
        Projectile shot = Shot(host.Player);
        Vector3 start = shot.transform.position, velocity = shot.m_vel;
        // Only horizontal directions are compared, since the vertical speed is set by the arc;
        // they must agree within 0.2 degrees, so no spread was added.
        Assert.True(Vector3.Angle(Flat(target - start), Flat(velocity)) < 0.2f);
        // Flight stepped as the game's fixed update does: gravity, then position.
        float time = Flat(target - start).magnitude / Flat(velocity).magnitude;
        // With gravity applied before each move, n steps of dt drop the arrow by g·dt²·n(n+1)/2,
        // which with t = n·dt is g·t·(t + dt)/2; the height at the target's horizontal distance
        // must match target.y to one decimal place.
        Assert.Equal(target.y, start.y + velocity.y * time - Gravity * time * (time + Time.fixedDeltaTime) / 2f, 1);
    }

    [Fact]
    public void SpreadStaysForMeleeShotsAndOtherCharacters()
    {
        using Host host = Start();
        // A fixed seed makes the random spread the same on every run, so the 0.5 degree checks
        // below give the same result each time.
        UnityEngine.Random.InitState(1);
        host.Player.m_rightItem = Weapon(Skills.SkillType.Swords);
        Aim(host, new Vector3(6f, 0f, 2f));
        ZInput.SetMouseButton(0, true);
        host.Frames();
        // A sword attack still leaves the look direction with spread, more than 0.5 degrees off
        // it.
        Assert.True(Vector3.Angle(host.Player.GetLookDir(), Shot(host.Player).m_vel) > 0.5f);
        // Another character's bow shot also keeps its spread, so only the player's ranged shots
        // lose it.
        Humanoid archer = host.Add<Humanoid>("archer", new Vector3(-4f, 0f, 3f), "character");
        archer.StartAttack(Weapon(Skills.SkillType.Bows), 1f);
        Assert.True(Vector3.Angle(archer.GetLookDir(), Shot(archer).m_vel) > 0.5f);
    }

    [Fact]
    public void BowDrawWaitsForReleaseAfterControlReturnsAndPreviewsThePath()
    {
        using Host host = Start();
        host.Player.m_rightItem = Weapon(Skills.SkillType.Bows);
        Vector3 target = Aim(host, new Vector3(-3f, 0f, 7f));
        ZInput.SetMouseButton(0, true);
        host.Frames(3);
        // The preview is found by its object name; its last point must lie within 0.2 of the aimed
        // point.
        LineRenderer line = GameObject.Find("IsometricView trajectory").GetComponent<LineRenderer>();
        Assert.True(line.enabled);
        Assert.True(Vector3.Distance(target, line.GetPosition(line.positionCount - 1)) < 0.2f);
        // Opening the inventory for two frames takes control away mid-draw; with the button still
        // held after it closes the draw must not resume, releasing fires nothing, and only a fresh
        // press draws again.
        host.Inventory.Show(null);
        host.Frames(2);
        host.Inventory.Hide();
        host.Frames(4);
        Assert.False(host.Player.IsDrawingBow());
        ZInput.SetMouseButton(0, false);
        host.Frames();
        Assert.Null(Shot(host.Player));
        ZInput.SetMouseButton(0, true);
        host.Frames(2);
        Assert.True(host.Player.IsDrawingBow());
    }

    [Fact]
    public void HudHidesCrosshairHoverNameAndKeyHintsAndPinsTheBowChargeUntilTheViewStops()
    {
        using Host host = Start();
        Hud hud = host.Hud;
        RectTransform charge = hud.m_crosshairBow.rectTransform;
        Vector3 home = charge.localPosition;
        host.Player.m_rightItem = Weapon(Skills.SkillType.Bows);
        // A pointer far from the screen centre shows that the bow charge is moved onto the cursor
        // rather than left at its home position.
        ZInput.pointerPosition = new Vector3(1500f, 300f, 0f);
        ZInput.SetMouseButton(0, true);
        host.Frames(2);
        Assert.False(hud.m_crosshair.enabled);
        Assert.False(hud.m_hoverName.enabled);
        Assert.Equal(0f, host.KeyHints.m_combatHints.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(new Vector2(1500f, 300f), (Vector2)charge.position);
        host.Tap(KeyCode.F8);
        host.Frames();
        Assert.True(hud.m_crosshair.enabled);
        Assert.True(hud.m_hoverName.enabled);
        // After the toggle the hints' CanvasGroup must be gone entirely, not just shown again, and
        // the charge must be back where it started.
        Assert.False(host.KeyHints.m_combatHints.GetComponent<CanvasGroup>());
        Assert.Equal(home, charge.localPosition);
    }
}
