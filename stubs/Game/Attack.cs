// Stand-in for the game's Attack: a weapon's attack settings and, once started, the shot it fires from its character.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public bool m_bowDraw;
    /// <summary>
    /// Seconds of drawing for a full draw.
    /// </summary>
    public float m_drawDurationMin;
    public string m_drawAnimationState = "";
    public AnimationCurve m_drawVelocityCurve;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    /// <summary>
    /// Spread in degrees at full draw, and with no draw.
    /// </summary>
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public float m_launchAngle;
    public string m_attackOriginJoint = "";
    public float m_attackHeight = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackOffset;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// Binds the attack to its character, weapon, ammo and draw, and fires it when it shoots
    /// projectiles.
    /// </summary>
    public void Start(Humanoid character, ItemDrop.ItemData weapon, float drawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_ammoItem = character.GetAmmoItem();
        m_attackDrawPercentage = drawPercentage;
        if (m_attackProjectile || m_ammoItem?.m_shared?.m_attack?.m_attackProjectile) FireProjectileBurst();
    }

    private Transform GetAttackOrigin()
    {
        Transform joint = !string.IsNullOrEmpty(m_attackOriginJoint) && m_character.GetVisual()
            ? Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint) : null;
        return joint ? joint : m_character.transform;
    }

    /// <summary>
    /// The spawn point is the attack origin moved by the attack's height, range and side offset in
    /// the character's frame; the aim is the character's look direction.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform body = m_character.transform;
        spawnPoint = GetAttackOrigin().position + body.up * m_attackHeight + body.forward * m_attackRange + body.right * m_attackOffset;
        aimDir = m_character.GetLookDir();
    }

    /// <summary>
    /// Ammo with its own projectile replaces the prefab and adds its velocities. A bow's draw
    /// narrows the spread from m_projectileAccuracyMin to m_projectileAccuracy and raises the
    /// speed along the draw curve. Each projectile turns by a random yaw and tilt within the
    /// spread.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        // The spread must stay the fifth local (index 4): the aiming patch looks for its loads.
        ItemDrop.ItemData ammo = m_ammoItem;
        GameObject prefab = m_attackProjectile;
        float speed = m_projectileVel;
        float speedMin = m_projectileVelMin;
        float spread = m_projectileAccuracy;
        float spreadMin = m_projectileAccuracyMin;
        AnimationCurve curve = m_drawVelocityCurve;
        Attack ammoAttack = ammo?.m_shared?.m_attack;
        if (ammoAttack != null && ammoAttack.m_attackProjectile)
        {
            prefab = ammoAttack.m_attackProjectile;
            speed += ammoAttack.m_projectileVel;
            speedMin += ammoAttack.m_projectileVelMin;
            curve = ammoAttack.m_drawVelocityCurve;
        }
        if (m_bowDraw)
        {
            spread = Mathf.Lerp(spreadMin, spread, m_attackDrawPercentage);
            speed = Mathf.Lerp(speedMin, speed, curve != null ? curve.Evaluate(m_attackDrawPercentage) : m_attackDrawPercentage);
        }
        if (!prefab) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        for (int i = 0; i < m_projectiles; i++)
        {
            float yaw = spread > 0f ? UnityEngine.Random.Range(-spread, spread) : 0f;
            float tilt = spread > 0f ? UnityEngine.Random.Range(-spread, spread) : 0f;
            Vector3 direction = Quaternion.AngleAxis(yaw, Vector3.up) * (Quaternion.AngleAxis(tilt, Vector3.Cross(aimDir, Vector3.up)) * aimDir);
            GameObject shot = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(direction));
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile) projectile.Setup(m_character, direction * speed);
        }
    }
}

/// <summary>
/// Stand-in for the game's Projectile: its flight settings and the velocity it was launched with.
/// </summary>
public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public Character m_owner;
    public Vector3 m_vel;

    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }
}
