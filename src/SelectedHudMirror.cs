/*
 * Draws a copy of a HUD bar's UI subtree under another RectTransform and rebuilds it on every
 * canvas render pass. Show records the bar, its character and camera. On first use it also creates
 * a host object and subscribes Render to Canvas.willRenderCanvases, so Dispose is needed to
 * unsubscribe. Render sizes and places the host, then RenderNode walks the bar's hierarchy,
 * reusing one mirror per original Transform and copying text, meshes, materials, colors and
 * RectMask2D clipping onto it. Mirrors whose originals were not reached in a pass are destroyed at
 * the end of that pass.
 */
namespace IsometricView;

using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

internal sealed class SelectedHudMirror {
  /// <summary>
  /// Keeps one mirror per original Transform across passes; current holds the originals reached in
  /// the present pass, and expired holds the leftovers to delete.
  /// </summary>
  private readonly Dictionary<Transform, RectTransform> nodes = new();
  private readonly HashSet<Transform> current = new();
  private readonly List<Transform> expired = new();
  /// <summary>
  /// Scratch buffer for GetWorldCorners in ApplyClip, reused for every mask.
  /// </summary>
  private readonly Vector3[] corners = new Vector3[4];
  private RectTransform host;
  private RectTransform source;
  private Canvas canvas;
  private Camera camera;
  private Character target;
  internal void Show(GameObject bar, RectTransform parent, Character character, Camera renderCamera) {
    target = character;
    camera = renderCamera;
    source = bar ? bar.transform as RectTransform : null;
    // A missing bar hides any existing mirror but keeps the host and the subscription, so a later
    // Show reuses them.
    if (!source) {
      if (host) {host.gameObject.SetActive(false);}
      return;
    }
    if (!host) {
      host = new GameObject("SelectedHudMirror", typeof(RectTransform)).GetComponent<RectTransform>();
      host.SetParent(parent, false);
      host.anchorMin = host.anchorMax = new Vector2(0.5f, 1f);
      canvas = parent.GetComponentInParent<Canvas>();
      Canvas.willRenderCanvases += Render;
    }
    host.gameObject.SetActive(true);
  }
  private void Render() {
    // Any failed condition hides the host, and only Show makes it active again.
    if (!host || !source || !source.gameObject.activeInHierarchy || Hud.IsUserHidden() || !TargetPicker.OnScreen(target, camera)) {
      if (host) {host.gameObject.SetActive(false);}
      return;
    }
    host.pivot = source.pivot;
    host.sizeDelta = source.rect.size;
    Vector3 sourceScale = source.lossyScale, parentScale = host.parent.lossyScale;
    // Doubles the bar's world scale, expressed relative to the parent: a bar at world scale 0.5
    // under a parent at 1 gives local scale 1. The 0.001 floor avoids division by zero.
    host.localScale = new Vector3(2f * sourceScale.x / Mathf.Max(0.001f, parentScale.x), 2f * sourceScale.y / Mathf.Max(0.001f, parentScale.y), 1f);
    // Puts the rect's horizontal center on the top-center anchor and its top edge targetTopOffset
    // below it: with center.x 10, yMax 20, scale 2 and offset 5 the position is (-20, -45).
    host.anchoredPosition = new Vector2(-source.rect.center.x * host.localScale.x, -PresentationTokens.Current.targetTopOffset - source.rect.yMax * host.localScale.y);
    Canvas nativeCanvas = source.GetComponentInParent<Canvas>();
    // Meshes copied from the bar's canvas may use extra vertex channels that canvas provides, so
    // the mirror canvas gains those flags; flags are only added here, never removed.
    if (nativeCanvas) {canvas.additionalShaderChannels |= nativeCanvas.additionalShaderChannels;}
    current.Clear();
    RenderNode(source, host, 0);
    expired.Clear();
    // Stale keys are collected first because entries cannot be removed from the dictionary while
    // it is being enumerated.
    foreach (var node in nodes) {if (!current.Contains(node.Key)) {expired.Add(node.Key);}}
    foreach (var stale in expired) {
      var mirror = nodes[stale];
      if (mirror) {
        // Deactivation hides the copy at once, while Destroy is deferred.
        mirror.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(mirror.gameObject);
      }
      nodes.Remove(stale);
    }
  }
  private void RenderNode(Transform original, RectTransform parent, int order) {
    current.Add(original);
    if (!nodes.TryGetValue(original, out var mirror)) {
      mirror = new GameObject("HudVisual", typeof(RectTransform), typeof(CanvasRenderer)).GetComponent<RectTransform>();
      mirror.SetParent(parent, false);
      nodes.Add(original, mirror);
    }
    // order counts only the children that get mirrored, so sibling order follows the original even
    // when submesh children are skipped.
    if (mirror.GetSiblingIndex() != order) {mirror.SetSiblingIndex(order);}
    if (original is RectTransform rect) {
      mirror.pivot = rect.pivot;
      mirror.sizeDelta = rect.rect.size;
    }
    // The root copy stays at identity because host already carries the bar's placement and scale.
    // Source-local coordinates therefore equal host-local ones, which ApplyClip relies on.
    mirror.localPosition = original == source ? Vector3.zero : original.localPosition;
    mirror.localRotation = original == source ? Quaternion.identity : original.localRotation;
    mirror.localScale = original == source ? Vector3.one : original.localScale;
    mirror.gameObject.SetActive(original.gameObject.activeSelf);
    // Children of an inactive original are not visited, so their mirrors miss current and are
    // destroyed at the end of the pass.
    if (!original.gameObject.activeSelf) {return;}
    var text = original.GetComponent<TextMeshProUGUI>();
    if (text) {CopyText(text, mirror);} else {CopyRenderer(original.GetComponent<CanvasRenderer>(), mirror.GetComponent<CanvasRenderer>());}
    int childOrder = 0;
    for (var i = 0; i < original.childCount; i++) {
      var child = original.GetChild(i);
      // Submesh children of a text object are skipped because the copied text component generates
      // its own geometry from the text.
      if (text && child.GetComponent<TMP_SubMeshUI>()) {continue;}
      RenderNode(child, mirror, childOrder++);
    }
  }
  private void CopyText(TextMeshProUGUI original, RectTransform node) {
    var copy = node.GetComponent<TextMeshProUGUI>();
    if (!copy) {copy = node.gameObject.AddComponent<TextMeshProUGUI>();}
    copy.raycastTarget = false;
    copy.enabled = original.isActiveAndEnabled;
    if (!copy.enabled || !original.font) {return;}
    copy.font = original.font;
    copy.fontSharedMaterial = original.fontSharedMaterial;
    copy.fontSize = original.fontSize;
    copy.fontStyle = original.fontStyle;
    copy.alignment = original.alignment;
    copy.margin = original.margin;
    copy.overflowMode = original.overflowMode;
    copy.richText = original.richText;
    // Alpha is multiplied by the inherited alpha because the mirror does not sit under the bar's
    // ancestors: color alpha 0.8 with inherited 0.5 gives 0.4.
    copy.color = new Color(original.color.r, original.color.g, original.color.b, original.color.a * original.canvasRenderer.GetInheritedAlpha());
    copy.text = original.text;
    ApplyClip(original.canvasRenderer, copy.canvasRenderer);
  }
  private void CopyRenderer(CanvasRenderer original, CanvasRenderer copy) {
    // Reuses the mesh the original renderer already holds. A culled renderer, one with no
    // materials, or an empty mesh clears the copy instead.
    Mesh mesh = original && !original.cull && original.materialCount > 0 ? original.GetMesh() : null;
    if (!mesh || mesh.vertexCount == 0) {
      copy.Clear();
      copy.hasPopInstruction = false;
      return;
    }
    copy.SetMesh(mesh);
    copy.materialCount = original.materialCount;
    for (var i = 0; i < original.materialCount; i++) {copy.SetMaterial(original.GetMaterial(i), i);}
    var graphic = original.GetComponent<Graphic>();
    copy.SetTexture(graphic ? graphic.mainTexture : null);
    copy.SetAlphaTexture(graphic as Image is {} image && image.overrideSprite ? image.overrideSprite.associatedAlphaSplitTexture : null);
    var color = original.GetColor();
    color.a *= original.GetInheritedAlpha();
    copy.SetColor(color);
    // Pop materials are copied with their flag so the copy issues the same pop pass as the
    // original.
    copy.hasPopInstruction = original.hasPopInstruction;
    copy.popMaterialCount = original.popMaterialCount;
    for (var i = 0; i < original.popMaterialCount; i++) {copy.SetPopMaterial(original.GetPopMaterial(i), i);}
    ApplyClip(original, copy);
  }
  private void ApplyClip(CanvasRenderer original, CanvasRenderer copy) {
    // Cleared first so a copy whose original lost its masks does not keep an old clip rect.
    copy.DisableRectClipping();
    if (!original.hasRectClipping) {return;}
    var clip = new Rect();
    var clipped = false;
    for (var parent = original.transform.parent; parent; parent = parent.parent) {
      var mask = parent.GetComponent<RectMask2D>();
      if (!mask || !mask.isActiveAndEnabled) {continue;}
      mask.rectTransform.GetWorldCorners(corners);
      // Corner 0 is bottom-left and corner 2 is top-right. Each goes from world space to bar-local
      // space, then through host into the mirror canvas's local space.
      Vector2 minimum = canvas.transform.InverseTransformPoint(host.TransformPoint(source.InverseTransformPoint(corners[0])));
      Vector2 maximum = canvas.transform.InverseTransformPoint(host.TransformPoint(source.InverseTransformPoint(corners[2])));
      if (clipped) {
        minimum = Vector2.Max(minimum, clip.min);
        maximum = Vector2.Min(maximum, clip.max);
      }
      // Max keeps the size non-negative: masks spanning x 0..100 and 150..200 give min 150 and max
      // 100, stored as a zero-width rect at 150.
      clip = Rect.MinMaxRect(minimum.x, minimum.y, Mathf.Max(minimum.x, maximum.x), Mathf.Max(minimum.y, maximum.y));
      clipped = true;
    }
    if (!clipped) {return;}
    copy.EnableRectClipping(clip);
    copy.clippingSoftness = original.clippingSoftness;
  }
  internal void Dispose() {
    // Unsubscribing first stops Render running against released objects; destroying host also
    // destroys every mirror under it.
    Canvas.willRenderCanvases -= Render;
    if (host) {
      host.gameObject.SetActive(false);
      UnityEngine.Object.Destroy(host.gameObject);
    }
    host = null; source = null; canvas = null; camera = null; target = null;
    nodes.Clear(); current.Clear(); expired.Clear();
  }
}
