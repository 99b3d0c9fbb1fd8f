/*
 * Replaces the walls of a room cutaway with hidden surrogate renderers whose meshes are cut at a
 * height, along section runs or by a dungeon slice, and shows them frame by frame. Prepare
 * compares the room's Generation and Version counters with its own. A new generation drops cache
 * entries whose renderers died or left the cut set. A new version rebuilds the active list,
 * reusing cached surrogates that still match and queueing the rest by distance from the focus, and
 * queued builds are spread over calls within a small time budget. SetVisible toggles the
 * surrogates and copies property blocks, SelectedLod filters by the LOD level in use, and Dispose
 * releases everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace IsometricView
{
    internal sealed class RoomCutawayRenderer
    {
        /// <summary>
        /// Source renderers that have an active surrogate for the current version; cleared and
        /// refilled whenever the version changes.
        /// </summary>
        internal readonly HashSet<Renderer> CutSources = new HashSet<Renderer>();
        /// <summary>
        /// Built surrogates per source renderer, up to eight variants each, oldest first; a variant
        /// is reused while its mesh, height, sections, dungeon slice and transform still match.
        /// </summary>
        private readonly Dictionary<Renderer, List<Lower>> cache = new Dictionary<Renderer, List<Lower>>();
        /// <summary>
        /// Cut meshes keyed by the string from Key, each with a count of the surrogates using it;
        /// Release destroys the mesh when the count reaches zero.
        /// </summary>
        private readonly Dictionary<string, SharedGeometry> geometry = new Dictionary<string, SharedGeometry>();
        /// <summary>
        /// Surrogates chosen for the current version; SetVisible only touches these.
        /// </summary>
        private readonly List<Lower> active = new List<Lower>();
        /// <summary>
        /// Cuts with no matching cached surrogate, sorted foreground first and then nearest first;
        /// nextPending is the index of the next one to build.
        /// </summary>
        private readonly List<(Renderer Renderer, float Height, List<SectionRun> Sections)> pending = new List<(Renderer Renderer, float Height, List<SectionRun> Sections)>();
        private readonly List<Renderer> ordered = new List<Renderer>();
        /// <summary>
        /// Builds that threw, keyed by renderer, height in thousandths and a hash of sections and
        /// dungeon slice; they are not retried until the generation changes.
        /// </summary>
        private readonly HashSet<(Renderer, int, int)> failed = new HashSet<(Renderer, int, int)>();
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// LOD choice per group, computed at most once per shown frame and cleared at the start of
        /// SetVisible(true).
        /// </summary>
        private readonly Dictionary<LODGroup, (LOD[] Levels, int Index)> selectedLods = new Dictionary<LODGroup, (LOD[] Levels, int Index)>();
        private int nextPending;
        /// <summary>
        /// Both counters start at -1, so the first Prepare takes both branches unless the room's
        /// counters are also -1.
        /// </summary>
        private int version = -1;
        private int generation = -1;

        /// <summary>
        /// Keeps the cache in step with the room and advances the build queue; when both counters
        /// are unchanged and the queue is empty it returns without work.
        /// </summary>
        internal void Prepare(RoomCutawayController room)
        {
            if (generation != room.Generation)
            {
                failed.Clear();
                generation = room.Generation;
                List<Renderer> stale = new List<Renderer>();
                foreach (KeyValuePair<Renderer, List<Lower>> pair in cache)
                {
                    // An entry is stale when its renderer was destroyed, or when it was built for
                    // a dungeon slice and the renderer is no longer cut; non-dungeon entries of
                    // renderers outside the cut set stay cached for later reuse.
                    if (!pair.Key || pair.Value.Count > 0 && pair.Value[0].Dungeon != null && !room.Cuts.ContainsKey(pair.Key))
                    {
                        stale.Add(pair.Key);
                    }
                }
                // Removal runs as a second pass because the dictionary can't be modified while it
                // is being enumerated.
                foreach (Renderer renderer in stale)
                {
                    foreach (Lower candidate in cache[renderer])
                    {
                        Release(candidate);
                    }
                    cache.Remove(renderer);
                }
            }
            if (version != room.Version)
            {
                // Hides every surrogate of the old version before the active list is cleared; with
                // visible false the null camera is never reached.
                SetVisible(false, null, room);
                version = room.Version;
                CutSources.Clear();
                active.Clear();
                pending.Clear();
                nextPending = 0;
                ordered.Clear();
                ordered.AddRange(room.Cuts.Keys);
                // Sorting by instance ID makes the match-and-queue pass independent of dictionary
                // order.
                ordered.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
                foreach (Renderer renderer in ordered)
                {
                    if (!renderer)
                    {
                        continue;
                    }
                    // A missing entry leaves sections null, which selects the plain horizontal cut
                    // in Build.
                    room.Sections.TryGetValue(renderer, out List<SectionRun> sections);
                    float height = room.Cuts[renderer];
                    Mesh native = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                    Lower entry = null;
                    if (cache.TryGetValue(renderer, out List<Lower> entries))
                    {
                        foreach (Lower candidate in entries)
                        {
                            // Height must match within 0.01 and each matrix element within 0.0001;
                            // NativeMesh is the renderer's own MeshFilter mesh, so a swapped mesh
                            // forces a rebuild.
                            if (candidate.NativeMesh == native && Mathf.Abs(candidate.Height - height) < 0.01f && SameSections(candidate.Sections, sections) && Nullable.Equals(candidate.Dungeon, room.DungeonSection) && SameMatrix(candidate.Basis, renderer.localToWorldMatrix))
                            {
                                entry = candidate;
                                break;
                            }
                        }
                    }
                    if (entry != null)
                    {
                        Activate(entry);
                    }
                    else
                    {
                        pending.Add((renderer, height, sections));
                    }
                }
                Dictionary<Renderer, float> priority = new Dictionary<Renderer, float>();
                foreach ((Renderer Renderer, float Height, List<SectionRun> Sections) candidate in pending)
                {
                    // Foreground renderers get -1 so they sort before any squared distance, which
                    // is never negative; the rest rank by squared distance from the focus to the
                    // nearest point of their bounds, zero when the focus is inside.
                    priority[candidate.Renderer] = room.IsForeground(candidate.Renderer) ? -1f : (candidate.Renderer.bounds.ClosestPoint(room.Focus) - room.Focus).sqrMagnitude;
                }
                pending.Sort((a, b) =>
                {
                    int comparison = priority[a.Renderer].CompareTo(priority[b.Renderer]);
                    // Instance ID breaks ties so the build order is deterministic.
                    return comparison != 0 ? comparison : a.Renderer.GetInstanceID().CompareTo(b.Renderer.GetInstanceID());
                });
            }
            if (nextPending >= pending.Count)
            {
                return;
            }
            Stopwatch clock = Stopwatch.StartNew();
            int prepared = 0;
            // At most three items per call, and after the first only while under 2 ms, so at least
            // one item advances per call; destroyed or failed items also count toward the three.
            while (nextPending < pending.Count && prepared < 3 && (prepared == 0 || clock.Elapsed.TotalMilliseconds < 2.0))
            {
                (Renderer Renderer, float Height, List<SectionRun> Sections) step = pending[nextPending++];
                ++prepared;
                if (!step.Renderer)
                {
                    continue;
                }
                Lower candidate = Build(step.Renderer, step.Height, step.Sections, room.IsFrame(step.Renderer), room.DungeonSection);
                if (candidate == null)
                {
                    continue;
                }
                if (!cache.TryGetValue(step.Renderer, out List<Lower> entries))
                {
                    cache[step.Renderer] = entries = new List<Lower>();
                }
                // Keeps at most eight variants per renderer by releasing the oldest, which sits at
                // index 0 because new ones are appended.
                if (entries.Count >= 8)
                {
                    Release(entries[0]);
                    entries.RemoveAt(0);
                }
                entries.Add(candidate);
                Activate(candidate);
            }
        }

        private void Activate(Lower entry)
        {
            active.Add(entry);
            CutSources.Add(entry.Source);
        }

        /// <summary>
        /// Compares all 16 elements with an absolute tolerance of 0.0001.
        /// </summary>
        private static bool SameMatrix(Matrix4x4 a, Matrix4x4 b)
        {
            for (int index = 0; index < 16; index++)
            {
                if (Mathf.Abs(a[index] - b[index]) > 0.0001f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Two null lists are equal and one null is not; otherwise runs must match in order on all
        /// four fields.
        /// </summary>
        private static bool SameSections(List<SectionRun> a, List<SectionRun> b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int index = 0; index < a.Count; index++)
            {
                if (a[index].From != b[index].From || a[index].To != b[index].To || a[index].Front != b[index].Front || a[index].AlongX != b[index].AlongX)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A cut mesh shared by surrogates that produced the same key, with its user count.
        /// </summary>
        private sealed class SharedGeometry
        {
            internal Mesh Mesh;
            internal int Users;
        }

        /// <summary>
        /// One surrogate: a hidden GameObject with a MeshRenderer drawing the cut mesh, plus the
        /// inputs it was built from so Prepare can test it for reuse.
        /// </summary>
        private sealed class Lower
        {
            internal Renderer Source;
            internal Mesh Mesh;
            internal MeshRenderer Renderer;
            internal GameObject Object;
            internal float Height;
            internal List<SectionRun> Sections;
            internal Mesh NativeMesh;
            internal Matrix4x4 Basis;
            internal Piece Piece;
            internal DungeonSlice? Dungeon;
            internal int MaterialCount;
            internal string GeometryKey;
            internal LODGroup Group;
        }

        /// <summary>
        /// Returns null when the renderer has no usable mesh, when a build with the same failure
        /// key already failed, or when the build throws.
        /// </summary>
        private Lower Build(Renderer source, float height, List<SectionRun> sections, bool frame, DungeonSlice? dungeon)
        {
            Mesh native = source.GetComponent<MeshFilter>()?.sharedMesh;
            Mesh nativeCutMesh = native;
            Matrix4x4 nativeBasis = source.localToWorldMatrix;
            Matrix4x4 basis = source.localToWorldMatrix;
            // Hash of section boundaries, sides and dungeon slice; together with renderer and
            // height it forms the failure key.
            int structureHash = 0;
            if (sections != null)
            {
                foreach (SectionRun run in sections)
                {
                    structureHash = unchecked(structureHash * 397 ^ run.From.GetHashCode() ^ run.To.GetHashCode() ^ (run.Front ? 1 : 0));
                }
            }
            if (dungeon != null)
            {
                structureHash = unchecked(structureHash * 397 ^ dungeon.Value.GetHashCode());
            }
            (Renderer, int, int) key = (source, Mathf.RoundToInt(height * 1000f), structureHash);
            bool staticBasis = false;
            // A statically batched renderer's MeshFilter holds the combined batch mesh, so the
            // matching child mesh is looked up in the piece's prefab instead.
            if (source.isPartOfStaticBatch)
            {
                Piece piece = source.GetComponentInParent<Piece>();
                GameObject prefab = piece && ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject)) : null;
                if (prefab)
                {
                    List<string> path = new List<string>();
                    Transform cursor = source.transform;
                    // Collects child names from the renderer up to, but not including, the piece
                    // root, so the same relative path can be found under the prefab.
                    while (cursor && cursor != piece.transform)
                    {
                        path.Add(cursor.name);
                        cursor = cursor.parent;
                    }
                    path.Reverse();
                    Transform nativeTransform = path.Count == 0 ? prefab.transform : prefab.transform.Find(string.Join("/", path));
                    Mesh candidate = nativeTransform ? nativeTransform.GetComponent<MeshFilter>()?.sharedMesh : null;
                    if (candidate)
                    {
                        Bounds nativeBounds = candidate.bounds;
                        Bounds nativeWorld = new Bounds();
                        bool first = true;
                        Matrix4x4 nativeMatrix = source.transform.localToWorldMatrix;
                        // Transforms the eight corners of the prefab mesh's local bounds through
                        // the renderer's transform, giving a world box to compare with the
                        // renderer's actual bounds.
                        for (int corner = 0; corner < 8; corner++)
                        {
                            Vector3 point = nativeBounds.center + Vector3.Scale(nativeBounds.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                            Vector3 transformed = nativeMatrix.MultiplyPoint3x4(point);
                            if (first)
                            {
                                nativeWorld = new Bounds(transformed, Vector3.zero);
                                first = false;
                            }
                            else
                            {
                                nativeWorld.Encapsulate(transformed);
                            }
                        }
                        // The prefab mesh is accepted only if both box corners lie within max(0.1,
                        // 3% of the bounds diagonal); bounds of 4 by 3 by 0 have diagonal 5 and
                        // tolerance 0.15.
                        float tolerance = Mathf.Max(0.1f, source.bounds.size.magnitude * 0.03f);
                        if ((nativeWorld.min - source.bounds.min).magnitude <= tolerance && (nativeWorld.max - source.bounds.max).magnitude <= tolerance)
                        {
                            nativeCutMesh = candidate;
                            nativeBasis = nativeMatrix;
                            staticBasis = true;
                        }
                    }
                }
            }
            if (!nativeCutMesh || failed.Contains(key))
            {
                return null;
            }
            GameObject surrogate = null;
            Mesh mesh = null;
            string hashKey = null;
            bool shared = false;
            try
            {
                bool fillDungeonRoom = dungeon != null;
                // Row 1 of the local-to-world matrix gives world y from local coordinates, so this
                // plane is zero where world y equals height; with a y translation of 2 and height
                // 3 it is (0, 1, 0, -1), on which local y = 1 lies.
                Vector4 plane = new Vector4(nativeBasis.m10, nativeBasis.m11, nativeBasis.m12, nativeBasis.m13 - height);
                // Geometry is private to this renderer for dungeon slices and for static batches
                // without a resolved prefab mesh; otherwise any renderer with the same mesh,
                // plane, sections and frame flag shares one cut mesh.
                hashKey = Key(nativeCutMesh, fillDungeonRoom || source.isPartOfStaticBatch && !staticBasis ? source.GetInstanceID() : 0, plane, nativeBasis, sections, frame, dungeon);
                shared = geometry.TryGetValue(hashKey, out SharedGeometry shareable);
                if (shared)
                {
                    mesh = shareable.Mesh;
                }
                else
                {
                    // A resolved prefab mesh is read directly; otherwise the channels are taken
                    // from the mesh together with the source renderer.
                    MeshChannels channels = staticBasis ? MeshChannels.Read(nativeCutMesh) : MeshChannels.ForRenderer(nativeCutMesh, source);
                    // Dungeon slice first, then the plain plane cut when there are no sections,
                    // else the section cut.
                    mesh = fillDungeonRoom ? CutMeshBuilder.BuildDungeon(channels, nativeBasis, height, dungeon.Value) : sections == null ? CutMeshBuilder.Build(channels, plane, true, true, frame) : CutMeshBuilder.BuildSections(channels, nativeBasis, height, sections, frame);
                }
                surrogate = new GameObject("Isometric cached room wall") { hideFlags = HideFlags.HideAndDontSave, layer = source.gameObject.layer };
                surrogate.AddComponent<FadeProxyMarker>();
                // When the mesh is in the renderer's local space, the surrogate is parented with
                // an identity local transform so it follows the source.
                if (staticBasis || !source.isPartOfStaticBatch)
                {
                    surrogate.transform.SetParent(source.transform, false);
                    surrogate.transform.localPosition = Vector3.zero;
                    surrogate.transform.localRotation = Quaternion.identity;
                    surrogate.transform.localScale = Vector3.one;
                }
                else
                {
                    // Otherwise it is placed in world space from the matrix, and the build fails
                    // if position, rotation and scale can't reproduce that matrix within 0.001, as
                    // with a sheared hierarchy.
                    surrogate.transform.SetPositionAndRotation(nativeBasis.GetColumn(3), nativeBasis.rotation);
                    surrogate.transform.localScale = nativeBasis.lossyScale;
                    Matrix4x4 local = surrogate.transform.localToWorldMatrix;
                    for (int index = 0; index < 16; index++)
                    {
                        if (Mathf.Abs(local[index] - nativeBasis[index]) > 0.001f)
                        {
                            throw new NotSupportedException("Static batch transform is not representable by a native renderer.");
                        }
                    }
                }
                surrogate.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer nativeRenderer = surrogate.AddComponent<MeshRenderer>();
                // Starts disabled; SetVisible enables it.
                nativeRenderer.enabled = false;
                nativeRenderer.sharedMaterials = source.sharedMaterials;
                nativeRenderer.shadowCastingMode = ShadowCastingMode.Off;
                // Lighting, probe and lightmap settings follow the source so the cut surface is
                // lit the same way.
                nativeRenderer.receiveShadows = source.receiveShadows;
                nativeRenderer.lightProbeUsage = source.lightProbeUsage;
                nativeRenderer.reflectionProbeUsage = source.reflectionProbeUsage;
                nativeRenderer.probeAnchor = source.probeAnchor ? source.probeAnchor : source.transform;
                nativeRenderer.lightmapIndex = source.lightmapIndex;
                nativeRenderer.lightmapScaleOffset = source.lightmapScaleOffset;
                // The user count changes only after every step that can throw, so a failed build
                // leaves the shared table untouched.
                if (shared)
                {
                    shareable.Users++;
                }
                else
                {
                    geometry.Add(hashKey, new SharedGeometry { Mesh = mesh, Users = 1 });
                }
                // Sections are copied so later changes to the room's list can't alter the reuse
                // test; NativeMesh and Basis hold the renderer's own mesh and matrix, which
                // Prepare compares against.
                return new Lower { Source = source, Mesh = mesh, Renderer = nativeRenderer, Object = surrogate, Height = height, Sections = sections == null ? null : new List<SectionRun>(sections), NativeMesh = native, Basis = basis, Piece = source.GetComponentInParent<Piece>(), Dungeon = dungeon, MaterialCount = source.sharedMaterials.Length, GeometryKey = hashKey, Group = source.GetComponentInParent<LODGroup>() };
            }
            catch (Exception exception)
            {
                // Cleans up what this attempt created; a shared mesh belongs to other users and is
                // left alone.
                if (surrogate)
                {
                    Object.Destroy(surrogate);
                }
                if (mesh && !shared)
                {
                    Object.Destroy(mesh);
                }
                failed.Add(key);
                Plugin.Instance?.Warn("Cached room section remains native: " + source.GetComponentInParent<Piece>()?.name + "/" + nativeCutMesh.name + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Combines mesh ID, isolation ID, frame flag and the normalized cut plane; dungeons add
        /// the slice fields and the full matrix, and each section run adds its side and two
        /// normalized boundary planes.
        /// </summary>
        private static string Key(Mesh mesh, int isolated, Vector4 plane, Matrix4x4 matrix, List<SectionRun> sections, bool frame, DungeonSlice? dungeon)
        {
            StringBuilder key = new StringBuilder();
            key.Append(mesh.GetInstanceID()).Append('/').Append(isolated).Append('/').Append(frame);
            Quantize(plane, key);
            if (dungeon != null)
            {
                DungeonSlice value = dungeon.Value;
                key.Append("/dungeon/").Append(value.HideRoof);
                key.Append('/').Append(value.Interior.X).Append('/').Append(value.Interior.Y).Append('/').Append(value.Floor);
                key.Append('/').Append(value.TowardCamera.X).Append('/').Append(value.TowardCamera.Y);
                for (int index = 0; index < 16; index++)
                {
                    key.Append('/').Append(matrix[index]);
                }
            }
            if (sections != null)
            {
                foreach (SectionRun run in sections)
                {
                    // Row 0 gives world x and row 2 world z, so each boundary is the plane where
                    // that coordinate equals From or To.
                    int row = run.AlongX ? 0 : 2;
                    key.Append('/').Append(run.Front);
                    Quantize(new Vector4(matrix[row, 0], matrix[row, 1], matrix[row, 2], matrix[row, 3] - run.From), key);
                    Quantize(new Vector4(matrix[row, 0], matrix[row, 1], matrix[row, 2], matrix[row, 3] - run.To), key);
                }
            }
            return key.ToString();
        }

        private static void Quantize(Vector4 value, StringBuilder key)
        {
            // Dividing by the normal's length makes scaled copies of a plane give the same key;
            // (0, 2, 0, -3) becomes /0/10000/0/-15000.
            float scale = new Vector3(value.x, value.y, value.z).magnitude;
            for (int index = 0; index < 4; index++)
            {
                key.Append('/').Append(Mathf.RoundToInt(value[index] / scale * 10000f));
            }
        }

        /// <summary>
        /// Destroys the surrogate and drops one user of its mesh, destroying the mesh along with
        /// its last user.
        /// </summary>
        private void Release(Lower entry)
        {
            if (entry.Object)
            {
                Object.Destroy(entry.Object);
            }
            if (entry.GeometryKey != null && geometry.TryGetValue(entry.GeometryKey, out SharedGeometry users) && --users.Users <= 0)
            {
                if (users.Mesh)
                {
                    Object.Destroy(users.Mesh);
                }
                geometry.Remove(entry.GeometryKey);
            }
        }

        /// <summary>
        /// Showing needs a live source and surrogate, a source that is still cut, enabled, active
        /// and not forced off, a piece the room doesn't protect, and the source's LOD level being
        /// the one in use.
        /// </summary>
        internal void SetVisible(bool visible, Camera camera, RoomCutawayController room)
        {
            if (visible)
            {
                selectedLods.Clear();
            }
            foreach (Lower entry in active)
            {
                Renderer source = entry.Source;
                bool show = visible && source && entry.Renderer && CutSources.Contains(source) && source.enabled && source.gameObject.activeInHierarchy && !source.forceRenderingOff && !room.ProtectsPiece(entry.Piece) && SelectedLod(entry, camera);
                // show is already false here; this only avoids touching a destroyed renderer.
                if (!entry.Renderer)
                {
                    continue;
                }
                entry.Renderer.enabled = show;
                if (!show)
                {
                    continue;
                }
                // Copies per-material property blocks from the source, falling back to the
                // renderer-wide block when a slot has none, so per-instance material values carry
                // over.
                for (int slot = 0; slot < entry.MaterialCount; slot++)
                {
                    block.Clear();
                    source.GetPropertyBlock(block, slot);
                    if (block.isEmpty)
                    {
                        source.GetPropertyBlock(block);
                    }
                    entry.Renderer.SetPropertyBlock(block, slot);
                }
            }
        }

        /// <summary>
        /// True with no or a disabled LOD group, or when the source is in no level; otherwise
        /// whether the source's level is the one estimated for this camera.
        /// </summary>
        private bool SelectedLod(Lower entry, Camera camera)
        {
            LODGroup group = entry.Group;
            if (!group || !group.enabled)
            {
                return true;
            }
            if (!selectedLods.TryGetValue(group, out (LOD[] Levels, int Index) prepared))
            {
                LOD[] lods = group.GetLODs();
                Vector3 scale = group.transform.lossyScale;
                float size = group.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                float distance = Vector3.Distance(group.transform.TransformPoint(group.localReferencePoint), camera.transform.position);
                // Estimated screen-relative height: size 10, bias 1, distance 20 and a 60° field
                // of view give 10 / (40 × tan 30°) ≈ 0.43.
                float screenHeight = size * QualitySettings.lodBias / Mathf.Max(0.01f, 2f * distance * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2f));
                // Starting past the last level means no level is drawn when the height is below
                // every transition; the search begins at maximumLODLevel, so with transitions 0.6,
                // 0.3, 0.1 the 0.43 above selects level 1.
                int selected = lods.Length;
                for (int level = Mathf.Min(QualitySettings.maximumLODLevel, lods.Length); level < lods.Length; level++)
                {
                    if (screenHeight >= lods[level].screenRelativeTransitionHeight)
                    {
                        selected = level;
                        break;
                    }
                }
                selectedLods[group] = prepared = (lods, selected);
            }
            for (int level = 0; level < prepared.Levels.Length; level++)
            {
                foreach (Renderer renderer in prepared.Levels[level].renderers)
                {
                    if (renderer == entry.Source)
                    {
                        return level == prepared.Index;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Releases every cached surrogate and resets both counters so the next Prepare starts
        /// over.
        /// </summary>
        internal void Dispose()
        {
            foreach (List<Lower> entries in cache.Values)
            {
                foreach (Lower entry in entries)
                {
                    Release(entry);
                }
            }
            cache.Clear();
            geometry.Clear();
            selectedLods.Clear();
            active.Clear();
            pending.Clear();
            nextPending = 0;
            CutSources.Clear();
            ordered.Clear();
            failed.Clear();
            version = -1;
            generation = -1;
        }
    }
}
