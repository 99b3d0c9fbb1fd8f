// Stand-in for the chest item category plug-in: an icon beside the hover label while a chest is hovered.
using BepInEx;
using TMPro;
using UnityEngine;

namespace VanillaChestItemCategory
{
    [BepInPlugin("mironia.valheim.vanillachestitemcategory", "Vanilla Chest Item Category", "1.0.0")]
    public class VanillaChestItemCategoryPlugin : BaseUnityPlugin
    {
    }

    public static class HudHoverFilterIcon
    {
        public static RectTransform Icon;
        public static TMP_Text Label;
        public static GameObject Target;

        /// <summary>
        /// Notes this frame's hover label and hovered object.
        /// </summary>
        public static void Track(Hud hud, Player player)
        {
            Label = hud.m_hoverName;
            Target = player.GetHoverObject();
        }

        /// <summary>
        /// Shows the icon at the noted label while something is hovered.
        /// </summary>
        public static void Flush()
        {
            if (!Icon) return;
            Icon.gameObject.SetActive(Label && Target);
            if (Label) Icon.position = Label.transform.position;
        }
    }
}
