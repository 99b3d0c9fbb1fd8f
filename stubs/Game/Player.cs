// Stand-in for the game's Player: the local player's per-frame input, mouse look, facing, bow draw and interaction.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_lookPitch;
    public bool m_underRoof;
    public bool m_attached;
    public bool m_sitting;
    public bool m_teleporting;
    public bool m_inCutscene;
    public bool m_inIntro;
    public bool m_inEmote;
    public bool m_riding;
    public IDoodadController m_doodadController;
    public Ship m_controlledShip;
    public float m_maxInteractDistance = 5f;
    public int m_interactMask;
    /// <summary>
    /// What the player looks at and can interact with, found each frame by FindHoverObject.
    /// </summary>
    public GameObject m_hovering;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
            "character", "character_net", "terrain", "vehicle");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>
    /// The local player reads the keyboard and mouse: W/A/S/D move, mouse buttons 0/2/1 attack,
    /// secondary attack and block, Space jumps, LeftControl crouches, LeftShift runs, E uses the
    /// hovered object (LeftShift for the alternative use). Every player is under a roof while a
    /// piece stands over it.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        m_underRoof = Physics.Raycast(GetCenterPoint(), Vector3.up, out _, float.PositiveInfinity, LayerMask.GetMask("piece", "piece_nonsolid"));
        if (m_localPlayer != this) return;
        float dt = Time.deltaTime;
        Vector3 move = Vector3.zero;
        if (ZInput.GetKey(KeyCode.W)) move.z += 1f;
        if (ZInput.GetKey(KeyCode.S)) move.z -= 1f;
        if (ZInput.GetKey(KeyCode.D)) move.x += 1f;
        if (ZInput.GetKey(KeyCode.A)) move.x -= 1f;
        SetControls(move, ZInput.GetMouseButtonDown(0), ZInput.GetMouseButton(0), ZInput.GetMouseButtonDown(2), ZInput.GetMouseButton(2),
            ZInput.GetMouseButtonDown(1), ZInput.GetMouseButton(1), ZInput.GetKeyDown(KeyCode.Space), ZInput.GetKeyDown(KeyCode.LeftControl),
            ZInput.GetKey(KeyCode.LeftShift), false, false);
        SetMouseLook(ZInput.GetMouseDelta());
        UpdateFacing();
        if (InPlaceMode())
        {
            m_hovering = null;
            UpdatePlacement();
        }
        else
        {
            FindHoverObject(out m_hovering, out _);
            if (ZInput.GetKeyDown(KeyCode.E) && m_hovering) Interact(m_hovering, false, ZInput.GetKey(KeyCode.LeftShift));
            PlayerAttackInput(dt);
        }
    }

    /// <summary>
    /// The body turns to the movement direction, or to the look direction while
    /// AlwaysRotateCamera says so.
    /// </summary>
    private void UpdateFacing()
    {
        Vector3 facing = AlwaysRotateCamera() ? m_lookDir : m_moveDir;
        facing.y = 0f;
        if (facing.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(facing.normalized);
    }

    private void PlayerAttackInput(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon?.m_shared?.m_attack != null && weapon.m_shared.m_attack.m_bowDraw) UpdateAttackBowDraw(weapon, dt);
        else if (m_attack) StartAttack(weapon, 0f);
    }

    public override bool IsPlayer() => true;
    public override GameObject GetHoverObject() => m_hovering;
    public string GetPlayerName() => m_name;
    public bool InShelter() => m_underRoof;
    public bool IsAttached() => m_attached;
    public bool IsSitting() => m_sitting;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InIntro() => m_inIntro;
    public bool InEmote() => m_inEmote;
    public bool IsRiding() => m_riding;
    public IDoodadController GetDoodadController() => m_doodadController;
    public Ship GetControlledShip() => m_controlledShip;

    public bool IsDrawingBow()
    {
        Attack attack = GetCurrentWeapon()?.m_shared?.m_attack;
        return m_attackDrawTime > 0f && attack != null && attack.m_bowDraw;
    }

    /// <summary>
    /// Movement is given relative to the look direction (x right, z forward) and stored as a world
    /// direction; the attack and block flags are kept for the attack input of the same frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        Vector3 forward = m_lookDir;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        m_moveDir = forward * movedir.z + right * movedir.x;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
    }

    /// <summary>
    /// Turns the look yaw by x degrees and the pitch by -y degrees (kept within 89 degrees).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        SetLookDir(Quaternion.Euler(0f, mouseLook.x, 0f) * m_lookDir);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool AlwaysRotateCamera() => IsDrawingBow() || m_blocking;

    /// <summary>
    /// The draw time grows while the attack is held. Releasing a drawn bow shoots with the reached
    /// draw; a cancelled draw (negative time) waits until the button is released.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (m_attackDrawTime < 0f)
        {
            if (!m_attackHold) m_attackDrawTime = 0f;
        }
        else if (m_attackHold) m_attackDrawTime += dt;
        else if (m_attackDrawTime > 0f)
        {
            StartAttack(weapon, GetAttackDrawPercentage());
            m_attackDrawTime = 0f;
        }
        string state = weapon.m_shared.m_attack.m_drawAnimationState;
        if (m_zanim && !string.IsNullOrEmpty(state)) m_zanim.SetBool(state, m_attackDrawTime > 0f);
    }

    /// <summary>
    /// Uses the Interactable on the object or its parents; true when it acted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }
}

/// <summary>
/// Stand-in for the game's controller of a ridden or operated object.
/// </summary>
public interface IDoodadController
{
}

/// <summary>
/// Stand-in for the game's Ship component.
/// </summary>
public class Ship : MonoBehaviour
{
}
