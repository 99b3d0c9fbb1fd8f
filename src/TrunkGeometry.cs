/*
 * Builds a hidden proxy renderer for each tree mesh renderer, holding only the triangles near the
 * tree's vertical axis and low on the trunk. Prepare captures each renderer once. Show enables the
 * proxies whose sources are not currently drawn normally, Hide turns them off again, and Retain
 * destroys proxies for renderers no longer listed. Dispose hides everything and releases every
 * proxy.
 */
namespace IsometricView;

using System;
using UnityEngine;
using UnityEngine.Rendering;
using Mathf = UnityEngine.Mathf;
using System.Collections.Generic;
using Object = UnityEngine.Object;

internal sealed class TrunkGeometry : IDisposable {
  private readonly Dictionary<Renderer, MeshRenderer> copies = new();
  private readonly List<Renderer> expired = new();
  private readonly List<MeshRenderer> visible = new();
  private readonly MaterialPropertyBlock properties = new();
  internal void Prepare(Renderer source, Transform tree) {
    if (copies.ContainsKey(source) || source is not MeshRenderer) {return;}
    // The renderer is recorded as null before any work, so one without a mesh, without trunk
    // triangles, or that threw is never retried.
    copies[source] = null;
    var filter = source.GetComponent<MeshFilter>();
    if (!filter || !filter.sharedMesh) {return;}
    Mesh mesh = null;
    GameObject proxy = null;
    try {
      var channels = MeshChannels.ForRenderer(filter.sharedMesh, source);
      var localToTree = tree.worldToLocalMatrix * source.localToWorldMatrix;
      var kept = new List<int>();
      var triangles = new List<int[]>();
      // Takes the world height of the bounds, clamps it to 0.6..2 and converts it to tree-local
      // units: a 12-unit renderer gives 1.02, a 30-unit one is capped at 2, and a tree scaled by 2
      // halves the result.
      var radius = Mathf.Clamp(source.bounds.size.y * 0.085f, 0.6f, 2f) / Mathf.Max(0.01f, Mathf.Abs(tree.lossyScale.x));
      foreach (var original in channels.Triangles) {
        kept.Clear();
        for (var j = 0; j < original.Length; j += 3) {
          var a = localToTree.MultiplyPoint3x4(channels.Positions[original[j]]);
          var b = localToTree.MultiplyPoint3x4(channels.Positions[original[j + 1]]);
          var c = localToTree.MultiplyPoint3x4(channels.Positions[original[j + 2]]);
          // Keeps a triangle when all three corners lie within the radius of the tree's local y
          // axis and its lowest corner is at most 8 tree-local units up.
          if (Mathf.Min(a.y, b.y, c.y) <= 8f && Inside(a, radius) && Inside(b, radius) && Inside(c, radius)) {
            kept.Add(original[j]); kept.Add(original[j + 1]); kept.Add(original[j + 2]);
          }
        }
        // Each source submesh keeps its slot even when empty, so submesh indices still line up
        // with the source's materials.
        triangles.Add(kept.ToArray());
      }
      if (!triangles.Exists(value => value.Length != 0)) {return;}
      // The full vertex arrays are reused and dropped vertices simply go unreferenced; 32-bit
      // indices allow more than 65535 vertices.
      mesh = new Mesh {name = "Isometric trunk", indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave};
      mesh.vertices = channels.Positions;
      if (channels.Normals != null && channels.Normals.Length != 0) {mesh.normals = channels.Normals;}
      if (channels.Tangents != null && channels.Tangents.Length != 0) {mesh.tangents = channels.Tangents;}
      if (channels.Colors != null && channels.Colors.Length != 0) {mesh.colors = channels.Colors;}
      for (var i = 0; i < channels.Uv.Length; i++) {if (channels.Uv[i] != null && channels.Uv[i].Length != 0) {mesh.SetUVs(i, new List<Vector4>(channels.Uv[i]));}}
      mesh.subMeshCount = triangles.Count;
      // Bounds are skipped per submesh and computed once after all are set.
      for (var i = 0; i < triangles.Count; i++) {mesh.SetTriangles(triangles[i], i, false);}
      mesh.RecalculateBounds();
      proxy = new GameObject("Isometric captured bark") {hideFlags = HideFlags.HideAndDontSave, layer = source.gameObject.layer};
      proxy.transform.SetParent(source.transform, false);
      proxy.AddComponent<FadeProxyMarker>();
      proxy.AddComponent<MeshFilter>().sharedMesh = mesh;
      var renderer = proxy.AddComponent<MeshRenderer>();
      // The proxy starts disabled, and only Show turns it on.
      renderer.enabled = false;
      renderer.sharedMaterials = source.sharedMaterials;
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      renderer.receiveShadows = source.receiveShadows;
      renderer.lightProbeUsage = source.lightProbeUsage;
      renderer.probeAnchor = source.probeAnchor;
      copies[source] = renderer;
    } catch (Exception failure) {
      // On failure, partial objects are destroyed and the entry stays null, leaving the source
      // without a proxy.
      if (proxy) {Object.Destroy(proxy);}
      if (mesh) {Object.Destroy(mesh);}
      Plugin.Instance?.Warn("Keeping original tree reveal for " + source.name + ": " + failure.Message);
    }
  }
  private static bool Inside(Vector3 p, float r) => p.x * p.x + p.z * p.z <= r * r;
  internal void Show(HashSet<Renderer> sources) {
    foreach (var source in sources) {
      // A proxy is shown only while its source is forced off or shadows-only. The source's
      // property block is copied so per-renderer properties match.
      if (!source || (!source.forceRenderingOff && source.shadowCastingMode != ShadowCastingMode.ShadowsOnly) || !copies.TryGetValue(source, out var copy) || !copy) {continue;}
      source.GetPropertyBlock(properties);
      copy.SetPropertyBlock(properties);
      copy.enabled = true;
      // visible holds every proxy enabled since the last Hide.
      visible.Add(copy);
    }
  }
  internal void Hide() {foreach (var copy in visible) {if (copy) {copy.enabled = false;}} visible.Clear();}
  private void Remove(Renderer source) {
    var copy = copies[source];
    if (copy) {
      // The mesh is destroyed explicitly because destroying the GameObject does not release it.
      Object.Destroy(copy.GetComponent<MeshFilter>().sharedMesh);
      Object.Destroy(copy.gameObject);
    }
    copies.Remove(source);
  }
  internal void Retain(HashSet<Renderer> sources) {
    expired.Clear();
    // Destroyed renderers are dropped along with unlisted ones.
    foreach (var source in copies.Keys) {if (!source || !sources.Contains(source)) {expired.Add(source);}}
    foreach (var source in expired) {Remove(source);}
  }
  public void Dispose() {Hide(); Retain(new HashSet<Renderer>());}
}
