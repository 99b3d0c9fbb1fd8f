/*
 * Builds a display-only nameplate: a name line above a health bar, with the value text centred on
 * the bar, styled after the game's own health bar. The constructor creates the whole hierarchy
 * once. It borrows colour and sprite from a native bar image when that image has visible alpha.
 * Update then rewrites the texts, the fill colour and the fill width on each call. The root is
 * active only while a character is present and at least one of name or bar is shown.
 * SetHealthVisible, SetNameVisible and Update all feed that same check, and Dispose destroys the
 * hierarchy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IsometricView;

internal sealed class HealthWidget
{
    internal readonly RectTransform Root;
    private readonly TMP_Text name;
    private readonly TMP_Text healthValue;
    private readonly Image fallbackFill;
    private readonly Image healthBackground;
    private readonly float width;
    private bool healthVisible = true, nameVisible = true;
    private bool characterVisible;
    private readonly CanvasGroup opacity;
    private readonly Color baseColor;

    internal HealthWidget(Hud hud, Transform parent, float width, bool targetWidget = false)
    {
        this.width = width;
        var surface = PresentationTokens.Current;
        Root = new GameObject("IsometricHealth", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
        Root.SetParent(parent, false);
        opacity = Root.GetComponent<CanvasGroup>();
        opacity.interactable = false;   // display-only: never steal clicks from the world
        opacity.blocksRaycasts = false;
        // Height is name plus bar; SetHealthVisible shrinks it to the name alone when the bar is
        // hidden.
        Root.sizeDelta = new Vector2(width, surface.nameHeight + surface.healthHeight);
        var source = hud.m_healthText;
        name = CreateText(source, "Name", surface.nameSize, surface.nameHeight);
        // Every text and image is anchored and pivoted at bottom centre, so this offset stacks the
        // name directly on top of the bar.
        name.rectTransform.anchoredPosition = new Vector2(0f, surface.healthHeight);
        var nativeBar = FindNativeBar(hud, targetWidget);
        var native = nativeBar ? nativeBar.GetComponentInChildren<Image>(true) : null;
        // A native colour with zero alpha is treated as unusable, so the token health colour is
        // used instead.
        baseColor = native && native.color.a > 0f ? native.color : surface.healthColor;
        var background = Image("HealthBackground", Root, surface.surfaceColor);
        healthBackground = background;
        background.rectTransform.sizeDelta = new Vector2(width, surface.healthHeight);
        fallbackFill = Image("HealthFill", background.transform, baseColor);
        if (native && native.color.a > 0f)
        {
            fallbackFill.sprite = native.sprite;
            // Sliced is kept; any other native image type becomes Simple.
            fallbackFill.type = native.type == UnityEngine.UI.Image.Type.Sliced
                ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
        }
        // Anchored and pivoted at the left middle of the background, so widening sizeDelta.x grows
        // the fill rightward from the left edge.
        fallbackFill.rectTransform.anchorMin = fallbackFill.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        fallbackFill.rectTransform.pivot = new Vector2(0f, 0.5f);
        fallbackFill.rectTransform.anchoredPosition = Vector2.zero;
        healthValue = CreateText(source, "HealthValue", surface.healthTextSize, surface.healthHeight);
        healthValue.rectTransform.anchoredPosition = Vector2.zero;
        // Turns off hit testing on every graphic in the widget, including the background and fill
        // made by Image.
        foreach (var graphic in Root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
    }

    /// <summary>
    /// targetWidget picks the enemy prefab's bar, otherwise the player prefab's. Both paths need
    /// m_baseHudPlayer to exist. Without it, or when the named child has no GuiBar, the HUD's fast
    /// health bar is used.
    /// </summary>
    private static GuiBar FindNativeBar(Hud hud, bool targetWidget)
    {
        if (EnemyHud.instance && EnemyHud.instance.m_baseHudPlayer)
        {
            var prefab = targetWidget ? EnemyHud.instance.m_baseHud : EnemyHud.instance.m_baseHudPlayer;
            var fast = prefab ? prefab.transform.Find("Health/health_fast") : null;
            if (fast && fast.GetComponent<GuiBar>()) return fast.GetComponent<GuiBar>();
        }
        return hud.m_healthBarFast;
    }

    private TMP_Text CreateText(TMP_Text source, string label, float size, float height)
    {
        var text = new GameObject(label, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        text.transform.SetParent(Root, false);
        // Without a source font the text keeps TextMeshPro's defaults.
        if (source && source.font)
        {
            text.font = source.font; text.fontSharedMaterial = source.font.material;
            text.fontStyle = source.fontStyle;
        }
        text.name = label; text.enabled = true; text.gameObject.SetActive(true); text.text = "";
        text.fontSize = size; text.enableAutoSizing = false;
        text.overflowMode = TextOverflowModes.Ellipsis; text.alignment = TextAlignmentOptions.Center;
        text.color = PresentationTokens.Current.textColor;
        text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(.5f, 0f);
        text.rectTransform.pivot = new Vector2(.5f, 0f);
        text.rectTransform.sizeDelta = new Vector2(width, height);
        text.rectTransform.localScale = Vector3.one; text.rectTransform.localRotation = Quaternion.identity;
        text.margin = Vector4.zero;
        return text;
    }

    private static Image Image(string name, Transform parent, Color color)
    {
        var image = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        image.transform.SetParent(parent, false);
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(.5f, 0f);
        image.rectTransform.pivot = new Vector2(.5f, 0f); image.color = color;
        return image;
    }

    // Label and bar visibility are independent.
    internal void SetHealthVisible(bool visible)
    {
        // Repeated calls with the same value leave layout and activity untouched.
        if (healthVisible == visible) return;
        healthVisible = visible;
        healthBackground.gameObject.SetActive(visible); healthValue.gameObject.SetActive(visible);
        var surface = PresentationTokens.Current;
        // With the bar hidden, the name drops to the bottom edge of the root.
        name.rectTransform.anchoredPosition = new Vector2(0f, visible ? surface.healthHeight : 0f);
        Root.sizeDelta = new Vector2(width, surface.nameHeight + (visible ? surface.healthHeight : 0f));
        RefreshVisibility();
    }
    internal void SetNameVisible(bool visible)
    {
        if (nameVisible == visible) return;
        nameVisible = visible; name.gameObject.SetActive(visible);
        RefreshVisibility();
    }
    internal void SetOpacity(float value) { opacity.alpha = Mathf.Clamp01(value); }
    internal bool HasVisibleContent => healthVisible || nameVisible;
    private void RefreshVisibility() { Root.gameObject.SetActive(characterVisible && HasVisibleContent); }
    internal void Update(Character character, bool hostile)
    {
        // Unity's object-to-bool conversion makes a missing or destroyed character false, which
        // hides the root before any character data is read.
        characterVisible = character;
        RefreshVisibility();
        if (!character) return;
        var ratio = Mathf.Clamp01(character.GetHealthPercentage());
        // Players show their player name; other characters show their localised hover name.
        name.text = character is Player player ? player.GetPlayerName() : Localization.instance.Localize(character.GetHoverName());
        // Both numbers round up: health 37.2 of 100 shows "38 / 100".
        healthValue.text = Mathf.CeilToInt(character.GetHealth()) + " / " + Mathf.CeilToInt(character.GetMaxHealth());
        if (fallbackFill)
        {
            // The threat colour replaces the base colour only while hostile is true.
            fallbackFill.color = hostile ? PresentationTokens.Current.threatColor : baseColor;
            // Width times the clamped ratio: width 200 at 37.2% health gives a fill 74.4 wide.
            fallbackFill.rectTransform.sizeDelta = new Vector2(width * ratio,
                PresentationTokens.Current.healthHeight);
        }
    }

    /// <summary>
    /// Destroying the root also removes every child the constructor created.
    /// </summary>
    internal void Dispose() { if (Root) Object.Destroy(Root.gameObject); }
}
