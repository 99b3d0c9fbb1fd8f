// Stand-ins for the game's screen GUI: the HUD (crosshair, hover name, health and stealth parts), health bars, key hints, the inventory panel, popups, the barber window and the cursor.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public Image m_crosshair;
    public Image m_crosshairBow;
    public TextMeshProUGUI m_hoverName;
    public TextMeshProUGUI m_healthText;
    public GuiBar m_healthBarFast;
    public GuiBar m_stealthBar;
    public GameObject m_hidden;
    public GameObject m_targeted;
    public GameObject m_targetedAlert;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_radialMenu;
    public bool m_userHidden;

    /// <summary>
    /// Builds the parts the prefab would carry. The Hud is meant to sit under a Canvas, as in the
    /// game.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_crosshair = Element<Image>("crosshair", transform);
        m_crosshairBow = Element<Image>("crosshair_bow", transform);
        m_crosshairBow.gameObject.SetActive(false);
        m_hoverName = Element<TextMeshProUGUI>("HoverName", transform);
        m_healthText = Element<TextMeshProUGUI>("HealthText", transform);
        m_healthBarFast = GuiBar.Create("health_fast", transform, 200f, new Color(0.8f, 0.1f, 0.1f));
        m_stealthBar = GuiBar.Create("StealthBar", transform, 100f, Color.white);
        m_hidden = Element<Image>("Hidden", transform).gameObject;
        m_targeted = Element<Image>("Targeted", transform).gameObject;
        m_targetedAlert = Element<Image>("TargetedAlert", transform).gameObject;
        m_pieceSelectionWindow = Element<RectTransform>("PieceSelection", transform).gameObject;
        m_pieceSelectionWindow.SetActive(false);
        m_radialMenu = Element<RectTransform>("Radial", transform).gameObject;
        m_radialMenu.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player) UpdateCrosshair(player, Time.deltaTime);
    }

    /// <summary>
    /// Colours the centre crosshair, writes the hover text of what the player looks at and shows
    /// the bow charge image while a bow is drawn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateCrosshair(Player player, float dt)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
        m_crosshair.gameObject.SetActive(true);
        m_crosshair.color = m_hoverName.text.Length > 0 ? Color.yellow : new Color(1f, 1f, 1f, 0.5f);
        m_crosshairBow.gameObject.SetActive(player.IsDrawingBow());
    }

    public static bool IsUserHidden() => instance && instance.m_userHidden;

    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionWindow && instance.m_pieceSelectionWindow.activeSelf;

    public static bool InRadial() => instance && instance.m_radialMenu && instance.m_radialMenu.activeSelf;

    /// <summary>
    /// A new UI object with a RectTransform and a component of type T, under parent.
    /// </summary>
    internal static T Element<T>(string name, Transform parent) where T : Component
    {
        GameObject node = new GameObject(name, typeof(RectTransform));
        node.transform.SetParent(parent, false);
        T component = node.GetComponent<T>();
        return component ? component : node.AddComponent<T>();
    }
}

/// <summary>
/// A horizontal bar: m_bar is the fill, whose width follows the value from its full width.
/// </summary>
public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width;
    private float m_value = 1f;

    internal static GuiBar Create(string name, Transform parent, float width, Color color)
    {
        RectTransform root = Hud.Element<RectTransform>(name, parent);
        root.sizeDelta = new Vector2(width, 10f);
        Image fill = Hud.Element<Image>("bar", root);
        fill.color = color;
        fill.rectTransform.anchorMin = fill.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        fill.rectTransform.pivot = new Vector2(0f, 0.5f);
        fill.rectTransform.anchoredPosition = new Vector2(-width / 2f, 0f);
        fill.rectTransform.sizeDelta = new Vector2(width, 10f);
        GuiBar bar = root.gameObject.AddComponent<GuiBar>();
        bar.m_bar = fill.rectTransform;
        bar.m_width = width;
        return bar;
    }

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        m_bar.sizeDelta = new Vector2(m_width * m_value, m_bar.sizeDelta.y);
    }
}

public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public GameObject m_fishingHints;
    public GameObject m_barberHints;
    public GameObject m_radialHints;

    private void Awake()
    {
        m_buildHints = Hint("BuildHints");
        m_combatHints = Hint("CombatHints");
        m_inventoryHints = Hint("InventoryHints");
        m_inventoryWithContainerHints = Hint("InventoryWithContainerHints");
        m_fishingHints = Hint("FishingHints");
        m_barberHints = Hint("BarberHints");
        m_radialHints = Hint("RadialHints");
    }

    private GameObject Hint(string name)
    {
        GameObject hint = Hud.Element<RectTransform>(name, transform).gameObject;
        hint.SetActive(false);
        return hint;
    }

    private void Update()
    {
        UpdateHints();
    }

    /// <summary>
    /// Building hints in place mode, inventory hints while the inventory is open, combat hints
    /// otherwise; none without a living local player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        bool alive = player && !player.IsDead();
        bool building = alive && player.InPlaceMode();
        bool inventory = alive && InventoryGui.IsVisible();
        m_buildHints.SetActive(building);
        m_inventoryHints.SetActive(inventory && !building);
        m_combatHints.SetActive(alive && !building && !inventory);
    }
}

/// <summary>
/// The inventory panel opens and closes through its animator's "visible" flag; m_hiddenFrames
/// counts the frames since it closed.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    internal Animator m_animator;
    internal int m_hiddenFrames = 9999;

    private void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>();
        if (!m_animator) m_animator = gameObject.AddComponent<Animator>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_animator.GetBool("visible")) m_hiddenFrames = 0;
        else m_hiddenFrames++;
    }

    public static bool IsVisible() => instance && instance.m_hiddenFrames <= 1;

    public void Show(Container container)
    {
        m_animator.SetBool("visible", true);
    }

    public void Hide()
    {
        m_animator.SetBool("visible", false);
    }
}

/// <summary>
/// Shown while its object is active.
/// </summary>
public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance && instance.gameObject.activeInHierarchy;
}

/// <summary>
/// The barber window; shown while its object is active.
/// </summary>
public class PlayerCustomizaton : MonoBehaviour
{
    private static PlayerCustomizaton barber;

    private void Awake()
    {
        barber = this;
    }

    public static bool IsBarberGuiVisible() => barber && barber.gameObject.activeInHierarchy;
}

/// <summary>
/// The game's cursor wrapper over Unity's Cursor.
/// </summary>
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show()
    {
        Cursor.visible = true;
    }

    public static void Hide()
    {
        Cursor.visible = false;
    }
}
