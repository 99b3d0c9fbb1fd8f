/*
 * Each Update first looks up the current Hud and camera: if either is missing, Suspend tears every
 * presenter down, and if the Hud differs from the owner or the root canvas is gone, the overlay is
 * rebuilt through Create. It then runs the frame's work in order: click picking and target
 * validation, canvas scale sync, loot labels, player bars with a local fallback, stealth
 * anchoring, enemy bars and rings, the player ring, and target health. KeyHintVisibility is
 * separate: Hide fades the listed hint containers to zero alpha, and Restore must follow to undo
 * every change.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IsometricView;

// Draws the isometric overlay HUD: target selection, enemy and player bars, ground rings and
// loot labels. The owning Hud is rediscovered every frame, so scene changes discard the
// overlay and rebuild it for the new Hud.
sealed class IsometricHudController {
  Hud owner;
  Canvas canvas;
  RectTransform root;
  HealthWidget localFallback;
  readonly TargetSelection<Character> selection = new();
  readonly EnemyPresentation enemies = new();
  readonly RemotePlayerPresentation players = new();
  readonly SurfaceRing playerRing = new(true);
  readonly StealthIndicatorPosition stealth = new();
  readonly GroundItemLabels loot = new();
  readonly SelectedHudMirror targetHealth = new();
  /// <summary>
  /// Frame of the last handled click, so that a second Update in the same frame cannot pick again;
  /// -1 matches no frame.
  /// </summary>
  int clickFrame = -1;

  internal ItemDrop ItemAtLabel() => loot.Hit();
  internal bool ShowPlayerBar(Player player) => RemotePlayerPresentation.Opacity(
    Plugin.Instance.CameraController.Camera, Player.m_localPlayer, player) > 0f;
  internal void PreparePlayerBars(EnemyHud hud, Player player) => players.Prepare(hud, player);

  internal void Update(IsometricCameraController controller, Player player,
                      bool selectionAllowed, bool lootAllowed,
                      bool windowOpen, IsometricConfig settings) {
    var hud = Hud.instance;
    if (!hud || !controller.Camera) { Suspend(); return; }
    // Suspend runs before Create so presenters tied to the old Hud are disposed before the new
    // canvas exists.
    if (owner != hud || !root) { Suspend(); Create(hud); }
    // Hide the overlay while a game window is open.
    canvas.enabled = !windowOpen;
    enemies.UpdateNativeVisibility(controller, player, windowOpen);
    // A click landing on a loot label is left to that label and does not change the target.
    if (selectionAllowed && ZInput.GetMouseButtonDown(0) &&
        clickFrame != Time.frameCount && !ItemAtLabel()) {
      clickFrame = Time.frameCount;
      selection.Click(TargetPicker.Pick(controller, player, ZInput.pointerPosition));
    }
    selection.Validate(target => TargetPicker.Retain(target, player, controller));
    // Copied every frame, not only in Create, so the overlay follows later changes to the native
    // root canvas scale.
    if (hud.GetComponentInParent<Canvas>() is var nativeRoot && nativeRoot) canvas.scaleFactor = nativeRoot.rootCanvas.scaleFactor;
    loot.Update(root, hud, controller, player, lootAllowed);
    var target = selection.Target;
    var playerBar = players.Update(controller.Camera, player, settings);
    // Draw our own name only while the native bar shows no visible name.
    var nativeName = EnemyPresentation.NativeName(player);
    var nativeText = nativeName ? nativeName.GetComponent<TMP_Text>() : null;
    bool nativeNameVisible = playerBar && nativeText &&
      nativeText.isActiveAndEnabled && nativeText.color.a > 0.01f &&
      !string.IsNullOrWhiteSpace(nativeText.text);
    bool ownName = settings.PlayerName.Value && !nativeNameVisible, ownBar = settings.PlayerHealthBar.Value && !playerBar;
    // Created lazily and kept until Suspend, even after both flags turn false; the two Set calls
    // below then hide its parts.
    if (localFallback == null && (ownName || ownBar)) localFallback = new(hud, root, PresentationTokens.Current.playerWidth, false);
    if (localFallback != null) {
      localFallback.SetNameVisible(ownName); localFallback.SetHealthVisible(ownBar);
      localFallback.Update(player, false);
      bool fallback = !Hud.IsUserHidden() && localFallback.HasVisibleContent;
      ScreenCoordinates.PlaceAbove(localFallback.Root, controller.Camera,
                                     player.GetTopPoint() +
                                       Vector3.up * (PresentationTokens.Current.headOffset + RemotePlayerPresentation.LocalLift),
                                     fallback);
      // When no native bar exists, the visible fallback becomes the anchor that the stealth
      // indicator follows.
      if (!playerBar && localFallback.Root.gameObject.activeSelf) playerBar = localFallback.Root;
    }
    if (!windowOpen && playerBar) stealth.Update(hud, playerBar);
    else stealth.Restore();
    enemies.Update(controller.Camera, player, hud, root, settings.EnemyGroundRings.Value);
    if (settings.PlayerGroundRing.Value && !Hud.IsUserHidden()) playerRing.Update(player);
    else playerRing.Hide();
    // When a window is open, or the target is a boss whose native bar is active, Show receives
    // null instead of the overhead bar.
    var nativeBoss = target != null && target.IsBoss() ? EnemyPresentation.NativeBar(target) : null;
    if (target == null) targetHealth.Dispose();
    else targetHealth.Show(!windowOpen && !(nativeBoss && nativeBoss.activeInHierarchy) ?
      enemies.OverheadBar(target) : null, root, target, controller.Camera);
  }

  void Create(Hud hud) {
    owner = hud;
    var go = new GameObject("IsometricHud", typeof(RectTransform), typeof(Canvas));
    canvas = go.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    // Draw just below the Hud's root canvas and match its scale.
    var parentCanvas = hud.GetComponentInParent<Canvas>();
    // With no parent canvas the order falls back to -1.
    canvas.sortingOrder = parentCanvas ? parentCanvas.rootCanvas.sortingOrder - 1 : -1;
    if (parentCanvas) canvas.scaleFactor = parentCanvas.rootCanvas.scaleFactor;
    root = go.GetComponent<RectTransform>(); Canvas.ForceUpdateCanvases();
  }

  internal void Suspend() {
    selection.Clear();
    stealth.Restore();
    enemies.Dispose();
    players.Dispose();
    loot.Clear();
    playerRing.Dispose();
    targetHealth.Dispose();
    localFallback?.Dispose();
    localFallback = null;
    // Clearing root makes the next Update's null check call Create again.
    if (root) UnityEngine.Object.Destroy(root.gameObject);
    root = null; canvas = null; owner = null;
  }
}

// KeyHints owns a set of input-prompt containers. Hide them with a CanvasGroup at zero alpha,
// remembering the original alpha and removing any group added here on restore; their
// anchors, positions and parents stay untouched.
sealed class KeyHintVisibility {
  /// <summary>
  /// The alpha seen before the first Hide, and whether the CanvasGroup was added by Hide.
  /// </summary>
  readonly Dictionary<CanvasGroup, (float alpha, bool created)> groups = new();
  internal void Hide(KeyHints hints) {
    if (!hints) return;
    foreach (var field in Fields) {
      if (field?.GetValue(hints) is not GameObject go || !go) continue;
      var group = go.GetComponent<CanvasGroup>();
      bool created = !group;
      if (!group) group = go.AddComponent<CanvasGroup>();
      // Only the first snapshot is kept, so a repeated Hide cannot record the zero it set as the
      // original alpha.
      if (!groups.ContainsKey(group)) groups.Add(group, (group.alpha, created));
      group.alpha = 0f;
    }
  }
  internal void Restore() {
    foreach (var pair in groups) {
      if (!pair.Key) continue;
      pair.Key.alpha = pair.Value.alpha;
      // Only groups added by Hide are destroyed; groups that already existed keep their component
      // with the restored alpha.
      if (pair.Value.created) UnityEngine.Object.Destroy(pair.Key);
    }
    groups.Clear();
  }
  static readonly string[] Names = {
    "m_buildHints", "m_combatHints", "m_inventoryHints", "m_inventoryWithContainerHints",
    "m_fishingHints", "m_barberHints", "m_radialHints"
  };
  /// <summary>
  /// A name that resolves to no field leaves a null entry, which Hide skips through its
  /// null-conditional check.
  /// </summary>
  static readonly FieldInfo[] Fields =
    Array.ConvertAll(Names, name => AccessTools.Field(typeof(KeyHints), name));
}
