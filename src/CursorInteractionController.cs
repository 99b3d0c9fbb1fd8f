/*
 * Shows a hover tooltip for whatever world object is under the mouse pointer, and turns left
 * clicks on such objects into calls to the player's own interaction method. Query casts the
 * pointer ray and stores the nearest eligible target in shared fields (hovering, hoverable,
 * interactable, hitCollider). Update, CanReserveClick and InRange read those fields, so each of
 * them only holds for the most recent Query. Clicks made while the inventory is open are recorded
 * as pending: the inventory is hidden, and Tick invokes the interaction once the click state
 * completes. After a seat or bed interaction, a 0.75 s window lets callers suppress attacks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine.UI;
using UnityEngine;

namespace IsometricView;

internal sealed class CursorInteractionController
{
    /// <summary>
    /// Reflective reference to the player's interaction layer mask; Query uses it as the raycast
    /// layer filter.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, int> Mask = AccessTools.FieldRefAccess<Player, int>("m_interactMask");
    /// <summary>
    /// Invoked by reflection in InvokeNative with the target, false and the alternate flag.
    /// </summary>
    private static readonly MethodInfo NativeInteract = AccessTools.Method(typeof(Player), "Interact");
    private static readonly AccessTools.FieldRef<InventoryGui, Animator> InventoryAnimator = AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");
    /// <summary>
    /// InventoryPanelVisible treats the panel as visible while this hidden-frame counter is at most
    /// 1.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, int> InventoryHiddenFrames = AccessTools.FieldRefAccess<InventoryGui, int>("m_hiddenFrames");
    /// <summary>
    /// Fixed buffer for the pointer raycast; when all 128 slots fill, Query repeats the cast with
    /// RaycastAll so no hit is dropped.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[128];
    private readonly WorldClickState clicks = new();
    /// <summary>
    /// pendingTarget holds the object clicked while the inventory was open until Tick completes or
    /// clears that deferred click.
    /// </summary>
    private GameObject hovering, pendingTarget;
    private Hoverable hoverable;
    private Interactable interactable;
    private Collider hitCollider;
    private Collider pendingCollider;
    private bool pendingAlternate;
    /// <summary>
    /// True only during the reflective Interact call, so AllowNativeInteraction lets that call
    /// through instead of consuming it again.
    /// </summary>
    private bool invokingNative;
    private Player seatingPlayer;
    private float seatingTransitionUntil;
    private readonly UiPointerHitTest ui = new();
    private Canvas canvas;
    private TMP_Text template;
    private TextMeshProUGUI tooltip;
    /// <summary>
    /// Cached layout inputs; GetPreferredValues runs again only when the text or width changes, and
    /// setting measuredText to null forces a new measurement.
    /// </summary>
    private string measuredText;
    private float measuredWidth, measuredHeight;

    /// <summary>
    /// Returns null while the tooltip is missing or hidden, so callers never see a stale label.
    /// </summary>
    internal TextMeshProUGUI DisplayedLabel => tooltip != null && tooltip.isActiveAndEnabled ? tooltip : null;
    internal GameObject DisplayedTarget { get; private set; }
    internal static bool InventoryPanelVisible() => InventoryGui.instance && InventoryHiddenFrames(InventoryGui.instance) <= 1;

    /// <summary>
    /// Runs once per frame: it queries the target, builds or reuses the tooltip, sets its text and
    /// colour, positions it beside the pointer and updates the bush highlight.
    /// </summary>
    internal void Update(Plugin plugin)
    {
        // Outside the isometric camera, a pointer-blocking UI state or build mode, the tooltip and
        // highlight are cleared and no raycast is made.
        if (!plugin.CameraController.Active || !plugin.Guard.IsWorldPointerAllowed() || Player.m_localPlayer.InPlaceMode()) { ClearVisuals(); return; }
        Query(plugin, Player.m_localPlayer);
        if (hovering == null || hoverable == null || Hud.IsUserHidden()) { ClearVisuals(); return; }
        EnsureTooltip();
        if (!tooltip) return;
        // Targets that a click would act on show the remapped mouse-button hint; the others show
        // their plain hover text.
        var tokens = PresentationTokens.Current; tooltip.text = CanReserveClick() ? CursorNativeActions.HoverText(hovering, hoverable) : hoverable.GetHoverText();
        // Out-of-reach targets are tinted with hoverColor; reachable ones keep the HUD template's
        // colour.
        tooltip.color = InRange(Player.m_localPlayer) ? template.color : tokens.hoverColor;
        var rect = (RectTransform)canvas.transform; var pointer = ScreenCoordinates.PointerViewport;
        // Width is at least tooltipWidth or the template width, but never wider than the canvas
        // minus an offset on each side; with canvas 1920, offset 20, tooltipWidth 400 and template
        // 300 it is min(1880, 400) = 400.
        float width = Mathf.Min(rect.rect.width - tokens.tooltipOffset * 2f, Mathf.Max(tokens.tooltipWidth, template.rectTransform.rect.width));
        // Scale is floored at .001 so the divisions below cannot divide by zero.
        float scaleX = Mathf.Max(.001f, tooltip.rectTransform.localScale.x), scaleY = Mathf.Max(.001f, tooltip.rectTransform.localScale.y);
        // sizeWidth is in the tooltip's local units. resize marks a changed text or width, and
        // reveal marks a new target or a hidden tooltip.
        float sizeWidth = width / scaleX; bool resize = measuredText != tooltip.text || measuredWidth != sizeWidth; bool reveal = DisplayedTarget != hovering || !tooltip.gameObject.activeSelf;
        if (resize) { measuredText = tooltip.text; measuredWidth = sizeWidth; measuredHeight = tooltip.GetPreferredValues(tooltip.text, sizeWidth, float.PositiveInfinity).y; }
        float height = measuredHeight * scaleY;
        // Anchoring both corners at the pointer's viewport position makes anchoredPosition an
        // offset from the pointer.
        tooltip.rectTransform.sizeDelta = new(sizeWidth, measuredHeight); tooltip.rectTransform.anchorMin = tooltip.rectTransform.anchorMax = pointer;
        float canvasWidth = rect.rect.width, canvasHeight = rect.rect.height;
        // With the top-left pivot, the box sits offset right of and below the pointer and is
        // clamped inside the canvas margins. Example: canvas width 1000, pointer.x 0.9, width 200,
        // offset 10 gives an upper bound of 100 - 200 - 10 = -110, so the box flips to the
        // pointer's left.
        tooltip.rectTransform.anchoredPosition = new(Mathf.Clamp(tokens.tooltipOffset, -canvasWidth * pointer.x + tokens.tooltipOffset, canvasWidth * (1f - pointer.x) - width - tokens.tooltipOffset), Mathf.Clamp(-tokens.tooltipOffset, height - canvasHeight * pointer.y + tokens.tooltipOffset, canvasHeight * (1f - pointer.y) - tokens.tooltipOffset));
        // The chest filter tooltip is refreshed only when the target or the layout changed.
        tooltip.gameObject.SetActive(true); DisplayedTarget = hovering; if (reveal || resize) ChestFilterTooltip.Refresh(tooltip);
        bool bush = VisualRules.Bush(hovering.name, hovering.GetComponentInParent<TreeBase>() != null, hovering.GetComponentInParent<Character>() != null);
        // A bush is highlighted only while it is within reach.
        plugin.CameraController.SetHoveredBush(bush && InRange(Player.m_localPlayer) ? hovering.transform : null);
    }

    /// <summary>
    /// Runs per frame to complete any deferred inventory click and then handle a new click; leaving
    /// the world-pointer context drops all pending click state.
    /// </summary>
    internal void Tick(Plugin plugin)
    {
        var player = Player.m_localPlayer;
        if (!plugin.CameraController.Active || !plugin.Guard.IsWorldPointerContext()) { clicks.Reset(); pendingTarget = null; pendingCollider = null; return; }
        // Treats the inventory animator showing visible again while a click is pending as a
        // reopened inventory.
        bool inventoryReopened = clicks.Pending && InventoryGui.instance && InventoryAnimator(InventoryGui.instance).GetBool("visible");
        // The deferred target gets its interaction only if the click completes, the target and
        // collider still exist, the player is still in reach and the world pointer is allowed.
        if (clicks.Complete(Time.unscaledTime, !plugin.Guard.IsModalUiOpen(), !plugin.Guard.IsWorldPointerAllowed(), inventoryReopened) && pendingTarget && pendingCollider && ScreenSpaceMath.InReach((pendingCollider.ClosestPoint(player.GetCenterPoint()) - player.GetCenterPoint()).sqrMagnitude) && plugin.Guard.IsWorldPointerAllowed()) InvokeNative(player, pendingTarget, pendingAlternate);
        // Once the click is no longer pending, the captured target is released whether or not it
        // was used.
        if (!clicks.Pending) { pendingTarget = null; pendingCollider = null; }
        ConsumeClick(plugin, player);
    }

    /// <summary>
    /// Returns whether the current click belongs to this controller. Tick and
    /// AllowNativeInteraction both call it.
    /// </summary>
    internal bool ConsumeClick(Plugin plugin, Player player)
    {
        if (!clicks.Begin(ZInput.GetMouseButton(0), ZInput.GetMouseButtonDown(0), Time.frameCount)) return clicks.Consumed;
        // With the inventory open, a click outside UI is consumed. Its target is captured, the
        // inventory is hidden, and the interaction waits for Tick.
        if (plugin.Guard.IsInventoryWorldClickAllowed())
        {
            if (ui.OverInterface(ZInput.pointerPosition)) return clicks.Consumed;
            clicks.Consume(); Query(plugin, player); pendingTarget = hovering != null && CanReserveClick() && InRange(player) ? hovering : null; pendingCollider = pendingTarget ? hitCollider : null;
            // Shift is not passed on to smelters because Query has already used it to choose the
            // fuel switch through Port.
            pendingAlternate = CursorNativeActions.Alternate && (pendingTarget == null || pendingTarget.GetComponentInParent<Smelter>() == null);
            InventoryGui.instance.Hide(); if (pendingTarget) clicks.Defer(Time.unscaledTime); return true;
        }
        if (!plugin.Guard.IsWorldPointerAllowed() || player.InPlaceMode()) return clicks.Consumed;
        var dropped = plugin.CombatHud.ItemAtLabel();
        // A dropped-item label under the cursor takes priority over the raycast; the click is
        // consumed even when the item is out of reach.
        if (dropped && dropped.isActiveAndEnabled && !dropped.IsPiece() && !plugin.CameraController.IsHiddenContent(dropped.gameObject)) { clicks.Consume(); if (GroundItemLabels.InReach(dropped, player)) InvokeNative(player, dropped.gameObject, false); return true; }
        Query(plugin, player);
        // A reservable target consumes the click even when out of range, but Interact runs only
        // within reach.
        if (hovering && CanReserveClick()) { clicks.Consume(); if (InRange(player)) InvokeNative(player, hovering, CursorNativeActions.Alternate && hovering.GetComponentInParent<Smelter>() == null); }
        return clicks.Consumed;
    }
    /// <summary>
    /// Decides whether a click on the current target belongs to this controller. Archery targets,
    /// trees, logs and mine rocks are excluded, and pickables count only when they can be picked
    /// now. Natural non-piece objects are excluded. Furniture, comfort pieces, chairs and beds
    /// count even without an Interactable.
    /// </summary>
    private bool CanReserveClick()
    {
        if (hoverable == null || !hovering) return false; if (hovering.GetComponentInParent<ArcheryTarget>()) return false;
        if (hovering.GetComponentInParent<TreeBase>() || hovering.GetComponentInParent<TreeLog>()) return false;
        if (hovering.GetComponentInParent<MineRock>() || hovering.GetComponentInParent<MineRock5>()) return false;
        var pickable = hovering.GetComponentInParent<Pickable>(); if (pickable) return interactable != null && pickable.CanBePicked();
        var piece = hovering.GetComponentInParent<Piece>(); var name = piece ? piece.gameObject.name : hovering.name; if (!piece && VisualRules.Natural(name, false)) return false;
        bool habitat = piece && (piece.m_category == Piece.PieceCategory.Furniture || piece.m_comfort > 0 || hovering.GetComponentInParent<Chair>() || hovering.GetComponentInParent<Bed>());
        return interactable != null || habitat;
    }

    /// <summary>
    /// Skips pickables that cannot be picked. After the call, a seat or bed target, or a player now
    /// attached or sitting, opens a 0.75 s seating window. finally resets invokingNative even if
    /// Invoke throws.
    /// </summary>
    private void InvokeNative(Player player, GameObject target, bool alternate)
    {
        var pickable = target ? target.GetComponentInParent<Pickable>() : null; if (pickable && !pickable.CanBePicked()) return;
        bool seat = target && (target.GetComponentInParent<Chair>() || target.GetComponentInParent<Bed>()); invokingNative = true;
        try { NativeInteract.Invoke(player, new object[] { target, false, alternate }); if (seat || player.IsAttached() || player.IsSitting()) { seatingPlayer = player; seatingTransitionUntil = Time.unscaledTime + 0.75f; } }
        finally { invokingNative = false; }
    }

    /// <summary>
    /// Blocks attacks during the seating window and while attached or sitting; once neither holds,
    /// seatingPlayer is cleared and later calls return false at once.
    /// </summary>
    internal bool BlockSeatingAttack(Player player)
    {
        if (!seatingPlayer || seatingPlayer != player) return false; bool transitioning = Time.unscaledTime < seatingTransitionUntil;
        if (!transitioning && !player.IsAttached() && !player.IsSitting()) { seatingPlayer = null; return false; }
        return transitioning || player.IsAttached() || player.IsSitting();
    }

    internal bool SeatingTransitionPending(Player player) => seatingPlayer == player && Time.unscaledTime < seatingTransitionUntil;

    /// <summary>
    /// Native interaction passes during this controller's own call or outside the world-pointer
    /// context; otherwise only when the click was not consumed here.
    /// </summary>
    internal bool AllowNativeInteraction(Plugin plugin, Player player)
    {
        if (invokingNative || !plugin.Guard.IsWorldPointerContext()) return true;
        ConsumeClick(plugin, player); return !clicks.Consumed;
    }
    /// <summary>
    /// Reach is tested with the squared distance from the player's centre to the closest point on
    /// the last hit collider.
    /// </summary>
    private bool InRange(Player player) => hovering && hitCollider && hoverable != null && ScreenSpaceMath.InReach((hitCollider.ClosestPoint(player.GetCenterPoint()) - player.GetCenterPoint()).sqrMagnitude);

    /// <summary>
    /// All results are cleared first, so a ray with no eligible hit leaves hovering null.
    /// hitCollider is not cleared.
    /// </summary>
    private void Query(Plugin plugin, Player player)
    {
        hovering = null; hoverable = null; interactable = null;
        var ray = ScreenCoordinates.PointerRay(plugin.CameraController.Camera);
        // The ray origin is moved by InteractionMath.NearRayOrigin using the player's eye
        // position.
        ray.origin = CameraRelativeMovement.ToUnity(InteractionMath.NearRayOrigin(CameraRelativeMovement.ToNumerics(ray.origin), CameraRelativeMovement.ToNumerics(ray.direction), CameraRelativeMovement.ToNumerics(player.m_eye.position)));
        // Trigger colliders are included, because hoverable triggers are valid targets.
        int count = Physics.RaycastNonAlloc(ray, hits, 1000f, Mask(player), QueryTriggerInteraction.Collide); var results = hits;
        if (count == hits.Length) { results = Physics.RaycastAll(ray, 1000f, Mask(player), QueryTriggerInteraction.Collide); count = results.Length; }
        float bestDistance = float.PositiveInfinity; int bestID = int.MaxValue; var ghost = NativeCursorRays.Ghost(player);
        for (int i = 0; i < count; ++i)
        {
            var hit = results[i];
            if (hit.collider == null || hit.collider.GetComponentInParent<Character>() == player || ghost && hit.collider.transform.IsChildOf(ghost.transform)) continue;
            if (plugin.CameraController.IsHiddenContent(hit.collider.gameObject)) continue;
            var candidateHover = hit.collider.GetComponentInParent<Hoverable>();
            var candidateInteract = hit.collider.GetComponentInParent<Interactable>();
            // Smelters replace their hover and interact components with the ore switch, or with
            // the fuel switch when Shift is held.
            var port = CursorNativeActions.Port(hit.collider.GetComponentInParent<Smelter>(), CursorNativeActions.Alternate);
            if (port) { candidateHover = port; candidateInteract = port; }
            // Occlusion filtering only applies to hits without an Interactable.
            if (candidateInteract == null && CursorOcclusion.Ignore(hit, plugin.CameraController.Camera, player)) continue;
            if ((hit.collider.isTrigger && candidateHover == null) || (candidateInteract == null && plugin.CameraController.IsHiddenObstacle(hit.collider))) continue;
            // Keeps the nearest hit. Equal distances go to the lower instance ID, so the result
            // does not depend on the order in which hits are returned.
            int id = hit.collider.GetInstanceID(); if (hit.distance > bestDistance || (hit.distance == bestDistance && id >= bestID)) continue;
            // A nearer hit resets the result before the checks below, so a character or
            // non-hoverable collider in front hides every target behind it.
            bestDistance = hit.distance; bestID = id; hovering = null; hoverable = null; interactable = null;
            if (hit.collider.GetComponentInParent<Character>() != null || candidateHover == null) continue;
            // The reported object is the Interactable's GameObject, else the Hoverable's, else the
            // collider's.
            hovering = candidateInteract is Component interactComponent ? interactComponent.gameObject : candidateHover is Component hoverComponent ? hoverComponent.gameObject : hit.collider.gameObject;
            hoverable = candidateHover; interactable = candidateInteract; hitCollider = hit.collider;
        }
    }

    /// <summary>
    /// Clones the HUD hover-name text into its root canvas and rebuilds the clone whenever that
    /// template object changes.
    /// </summary>
    private void EnsureTooltip()
    {
        var hoverName = Hud.instance ? Hud.instance.m_hoverName : null;
        if (tooltip && template == hoverName) return;
        if (tooltip) UnityEngine.Object.Destroy(tooltip.gameObject);
        template = hoverName; if (hoverName == null) return;
        canvas = hoverName.GetComponentInParent<Canvas>()?.rootCanvas; if (!canvas) return;
        tooltip = UnityEngine.Object.Instantiate(hoverName, canvas.transform, false);
        var icon = tooltip.transform.Find("ChestItemFilter_HoverIcon");
        // The object is deactivated before Destroy because Unity destroys it only at the end of
        // the frame.
        if (icon) { icon.gameObject.SetActive(false); UnityEngine.Object.Destroy(icon.gameObject); }
        measuredText = null; tooltip.name = "Isometric cursor actions";
        // Raycast targets are turned off so the tooltip does not intercept pointer input.
        foreach (var graphic in tooltip.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        // The fitter and layout are disabled so they cannot override the manual sizing done in
        // Update.
        var fitter = tooltip.GetComponent<ContentSizeFitter>(); if (fitter) fitter.enabled = false;
        var layout = tooltip.GetComponent<LayoutElement>(); if (layout) layout.ignoreLayout = true;
        tooltip.enabled = true; tooltip.alignment = TextAlignmentOptions.TopLeft; tooltip.enableAutoSizing = false;
        tooltip.overflowMode = TextOverflowModes.Overflow; tooltip.raycastTarget = false; tooltip.margin = Vector4.zero;
        var rect = tooltip.rectTransform; rect.anchorMin = rect.anchorMax = new(.5f, .5f); rect.pivot = new(0, 1);
        rect.localRotation = Quaternion.identity; var canvasScale = canvas.transform.lossyScale; var sourceScale = hoverName.transform.lossyScale;
        // Local scale matches the template's world scale relative to the canvas; a template at 0.5
        // on a canvas at 0.25 gives 2.
        rect.localScale = new(sourceScale.x / Mathf.Max(.001f, canvasScale.x), sourceScale.y / Mathf.Max(.001f, canvasScale.y), 1);
        rect.sizeDelta = new(PresentationTokens.Current.tooltipWidth, PresentationTokens.Current.tooltipHeight);
        Canvas.ForceUpdateCanvases();
    }

    private void ClearVisuals()
    {
        DisplayedTarget = null;
        hovering = null; hoverable = null; interactable = null;
        Plugin.Instance?.CameraController.SetHoveredBush(null); if (tooltip) tooltip.gameObject.SetActive(false);
    }
    /// <summary>
    /// A full reset that also destroys the tooltip; the next EnsureTooltip call builds a new one.
    /// </summary>
    internal void Suspend() { seatingPlayer = null; ClearVisuals(); clicks.Reset(); pendingTarget = null; pendingCollider = null; if (tooltip) UnityEngine.Object.Destroy(tooltip.gameObject); canvas = null; tooltip = null; template = null; }
}
