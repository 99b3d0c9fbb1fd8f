/*
 * Moves a Hud's stealth bar and three indicator icons so they stack against a given health bar,
 * using heights from ScreenSpaceMath.StealthOffsets. Each element's anchoredPosition3D is saved
 * the first time it is moved. Restore writes those positions back, and Update also calls it when
 * given a different Hud.
 */
namespace IsometricView;

using UnityEngine;
using System.Collections.Generic;

internal sealed class StealthIndicatorPosition {
  private readonly Dictionary<RectTransform, Vector3> positions = new();
  private readonly List<RectTransform> icons = new();
  private Hud owner;
  internal void Update(Hud hud, RectTransform health) {
    if (owner != hud) {
      Restore();
      owner = hud;
    }
    icons.Clear();
    Add(hud.m_targetedAlert);
    Add(hud.m_targeted);
    Add(hud.m_hidden);
    var bar = hud.m_stealthBar ? hud.m_stealthBar.transform as RectTransform : null;
    // Heights are expressed in the health bar's vertical scale, and the floor avoids dividing by
    // zero.
    var healthScale = Mathf.Max(0.001f, health.lossyScale.y);
    float iconHeight = 0f;
    foreach (var icon in icons) {iconHeight = Mathf.Max(iconHeight, icon.rect.height * icon.lossyScale.y / healthScale);}
    var barHeight = bar ? bar.rect.height * bar.lossyScale.y / healthScale : 0f;
    var offsets = ScreenSpaceMath.StealthOffsets(health.rect.height, PresentationTokens.Current.stealthGap, barHeight, iconHeight);
    if (bar) {Place(bar, health, offsets.X);}
    foreach (var icon in icons) {Place(icon, health, offsets.Y);}
  }
  private void Add(GameObject node) {var rect = node ? node.transform as RectTransform : null; if (rect) {icons.Add(rect);}}
  private void Place(RectTransform rect, RectTransform health, float height) {
    if (!positions.ContainsKey(rect)) {positions.Add(rect, rect.anchoredPosition3D);}
    var local = rect.TransformVector(rect.rect.center);
    // Moves the element so its rect center lands at height along the health bar's local y axis,
    // measured from the health bar's pivot.
    rect.position = health.TransformPoint(new Vector3(0, height, 0)) - local;
  }
  internal void Restore() {
    foreach (var pair in positions) {if (pair.Key) {pair.Key.anchoredPosition3D = pair.Value;}}
    positions.Clear();
    icons.Clear();
    owner = null;
  }
}
