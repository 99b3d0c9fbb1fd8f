/*
 * Draws a predicted arrow path while the local player draws a bow. Update reads the weapon and
 * ammo and asks ProjectileAim for the projectile, launch strength and aim direction. It then steps
 * the flight with CameraMath.StepProjectile at the physics timestep, tracing each segment against
 * colliders until something is hit or the point buffer is full. The resulting polyline goes into a
 * lazily created LineRenderer tinted like the bow crosshair. Hide only disables the line, while
 * Dispose destroys the line object and material and forgets the cached player, weapon and origin
 * transform.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace IsometricView;

internal sealed class BowTrajectoryPreview
{
    private const int Capacity = 512;
    private const float LineWidth = 0.035f;
    /// <summary>
    /// Layers a simulated segment can stop on; trigger colliders are excluded separately in Trace.
    /// </summary>
    private static readonly int HitMask = LayerMask.GetMask(
        "Default",
        "static_solid",
        "Default_small",
        "piece",
        "terrain",
        "character",
        "character_net",
        "character_ghost",
        "hitbox",
        "vehicle",
        "viewblock");
    /// <summary>
    /// Shared result buffer for the non-allocating casts in Trace, reused for every segment so no
    /// arrays are allocated per step.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[64];
    /// <summary>
    /// Polyline buffer. Index 0 holds the launch point, so at most Capacity - 1 simulated steps are
    /// stored.
    /// </summary>
    private readonly Vector3[] points = new Vector3[Capacity];
    private LineRenderer line;
    private Material material;
    private Player lastPlayer;
    private ItemDrop.ItemData lastWeapon;
    private Transform origin;

    internal void Update(Camera camera, Player player)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        // Only attacks flagged as bow draws get a preview. A missing link anywhere in the weapon,
        // shared data and attack chain hides the line.
        if (!player.IsDrawingBow() || weapon?.m_shared?.m_attack == null
            || !weapon.m_shared.m_attack.m_bowDraw)
        {
            Hide();
            return;
        }
        Attack attack = weapon.m_shared.m_attack;
        ItemDrop.ItemData ammo = player.GetAmmoItem();
        ProjectileAim.Parameters(
            player,
            attack,
            ammo,
            player.GetAttackDrawPercentage(),
            out Projectile projectile,
            out float strength);
        if (!projectile)
        {
            Hide();
            return;
        }
        // The joint lookup walks the visual hierarchy, so it is redone only when the player or
        // weapon changes or the cached transform has been destroyed.
        if (lastPlayer != player || lastWeapon != weapon || !origin)
        {
            lastPlayer = player;
            lastWeapon = weapon;
            // With no joint name or no visual model, the player's root transform is used as the
            // origin.
            origin = string.IsNullOrEmpty(attack.m_attackOriginJoint)
                || !player.GetVisual()
                ? player.transform
                : Utils.FindChild(
                    player.GetVisual().transform,
                    attack.m_attackOriginJoint);
        }
        // FindChild can fail to find the named joint, which leaves origin null.
        if (!origin)
        {
            Hide();
            return;
        }
        Transform t = player.transform;
        // The launch point applies the attack's offsets in the player's local frame: height along
        // up, range along forward and offset along right.
        Vector3 from = origin.position + t.up * attack.m_attackHeight
            + t.forward * attack.m_attackRange + t.right * attack.m_attackOffset;
        Vector3 direction = ProjectileAim.Direction(
            camera,
            player,
            from,
            projectile,
            strength);
        // The flight is simulated in System.Numerics vectors for CameraMath. Each step is
        // converted back to Unity vectors for the physics casts.
        System.Numerics.Vector3 position = CameraRelativeMovement.ToNumerics(from);
        System.Numerics.Vector3 velocity = CameraRelativeMovement.ToNumerics(direction * strength);
        points[0] = from;
        int count = 1;
        // The physics tick is the step size, and the 0.001 s floor prevents a zero step. For
        // example, a 0.02 s tick gives at most 511 steps, about 10.2 s of flight.
        float step = Mathf.Max(0.001f, Time.fixedDeltaTime);
        for (int i = 1; i < Capacity; i++)
        {
            Vector3 before = CameraRelativeMovement.ToUnity(position);
            CameraMath.StepProjectile(
                ref position,
                ref velocity,
                projectile.m_gravity,
                projectile.m_drag,
                step);
            Vector3 after = CameraRelativeMovement.ToUnity(position);
            // The first segment that hits ends the path at the contact point, so the line stops at
            // the surface rather than at the next step.
            if (Trace(before, after, projectile.m_rayRadius, player, out Vector3 hit))
            {
                points[count++] = hit;
                break;
            }
            points[count++] = after;
        }
        // If the sprite shader is missing or unsupported, the computed points are dropped and
        // nothing is drawn.
        if (!EnsureLine())
            return;
        // The line copies the bow crosshair's color and falls back to white when there is no HUD
        // or crosshair image.
        Image crosshair = Hud.instance ? Hud.instance.m_crosshairBow : null;
        Color color = crosshair ? crosshair.color : Color.white;
        line.startColor = color;
        line.endColor = color;
        line.positionCount = count;
        for (int i = 0; i < count; i++)
            line.SetPosition(i, points[i]);
        line.enabled = true;
    }

    /// <summary>
    /// Casts from one simulated point to the next and reports the nearest hit that is not the
    /// shooter. A positive radius sweeps a sphere of that radius; zero or less casts a plain ray.
    /// Hits with no collider, or whose parent Character is the player, are skipped, so the path
    /// never stops on the archer's own body. Returns false with point set to the segment end when
    /// no hit qualifies.
    /// </summary>
    private bool Trace(
        Vector3 from,
        Vector3 to,
        float radius,
        Player player,
        out Vector3 point)
    {
        Vector3 delta = to - from;
        int count = radius > 0f
            ? Physics.SphereCastNonAlloc(
                from,
                radius,
                delta.normalized,
                hits,
                delta.magnitude,
                HitMask,
                QueryTriggerInteraction.Ignore)
            : Physics.RaycastNonAlloc(
                from,
                delta.normalized,
                hits,
                delta.magnitude,
                HitMask,
                QueryTriggerInteraction.Ignore);
        float best = float.PositiveInfinity;
        point = to;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            if (!hit.collider
                || hit.collider.GetComponentInParent<Character>() == player
                || hit.distance >= best)
                continue;
            best = hit.distance;
            point = hit.point;
        }
        return best < float.PositiveInfinity;
    }

    /// <summary>
    /// Builds the line object and its material once. HideAndDontSave keeps them out of the
    /// hierarchy and out of scene saves, so Dispose must destroy them explicitly. When the shader
    /// is unusable it returns false and leaves line null, so a later call tries again.
    /// </summary>
    private bool EnsureLine()
    {
        if (line)
            return true;
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader || !shader.isSupported)
            return false;
        material = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        GameObject gameObject = new("IsometricView trajectory")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        line = gameObject.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        line.useWorldSpace = true;
        line.startWidth = LineWidth;
        line.endWidth = LineWidth;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        // Starts disabled; Update enables it only after all positions are filled.
        line.enabled = false;
        return true;
    }

    internal void Hide()
    {
        if (line)
            line.enabled = false;
    }

    /// <summary>
    /// Clearing the caches makes the next Update rebuild the line and resolve the origin again.
    /// </summary>
    internal void Dispose()
    {
        if (line)
            UnityEngine.Object.Destroy(line.gameObject);
        if (material)
            UnityEngine.Object.Destroy(material);
        line = null;
        material = null;
        lastPlayer = null;
        lastWeapon = null;
        origin = null;
    }
}
