/*
 * Draws a closed line ring on the ground around a character, dropping each of 40 points onto
 * nearby surfaces with a downward raycast. The LineRenderer and its material are created on the
 * first Update that finds the shader. Points are then resampled at most every 0.1 seconds unless
 * the character has moved more than 0.1 units. Hide only disables the line; Dispose destroys both
 * the line and the material.
 */
namespace IsometricView;

using UnityEngine;

internal sealed class SurfaceRing {
  private const int Segments = 40;
  private static readonly int GroundMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid", "Default_small", "vehicle");
  /// <summary>
  /// The extra slot repeats the first point to close the loop.
  /// </summary>
  private readonly Vector3[] points = new Vector3[Segments + 1];
  private LineRenderer line;
  private Material material;
  private Vector3 sampledPosition;
  private float nextSample;
  private readonly bool playerRing;
  internal SurfaceRing(bool playerRing = false) {this.playerRing = playerRing;}
  internal void Update(Character character) {
    if (!line) {
      var shader = Shader.Find("Hidden/Internal-Colored");
      if (!shader) {return;}
      material = MakeMaterial(shader);
      line = new GameObject("Isometric hostile surface ring", typeof(FadeProxyMarker)).AddComponent<LineRenderer>();
      line.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
      line.sharedMaterial = material;
      line.useWorldSpace = true;
      line.positionCount = points.Length;
      // Width and material color are read only once, when the line is created.
      line.startWidth = line.endWidth = PresentationTokens.Current.ringWidth;
      line.startColor = line.endColor = Color.white;
      line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      line.receiveShadows = false;
    }
    Vector3 center = character.transform.position;
    // The line is re-enabled before the throttle check, so a ring hidden by Hide shows again even
    // without a resample.
    line.enabled = true;
    // A squared distance of 0.01 equals a movement of 0.1 units.
    if (Time.unscaledTime < nextSample && (center - sampledPosition).sqrMagnitude <= 0.01f) {return;}
    // A character radius of 0.3 with ringOffset 0.05 gives 0.45, because the 0.4 floor applies
    // before the offset.
    float radius = Mathf.Max(0.4f, character.GetRadius()) + PresentationTokens.Current.ringOffset;
    for (var i = 0; i < Segments; i++) {
      var angle = i * Mathf.PI * 2f / Segments;
      var raw = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
      // Casts from 1.5 above the circle point over 5 units, so surfaces from 1.5 above to 3.5
      // below are found. Hits are lifted along their normal by ringOffset, and misses float
      // ringOffset above the flat point.
      points[i] = Physics.Raycast(raw + Vector3.up * 1.5f, Vector3.down, out var hit, 5f, GroundMask, QueryTriggerInteraction.Ignore)
        ? hit.point + hit.normal * PresentationTokens.Current.ringOffset
        : raw + Vector3.up * PresentationTokens.Current.ringOffset;
    }
    points[Segments] = points[0];
    line.SetPositions(points);
    sampledPosition = center;
    nextSample = Time.unscaledTime + 0.1f;
  }
  private Material MakeMaterial(Shader shader) {
    var value = new Material(shader) {hideFlags = HideFlags.HideAndDontSave};
    value.SetColor("_Color", playerRing ? PresentationTokens.Current.playerRingColor : PresentationTokens.Current.threatColor);
    value.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
    value.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
    // Alpha blending with no culling, no depth writes and a LessEqual depth test: closer geometry
    // hides the ring, but the ring occludes nothing.
    value.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
    value.SetInt("_ZWrite", 0);
    value.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
    return value;
  }
  internal void Hide() {if (line) {line.enabled = false;}}
  internal void Dispose() {
    if (line) {UnityEngine.Object.Destroy(line.gameObject);}
    if (material) {UnityEngine.Object.Destroy(material);}
    line = null; material = null;
  }
}
