// Stand-in for the Path of Valheiman plug-in: its experience numbers, put at a fixed screen anchor every frame.
using BepInEx;
using UnityEngine;

namespace PoV
{
    [BepInPlugin("prirazo.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class PoVPlugin : BaseUnityPlugin
    {
    }

    public class ExperienceNumbers : MonoBehaviour
    {
        public RectTransform Numbers;
        public Vector2 Home = new Vector2(.5f, .1f);

        private void LateUpdate()
        {
            Numbers.gameObject.SetActive(true);
            Numbers.anchorMin = Numbers.anchorMax = Home;
            Numbers.anchoredPosition = Vector2.zero;
        }
    }
}
