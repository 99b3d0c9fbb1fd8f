/*
 * Draws a name plate over each visible ground item while Alt is held, and lets the pointer pick
 * one of those plates. Update reads the game's static list of item drops and projects each into
 * viewport space. It reuses or creates a label, then asks Place for a rectangle clear of the
 * plates already laid this frame. Each accepted rectangle and its item are stored at the same
 * index in two parallel lists, which Hit scans against the pointer, so Hit reflects only the
 * latest Update. Unused labels are hidden, not destroyed.
 */
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IsometricView;

internal sealed class GroundItemLabels
{
    /// <summary>
    /// Bound once to the private static field holding the item drops; each call yields the list
    /// currently stored there.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<ItemDrop>> Instances =
        AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));
    /// <summary>
    /// Rectangles accepted this frame, in root coordinates; entry i pairs with displayed[i].
    /// </summary>
    private readonly List<Rect> occupied = new();
    private readonly List<ItemDrop> displayed = new();
    private RectTransform displayRoot;
    private readonly List<TextMeshProUGUI> labels = new();
    /// <summary>
    /// Hit checks this again, so picking stops as soon as Alt is released, even before the next
    /// Update.
    /// </summary>
    private static bool AltHeld => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);
    internal void Update(RectTransform root, Hud hud, IsometricCameraController controller, Player player, bool allowed)
    {
        var slot = 0;
        displayRoot = root;
        occupied.Clear();
        displayed.Clear();
        var template = hud.m_hoverName;
        // Any failed precondition hides every label, and with occupied already cleared Hit then
        // finds nothing.
        if (!allowed || !player || !template || !template.font
            || Localization.instance == null || Hud.IsUserHidden() || !AltHeld)
        {
            for (var i = slot; i < labels.Count; i++) labels[i].transform.parent.gameObject.SetActive(false);
            return;
        }
        var tokens = PresentationTokens.Current;
        var bounds = root.rect;
        // Maps the pointer's 0..1 viewport position into the root rect: with bounds min
        // (-960,-540) and size (1920,1080), viewport (0.5,0.5) gives (0,0).
        var pointerScreen =
            bounds.min + Vector2.Scale(ScreenCoordinates.PointerViewport, bounds.size);
        foreach (var item in Instances())
        {
            if (!item || !item.isActiveAndEnabled || item.IsPiece() || controller.IsHiddenContent(item.gameObject)) continue;
            var world = item.transform.position + Vector3.up * item.GetHoverOffset();
            var pos = controller.Camera.WorldToViewportPoint(world);
            // Skips points behind the camera (z <= 0) and anything on or outside a viewport edge.
            if (pos.z <= 0f || pos.x <= 0f || pos.x >= 1f || pos.y <= 0f || pos.y >= 1f) continue;
            var name = item.GetHoverName();
            if (string.IsNullOrEmpty(name)) continue;
            // Create appends to labels, so a new label always lands at index slot.
            var label = slot < labels.Count ? labels[slot] : Create(root, template);
            label.text = Localization.instance.Localize(name);
            var container = (RectTransform)label.transform.parent;
            // Capped at the root size so the clamp ranges in Place stay valid.
            var size = Vector2.Min(bounds.size,
                label.GetPreferredValues() + new Vector2(tokens.lootPaddingX, tokens.lootPaddingY));
            var screen = bounds.min + Vector2.Scale(new Vector2(pos.x, pos.y), bounds.size);
            // An item with no free rectangle gets no plate and uses no slot.
            if (!Place(bounds, screen, size, tokens.lootPaddingY, out var rect)) continue;
            occupied.Add(rect); displayed.Add(item); slot++;
            // Create sets anchors and pivot to bottom-left, so offsetting from bounds.min puts the
            // plate exactly on rect.
            container.sizeDelta = rect.size; container.anchoredPosition = rect.min - bounds.min;
            container.gameObject.SetActive(true);
            var inReach = InReach(item, player);
            var hover = rect.Contains(pointerScreen);
            // In reach uses the normal text colour. Hovered but out of reach keeps that colour
            // with lootHoverAlpha as its alpha. Anything else gets the idle colour.
            var color = inReach || hover ? tokens.textColor : tokens.lootIdleText;
            if (!inReach && hover) color.a = tokens.lootHoverAlpha;
            label.color = color;
        }
        for (var i = slot; i < labels.Count; i++) labels[i].transform.parent.gameObject.SetActive(false);
    }

    /// <summary>
    /// Centres the plate on the anchor horizontally, with its bottom edge at the anchor, clamped
    /// inside bounds, then pushes it up past overlaps. Example: anchor (100,50), size (40,20) and
    /// bounds 0..200 by 0..100 give (80,50). If an earlier plate spans y 45..65, y becomes 65 plus
    /// gap. A move can cause a new overlap with a plate already checked, so the scan repeats for up
    /// to five passes. It fails if the plate still overlaps after that, or is pushed past the top.
    /// </summary>
    private bool Place(Rect bounds, Vector2 anchor, Vector2 size, float gap, out Rect slot)
    {
        var x = Mathf.Clamp(anchor.x - size.x * .5f, bounds.xMin, bounds.xMax - size.x);
        var y = Mathf.Clamp(anchor.y, bounds.yMin, bounds.yMax - size.y);
        slot = new Rect(x, y, size.x, size.y);
        for (var step = 0; step < 5; step++)
        {
            if (slot.yMax > bounds.yMax) return false;
            var moved = false;
            foreach (var used in occupied)
            {
                if (!slot.Overlaps(used)) continue;
                slot.y = used.yMax + gap; moved = true;
            }
            if (!moved) return true;
        }
        return false;
    }

    private TextMeshProUGUI Create(RectTransform root, TMP_Text template)
    {
        var go = new GameObject("Ground item label", typeof(RectTransform), typeof(Image));
        var container = (RectTransform)go.transform;
        container.SetParent(root, false); container.anchorMin = container.anchorMax = container.pivot = Vector2.zero;
        var image = go.GetComponent<Image>(); image.color = PresentationTokens.Current.lootBackground;
        image.raycastTarget = false;
        var labelObject = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI));
        var label = labelObject.GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(container, false);
        label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
        label.rectTransform.sizeDelta = Vector2.zero;
        label.font = template.font; label.fontSharedMaterial = template.font.material;
        label.fontSize = PresentationTokens.Current.tooltipFontSize;
        label.overflowMode = TextOverflowModes.Ellipsis; label.richText = false;
        label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
        labels.Add(label); return label;
    }

    internal static bool InReach(ItemDrop item, Player player)
    {
        var eye = player.GetCenterPoint();
        var collider = item.GetComponentInChildren<Collider>();
        var point = collider != null && collider.enabled ? collider.ClosestPoint(eye) : item.transform.position;
        // Measures from the player's centre to the nearest point on the item's enabled collider,
        // or to the item's position when no collider is enabled.
        return ScreenSpaceMath.InReach((point - eye).sqrMagnitude);
    }

    internal ItemDrop Hit()
    {
        if (displayRoot == null || !AltHeld || Hud.IsUserHidden()) return null;
        var bounds = displayRoot.rect;
        var screen =
            bounds.min + Vector2.Scale(ScreenCoordinates.PointerViewport, bounds.size);
        for (var i = 0; i < occupied.Count; i++)
            if (occupied[i].Contains(screen)) return displayed[i];
        return null;
    }


    /// <summary>
    /// Drops references to labels without destroying their objects; the next Update creates new
    /// ones.
    /// </summary>
    internal void Clear() { labels.Clear(); occupied.Clear(); displayed.Clear(); displayRoot = null; }
}
