// Stand-in for the game's Character: every living creature, with health, faction, look direction, movement and ground contact.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_hideHud;
    /// <summary>
    /// Full health; the current health starts here.
    /// </summary>
    public float m_health = 10f;
    public Transform m_eye;
    public GameObject m_visual;
    public bool m_swimming;
    /// <summary>
    /// World direction the controls asked to move in; set by SetControls.
    /// </summary>
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    /// <summary>
    /// Ground contact, refreshed every frame by a short downward probe under the character.
    /// </summary>
    public Collider m_lastGroundCollider;
    public Vector3 m_lastGroundPoint;
    protected ZSyncAnimation m_zanim;
    private float m_currentHealth;

    public static List<Character> GetAllCharacters() => s_characters;

    /// <summary>
    /// Interiors (dungeons) are placed high above the world, as the game does.
    /// </summary>
    public static bool InInterior(Transform me) => me.position.y > 3000f;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_currentHealth = m_health;
        m_lookDir = transform.forward;
        if (!m_eye)
        {
            m_eye = new GameObject("Eye").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        }
    }

    protected virtual void Start()
    {
        if (!m_zanim) m_zanim = GetComponent<ZSyncAnimation>();
    }

    protected virtual void Update()
    {
        UpdateGroundContact();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void UpdateGroundContact()
    {
        RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 1f,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"), QueryTriggerInteraction.Ignore);
        m_lastGroundCollider = null;
        float nearest = float.PositiveInfinity;
        foreach (RaycastHit hit in hits)
        {
            if (!hit.collider || hit.collider.transform.IsChildOf(transform) || hit.distance >= nearest) continue;
            nearest = hit.distance;
            m_lastGroundCollider = hit.collider;
            m_lastGroundPoint = hit.point;
        }
    }

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public bool IsDead() => m_currentHealth <= 0f;
    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) { m_currentHealth = Mathf.Min(health, m_health); }
    public float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => m_health > 0f ? m_currentHealth / m_health : 0f;
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public GameObject GetVisual() => m_visual;
    public bool IsSwimming() => m_swimming;
    public bool InInterior() => InInterior(transform);
    public bool IsOnGround() => m_lastGroundCollider;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    /// <summary>
    /// Without a network view a character counts as owned here.
    /// </summary>
    public bool IsOwner()
    {
        ZNetView view = GetComponent<ZNetView>();
        return !view || view.IsOwner();
    }

    public ZDOID GetZDOID() => new ZDOID(0L, (uint)GetInstanceID());

    public Vector3 GetLookDir() => m_lookDir;

    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized;
    }

    /// <summary>
    /// Body measures come from the character's capsule when it has one, else from a 1.8 m tall,
    /// 0.5 m wide body standing on the transform's position.
    /// </summary>
    public Vector3 GetCenterPoint()
    {
        CapsuleCollider body = GetComponent<CapsuleCollider>();
        return body ? body.bounds.center : transform.position + Vector3.up * 0.9f;
    }

    public Vector3 GetTopPoint()
    {
        CapsuleCollider body = GetComponent<CapsuleCollider>();
        if (!body) return transform.position + Vector3.up * 1.8f;
        Bounds bounds = body.bounds;
        return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
    }

    public Vector3 GetHeadPoint() => m_eye ? m_eye.position : GetTopPoint();

    public float GetRadius()
    {
        CapsuleCollider body = GetComponent<CapsuleCollider>();
        return body ? body.radius : 0.5f;
    }
}
