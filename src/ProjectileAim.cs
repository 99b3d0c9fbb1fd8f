/*
 * Works out how a ranged shot should be aimed and spread. It reads private Attack fields through
 * Harmony field references. Parameters picks the projectile prefab and launch speed from the
 * ammo's attack when that attack carries a projectile, and from the weapon's attack otherwise.
 * Direction feeds that speed and the projectile's gravity and drag to BallisticAim, aiming at the
 * mouse point. Accuracy removes spread only for the local player's ranged weapon while the
 * isometric camera is active and gameplay input is allowed.
 */
using System.Numerics;
using HarmonyLib;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace IsometricView;

internal static class ProjectileAim
{
    /// <summary>
    /// The fields are looked up by name, so each ref reads and writes that private field on
    /// whichever Attack it is given.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Attack, float> Draw =
        AccessTools.FieldRefAccess<Attack, float>("m_attackDrawPercentage");

    internal static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Ammo =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    /// <summary>
    /// Ammo velocities are added to the attack's, never substituted: attack velocities 10/2 plus
    /// ammo 20/3 give maxSpeed 30 and minSpeed 5, and a curved draw of 0.5 then gives 17.5.
    /// </summary>
    internal static void Parameters(Player player,Attack attack, ItemDrop.ItemData ammo,float draw,out Projectile projectile, out float speed)
    {
        var ammoAttack = ammo?.m_shared?.m_attack;
        bool useAmmo = ammoAttack != null &&
                       ammoAttack.m_attackProjectile != null,
             bowDraw = attack.m_bowDraw;

        GameObject projectilePrefab = useAmmo
            ? ammoAttack.m_attackProjectile
            : attack.m_attackProjectile;

        // The Unity bool test makes projectile null when there is no prefab, and Direction then
        // aims in a straight line.
        projectile = projectilePrefab
            ? projectilePrefab.GetComponent<Projectile>()
            : null;

        float maxSpeed = attack.m_projectileVel +
                         (useAmmo ? ammoAttack.m_projectileVel : 0f),
              minSpeed = attack.m_projectileVelMin +
                         (useAmmo
                             ? ammoAttack.m_projectileVelMin
                             : 0f);

        AnimationCurve curve =
            useAmmo
                ? ammoAttack.m_drawVelocityCurve
                : attack.m_drawVelocityCurve;

        // Without a curve the raw draw fraction is used, so speed grows linearly with draw.
        float curved = curve?.Evaluate(draw) ?? draw;

        // Attacks that are not bow draws always launch at maxSpeed, whatever the draw.
        speed = bowDraw
            ? Mathf.Lerp(minSpeed, maxSpeed, curved)
            : maxSpeed;
    }

    internal static Vector3 Direction(
        Camera camera,
        Player player,
        Vector3 spawn,
        Projectile projectile,
        float speed)
    {
        // The target is relative to the spawn point, which is the frame the ballistic solver works
        // in.
        Vector3 target = MouseAimController.Point(camera, player) - spawn;
        if (projectile && BallisticAim.Solve(target.ToNumerics(),
                speed,
                projectile.m_gravity,
                projectile.m_drag,
                Time.fixedDeltaTime,
                out System.Numerics.Vector3 ballistic))
            return ballistic.ToUnity();

        // A target within 0.001 units of the spawn cannot be normalized, so the shot falls back to
        // the camera's forward axis.
        return target.sqrMagnitude > 0.000001f
            ? target.normalized
            : camera.transform.forward;
    }

    /// <summary>
    /// Called by the FireProjectileBurst transpiler with the spread it is about to use. The local
    /// player's bow or crossbow shot under isometric control flies exactly along the solved aim,
    /// so it gets no spread; every other shot keeps the game's spread.
    /// </summary>
    internal static float Accuracy(float spread, Attack attack)
    {
        Plugin plugin = Plugin.Instance;
        if (plugin == null || attack == null) return spread;
        try
        {
            // Owners that are not players become null here.
            Player player = Owner(attack) as Player;
            return plugin.Guard.IsLocal(player) && plugin.Guard.IsGameplayInputAllowed() && plugin.CameraController.Active
                && plugin.CameraController.Camera && MouseAimController.IsRanged(Weapon(attack)) ? 0f : spread;
        }
        catch (System.Exception exception) { plugin.Fail(exception); return spread; }
    }
}
