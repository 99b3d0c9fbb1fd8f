// Stand-in for the game's overhead character bars: one health bar and name per character near the local player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    internal class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public GuiBar m_healthFast;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
        public bool m_isMount;
    }

    public static EnemyHud instance { get; private set; }

    public GameObject m_baseHud;
    public GameObject m_baseHudPlayer;
    public float m_maxShowDistance = 10f;
    public float m_maxShowDistanceBoss = 100f;
    public float m_hoverShowDuration = 60f;
    internal GameObject m_hudRoot;
    internal Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    /// <summary>
    /// Builds the bar prefabs (inactive templates) and the root the bars are placed under.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_hudRoot = Hud.Element<RectTransform>("HudRoot", transform).gameObject;
        m_baseHud = Prefab("BaseHud", new Color(0.8f, 0.1f, 0.1f));
        m_baseHudPlayer = Prefab("BaseHudPlayer", new Color(0.2f, 0.7f, 0.2f));
    }

    private GameObject Prefab(string name, Color color)
    {
        RectTransform root = Hud.Element<RectTransform>(name, transform);
        root.sizeDelta = new Vector2(100f, 30f);
        RectTransform health = Hud.Element<RectTransform>("Health", root);
        GuiBar.Create("health_fast", health, 100f, color);
        TextMeshProUGUI label = Hud.Element<TextMeshProUGUI>("Name", root);
        label.rectTransform.anchoredPosition = new Vector2(0f, 15f);
        root.gameObject.SetActive(false);
        return root.gameObject;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Adds a bar for every character TestShow admits, then updates or removes each bar.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != player && TestShow(character, true)) ShowHud(character, false);
        }
        UpdateHuds(player, Time.deltaTime);
    }

    /// <summary>
    /// Shows a character within m_maxShowDistance of the local player, or within
    /// m_maxShowDistanceBoss for a boss.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (!player || !c || c.m_hideHud) return false;
        float range = c.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance;
        return (c.transform.position - player.transform.position).sqrMagnitude < range * range;
    }

    internal void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject gui = Instantiate(c.IsPlayer() ? m_baseHudPlayer : m_baseHud, m_hudRoot.transform);
        gui.SetActive(true);
        HudData data = new HudData
        {
            m_character = c,
            m_gui = gui,
            m_healthFast = gui.transform.Find("Health/health_fast").GetComponent<GuiBar>(),
            m_name = gui.transform.Find("Name").GetComponent<TextMeshProUGUI>(),
            m_isMount = isMount
        };
        data.m_name.text = c is Player other ? other.GetPlayerName() : c.GetHoverName();
        m_huds.Add(c, data);
    }

    public void RemoveCharacterHud(Character c)
    {
        if (!m_huds.TryGetValue(c, out HudData data)) return;
        Destroy(data.m_gui);
        m_huds.Remove(c);
    }

    /// <summary>
    /// Players, bosses and mounts always show their bar; others only for m_hoverShowDuration
    /// after the local player last hovered them. A bar sits above the head at its screen point.
    /// </summary>
    private void UpdateHuds(Player player, float dt)
    {
        Camera camera = Camera.main;
        GameObject hover = player ? player.GetHoverObject() : null;
        Character hovered = hover ? hover.GetComponentInParent<Character>() : null;
        List<Character> removed = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            HudData data = pair.Value;
            if (!data.m_character || !TestShow(data.m_character, false))
            {
                removed.Add(pair.Key);
                continue;
            }
            data.m_hoverTimer = data.m_character == hovered ? 0f : data.m_hoverTimer + dt;
            Character character = data.m_character;
            bool show = character.IsPlayer() || character.IsBoss() || data.m_isMount || data.m_hoverTimer < m_hoverShowDuration;
            Vector3 screen = camera ? Utils.WorldToScreenPointScaled(camera, character.GetTopPoint() + Vector3.up * 0.3f) : Vector3.zero;
            bool onScreen = camera && screen.z > 0f && screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
            data.m_gui.SetActive(show && onScreen);
            if (!show || !onScreen) continue;
            data.m_gui.transform.position = new Vector3(screen.x, screen.y, 0f);
            data.m_healthFast.SetValue(character.GetHealthPercentage());
        }
        foreach (Character character in removed)
        {
            if (m_huds.TryGetValue(character, out HudData data) && data.m_gui) Destroy(data.m_gui);
            m_huds.Remove(character);
        }
    }
}
