// Stand-in for the game's floating damage numbers: shown only within m_maxTextDistance of the camera, rising and expiring over time.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public TextMeshProUGUI m_textField;
        public float m_timer;
    }

    public float m_maxTextDistance = 30f;
    public float m_textDuration = 1.5f;
    public readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    /// <summary>
    /// The only Transform.position read here is the camera's, which decides the range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DamageText(long sender, Vector3 position, float damage)
    {
        Camera camera = Camera.main;
        if (!camera || Hud.IsUserHidden()) return;
        float distance = Vector3.Distance(camera.transform.position, position);
        if (distance > m_maxTextDistance) return;
        TextMeshProUGUI text = Hud.Element<TextMeshProUGUI>("DamageText", transform);
        text.text = Mathf.CeilToInt(damage).ToString();
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = position, m_gui = text.gameObject, m_textField = text });
    }

    private void LateUpdate()
    {
        Camera camera = Camera.main;
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance text = m_worldTexts[i];
            text.m_timer += Time.deltaTime;
            if (!camera || text.m_timer > m_textDuration)
            {
                Destroy(text.m_gui);
                m_worldTexts.RemoveAt(i);
                continue;
            }
            Vector3 screen = Utils.WorldToScreenPointScaled(camera, text.m_worldPos + Vector3.up * text.m_timer);
            text.m_gui.transform.position = new Vector3(screen.x, screen.y, 0f);
        }
    }
}
