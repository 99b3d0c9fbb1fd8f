/*
 * Hides a set of renderers from a camera and shows what lies behind them, by rendering a cropped
 * hidden second view without those renderers and blending it into the main image with a shader
 * pass. Prepare is called once per frame. It advances the fade values and, on a camera change,
 * rebuilds resources through Ensure. It then sizes the offscreen targets, draws the background
 * through RenderBackground and re-records the command buffers attached to the owning camera. A 1x1
 * history texture carries a value from one frame to the next. Any exception disposes everything
 * and latches failed, after which Prepare only clears the buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace IsometricView;

/// <summary>
/// warning receives the failure text; when suppliedBundle is non-null it is loaded in place of the
/// embedded bundle resource.
/// </summary>
internal sealed class NaturalRevealRenderer(Action<string> warning = null, byte[] suppliedBundle = null)
{
    /// <summary>
    /// owner is the camera carrying the before/after buffers; view is a disabled camera that is
    /// rendered manually into background.
    /// </summary>
    private Camera owner, view;
    private GameObject viewObject;
    /// <summary>
    /// before runs at the owner's BeforeImageEffects, after at its AfterImageEffects, and capture
    /// on view at BeforeImageEffectsOpaque.
    /// </summary>
    private CommandBuffer before, after, capture;
    /// <summary>
    /// background and backgroundDepth match the crop size; gateHistory is a persistent 1x1 value
    /// read and rewritten through pass 3 every frame.
    /// </summary>
    private RenderTexture background, backgroundDepth, gateHistory;
    private Material material;
    private AssetBundle bundle;
    /// <summary>
    /// Fade values where 0 means fully off; cameraProgress drives the whole-screen mode.
    /// </summary>
    private float progress, cameraProgress;
    /// <summary>
    /// failed is never reset once set, so one error disables the feature for this instance.
    /// </summary>
    private bool failed, treeOnly;
    private DepthTextureMode originalDepthMode;
    private static readonly int Copy = Shader.PropertyToID("_IsoRevealColor");
    private static readonly int OriginalDepth = Shader.PropertyToID("_IsoRevealOriginalDepth");
    private static readonly int MixedDepth = Shader.PropertyToID("_IsoRevealMixedDepth");
    private static readonly int Occluded = Shader.PropertyToID("_IsoRevealOccluded");
    private readonly HashSet<Renderer> active = [];
    /// <summary>
    /// Fixed capacity of 24 solid boxes; ConfigureFoliage turns foliage mode off when more non-tree
    /// renderers are active.
    /// </summary>
    private readonly Vector4[] solidMin = new Vector4[24], solidMax = new Vector4[24];
    private readonly Dictionary<Renderer, (bool Forced, ShadowCastingMode Shadow)> saved = [];
    /// <summary>
    /// True only while RenderBackground is inside view.Render.
    /// </summary>
    internal bool Capturing { get; private set; }
    internal bool Active => active.Count > 0 && progress > 0f && !failed;

    internal void Prepare(Camera camera, Vector3 point, float metres, float feather, float visibility, float duration,
        float delta, HashSet<Renderer> wanted, bool cameraObstructed = false, Vector4[] trunks = null,
        int trunkCount = 0, bool onlyTrees = false, HashSet<Renderer> trees = null)
    {
        // Clearing first means every early return leaves the attached buffers empty, so last
        // frame's commands are not replayed.
        before?.Clear(); after?.Clear();
        if (failed) return;
        progress = InteractionMath.FadeProgress(progress, wanted.Count > 0, delta, duration);
        cameraProgress = InteractionMath.FadeProgress(cameraProgress, cameraObstructed && wanted.Count > 0, delta, duration);
        // An empty wanted set keeps the previous renderers, so they can fade back in while
        // progress falls.
        if (wanted.Count > 0) { active.Clear(); active.UnionWith(wanted); treeOnly = onlyTrees; }
        active.RemoveWhere(item => !item || !item.enabled || !item.gameObject.activeInHierarchy);
        // Once fully faded or with no live renderers left, nothing is recorded this frame.
        if (progress <= 0f || active.Count == 0) { active.Clear(); return; }
        try
        {
            if (!Ensure(camera)) return;
            var viewport = camera.WorldToViewportPoint(point);
            // Halo radius is the vertical viewport distance to a point metres above along camera
            // up, clamped to [.04, .45]; a .1 result with aspect 16/9 gives a horizontal radius of
            // .05625.
            float haloRadius = Mathf.Clamp(Mathf.Abs(camera.WorldToViewportPoint(point + camera.transform.up * metres).y - viewport.y), .04f, .45f);
            var crop = RevealMath.Crop(new System.Numerics.Vector2(viewport.x, viewport.y), new System.Numerics.Vector2(haloRadius / camera.aspect, haloRadius),
                camera.pixelWidth, camera.pixelHeight);
            // When the camera itself is obstructed, the crop becomes the full viewport.
            if (cameraProgress > 0f) crop = new System.Numerics.Vector4(0f, 0f, 1f, 1f);
            Resize(Mathf.RoundToInt(crop.Z * camera.pixelWidth), Mathf.RoundToInt(crop.W * camera.pixelHeight), camera.allowHDR);
            // CopyFrom copies every setting, so the target, rect, culling, depth and MSAA
            // overrides must follow it.
            view.CopyFrom(camera); view.enabled = false;
            view.targetTexture = background; view.rect = new Rect(0, 0, 1, 1);
            view.transform.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
            view.useOcclusionCulling = false;
            view.depthTextureMode = DepthTextureMode.Depth; view.allowMSAA = false;
            // Remaps the crop rectangle onto full clip space; for crop (.25, .25, .5, .5), m00 = 2
            // and m03 = 0, so NDC x in [-.5, .5] stretches to [-1, 1]; for crop x = 0 the offset
            // m03 = 1 maps [-1, 0] to [-1, 1].
            var projection = Matrix4x4.identity;
            projection.m00 = 1f / crop.Z; projection.m03 = (1f - 2f * crop.X - crop.Z) / crop.Z;
            projection.m11 = 1f / crop.W; projection.m13 = (1f - 2f * crop.Y - crop.W) / crop.W;
            view.projectionMatrix = projection * camera.projectionMatrix;
            // The hidden view copies the main camera's skybox, or shows none when the camera has
            // no Skybox component.
            var skybox = camera.GetComponent<Skybox>();
            viewObject.GetComponent<Skybox>().material = skybox ? skybox.material : null;
            viewObject.GetComponent<Skybox>().enabled = skybox && skybox.enabled;
            material.SetTexture("_RevealBackground", background);
            material.SetTexture("_RevealDepth", backgroundDepth);
            material.SetVector("_RevealCrop", new Vector4(crop.X, crop.Y, crop.Z, crop.W));
            material.SetVector("_RevealHalo", new Vector4(viewport.x, viewport.y, haloRadius / camera.aspect, haloRadius));
            material.SetFloat("_RevealFeather", feather);
            material.SetFloat("_RevealStrength", 1f - InteractionMath.Opacity(progress, 0f));
            material.SetFloat("_RevealVisibility", visibility);
            ConfigureFoliage(trunkCount, trees);
            material.SetFloat("_RevealPlayerDepth", viewport.z);
            // The probe uses a fixed .6-metre height, unlike the halo, and is not clamped.
            float probeRadius = Mathf.Abs(camera.WorldToViewportPoint(point + camera.transform.up * .6f).y - viewport.y);
            material.SetVector("_RevealProbe", new Vector4(viewport.x, viewport.y, probeRadius / camera.aspect, probeRadius));
            // Fraction of the fade duration elapsed this frame, clamped to [0, 1]; the .001 floor
            // prevents division by zero.
            material.SetFloat("_RevealGateStep", Mathf.Clamp01(delta / Mathf.Max(.001f, duration)));
            material.SetFloat("_RevealCameraStrength", 1f - InteractionMath.Opacity(cameraProgress, 0f));
            material.SetInt("_TrunkCount", trunkCount);
            // Trunk data and the camera's half-field-of-view slopes are uploaded only when trunks
            // exist.
            if (trunkCount > 0)
            {
                material.SetVectorArray("_Trunks", trunks);
                float slope = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f);
                material.SetVector("_Eye", camera.transform.position);
                material.SetVector("_Look", camera.transform.forward);
                material.SetVector("_RightSlope", camera.transform.right * (slope * camera.aspect));
                material.SetVector("_UpSlope", camera.transform.up * slope);
                material.SetVector("_PlayerWorld", point);
            }
            // capture is re-recorded each frame; during view.Render it writes the cropped scene
            // depth into backgroundDepth with pass 1.
            capture.Clear();
            capture.Blit(BuiltinRenderTextureType.None, backgroundDepth, material, 1);
            RenderBackground();
            // A size of -1 makes the temporaries match the owner camera's pixel size.
            before.GetTemporaryRT(Copy, -1, -1, 0, FilterMode.Bilinear,
                camera.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
            before.GetTemporaryRT(OriginalDepth, -1, -1, 0, FilterMode.Point, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
            before.GetTemporaryRT(MixedDepth, -1, -1, 0, FilterMode.Point, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
            before.Blit(BuiltinRenderTextureType.None, OriginalDepth, material, 1);
            before.SetGlobalTexture("_RevealOriginalDepth", OriginalDepth);
            // Pass 3 computes this frame's 1x1 value from the history, then copies it back so the
            // next frame reads it.
            before.GetTemporaryRT(Occluded, 1, 1, 0, FilterMode.Point, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
            before.Blit(gateHistory, Occluded, material, 3);
            before.Blit(Occluded, gateHistory);
            before.SetGlobalTexture("_RevealOccluded", Occluded);
            // The camera image is copied out, so pass 0 can read it while compositing back into
            // the camera target.
            before.Blit(BuiltinRenderTextureType.CameraTarget, Copy);
            before.Blit(Copy, BuiltinRenderTextureType.CameraTarget, material, 0);
            // Pass 2 derives a mixed depth that stands in for _CameraDepthTexture while image
            // effects run; after restores the built-in one.
            before.Blit(OriginalDepth, MixedDepth, material, 2);
            before.SetGlobalTexture("_CameraDepthTexture", MixedDepth);
            after.SetGlobalTexture("_CameraDepthTexture", BuiltinRenderTextureType.Depth);
            after.SetGlobalTexture("_RevealOccluded", Texture2D.blackTexture);
            after.ReleaseTemporaryRT(Occluded);
            after.ReleaseTemporaryRT(Copy); after.ReleaseTemporaryRT(OriginalDepth); after.ReleaseTemporaryRT(MixedDepth);
            after.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }
        catch (Exception error)
        {
            Dispose();
            failed = true;
            warning?.Invoke("Natural reveal stopped; scenery remains visible: " + error);
        }
    }

    /// <summary>
    /// Foliage mode needs trunks and either treeOnly or at least one active renderer in trees, with
    /// no more than 24 other renderers. Each other renderer contributes its bounds, widened by .12
    /// on every side.
    /// </summary>
    private void ConfigureFoliage(int trunkCount, HashSet<Renderer> trees)
    {
        int count = 0;
        bool disabled = trunkCount <= 0;
        if (!disabled && !treeOnly)
        {
            bool separated = false;
            foreach (var item in active)
            {
                if (trees != null && trees.Contains(item)) { separated = true; continue; }
                if (count == solidMin.Length) { disabled = true; break; }
                var bounds = item.bounds; bounds.Expand(.12f);
                solidMin[count] = bounds.min; solidMax[count++] = bounds.max;
            }
            // Without any tree among the active renderers, the solid boxes alone do not enable
            // foliage mode.
            disabled |= !separated;
        }
        material.SetFloat("_RevealFoliage", disabled ? 0 : 1);
        material.SetInt("_RevealSolidCount", disabled ? 0 : count);
        if (!disabled && count > 0) { material.SetVectorArray("_RevealSolidMin", solidMin); material.SetVectorArray("_RevealSolidMax", solidMax); }
    }

    /// <summary>
    /// Reuses everything while the camera is unchanged and the material still exists. Otherwise it
    /// rebuilds, keeping the active set and fade values, because Dispose clears them.
    /// </summary>
    private bool Ensure(Camera camera)
    {
        if (owner == camera && material) return true;
        var retained = new List<Renderer>(active);
        float previousProgress = progress, previousCameraProgress = cameraProgress;
        Dispose();
        active.UnionWith(retained); progress = previousProgress; cameraProgress = previousCameraProgress;
        owner = camera;
        originalDepthMode = owner.depthTextureMode;
        // The depth flag is added so the camera produces a depth texture; Dispose puts the saved
        // mode back.
        owner.depthTextureMode |= DepthTextureMode.Depth;
        if (suppliedBundle != null) bundle = AssetBundle.LoadFromMemory(suppliedBundle);
        else
        {
            using var stream = typeof(NaturalRevealRenderer).Assembly.GetManifestResourceStream("IsometricView.natural-reveal")
                ?? throw new InvalidOperationException("The verified reveal shader bundle is missing.");
            var data = new byte[stream.Length];
            // Read may return fewer bytes than requested, so it loops until the buffer is full; a
            // zero-byte read before then means the stream ended early.
            for (int read = 0; read < data.Length;)
            {
                int chunk = stream.Read(data, read, data.Length - read);
                if (chunk == 0) throw new InvalidOperationException("Incomplete reveal shader bundle.");
                read += chunk;
            }
            bundle = AssetBundle.LoadFromMemory(data);
        }
        var shader = bundle ? bundle.LoadAsset<Shader>("Assets/NaturalReveal.shader") : null;
        // Any of these failures throws, and Prepare's catch turns that into the permanent failed
        // state.
        if (shader == null || !shader.isSupported || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RFloat))
            throw new NotSupportedException("Natural reveal shader/depth format is unsupported on " + SystemInfo.graphicsDeviceType + "; shader=" + (shader ? shader.name : "missing") + ".");
        material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        gateHistory = new RenderTexture(1, 1, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear)
        { name = "Isometric obstruction history", filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
        gateHistory.Create();
        // Graphics.Blit changes RenderTexture.active, so the previous target is restored even if
        // the blit throws.
        var previous = RenderTexture.active;
        try { Graphics.Blit(Texture2D.blackTexture, gateHistory); }
        finally { RenderTexture.active = previous; }
        viewObject = new GameObject("Isometric reveal crop", typeof(Camera), typeof(Skybox)) { hideFlags = HideFlags.HideAndDontSave };
        view = viewObject.GetComponent<Camera>(); view.enabled = false;
        before = new CommandBuffer { name = "Isometric soft natural reveal" };
        after = new CommandBuffer { name = "Isometric reveal cleanup" };
        capture = new CommandBuffer { name = "Isometric crop depth" };
        owner.AddCommandBuffer(CameraEvent.BeforeImageEffects, before);
        owner.AddCommandBuffer(CameraEvent.AfterImageEffects, after);
        view.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, capture);
        return true;
    }

    /// <summary>
    /// Renderers that cast no shadow are switched off; the rest become shadow-only, so their
    /// shadows still appear in the background image. Prior states go into saved and are restored in
    /// finally even if Render throws. The render target and the two global depth textures are also
    /// put back.
    /// </summary>
    private void RenderBackground()
    {
        var previousTarget = RenderTexture.active; var previousDepth = Shader.GetGlobalTexture("_CameraDepthTexture");
        var previousNormals = Shader.GetGlobalTexture("_CameraDepthNormalsTexture");
        Capturing = true; saved.Clear();
        try
        {
            foreach (var renderer in active)
            {
                if (!renderer) continue;
                // Add cannot meet a duplicate key here because active is a HashSet and saved is
                // cleared first.
                saved.Add(renderer, (renderer.forceRenderingOff, renderer.shadowCastingMode));
                if (renderer.shadowCastingMode == ShadowCastingMode.Off) renderer.forceRenderingOff = true;
                else renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
            view.Render();
        }
        finally
        {
            foreach (var pair in saved) if (pair.Key) { pair.Key.forceRenderingOff = pair.Value.Forced; pair.Key.shadowCastingMode = pair.Value.Shadow; }
            saved.Clear(); Capturing = false;
            RenderTexture.active = previousTarget; Shader.SetGlobalTexture("_CameraDepthTexture", previousDepth);
            Shader.SetGlobalTexture("_CameraDepthNormalsTexture", previousNormals);
        }
    }

    /// <summary>
    /// Keeps the current targets when size and format already match; otherwise it recreates both.
    /// The colour target gets a 24-bit depth buffer for the view's own rendering.
    /// </summary>
    private void Resize(int width, int height, bool hdr)
    {
        var format = hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
        if (background && background.width == width && background.height == height && background.format == format) return;
        ReleaseTextures();
        background = new RenderTexture(width, height, 24, format, RenderTextureReadWrite.Default)
        { name = "Isometric cropped native color", hideFlags = HideFlags.HideAndDontSave };
        background.Create();
        backgroundDepth = new RenderTexture(width, height, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear)
        { name = "Isometric cropped native depth", filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
        backgroundDepth.Create();
        // Throwing here sends Prepare into its catch and disables the feature.
        if (!background.IsCreated() || !backgroundDepth.IsCreated()) throw new InvalidOperationException("Reveal render targets were not created.");
    }

    private void ReleaseTextures()
    {
        // The view is detached first so it never renders into a destroyed texture.
        if (view) view.targetTexture = null;
        if (background) { background.Release(); UnityEngine.Object.Destroy(background); }
        if (backgroundDepth) { backgroundDepth.Release(); UnityEngine.Object.Destroy(backgroundDepth); }
        background = backgroundDepth = null;
    }

    /// <summary>
    /// Each step checks for null, so it also works on a partly built or already disposed instance.
    /// It does not reset failed. The owner's depth mode is restored only if it still equals the
    /// value this class set.
    /// </summary>
    internal void Dispose()
    {
        if (owner && before != null) owner.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, before);
        if (owner && after != null) owner.RemoveCommandBuffer(CameraEvent.AfterImageEffects, after);
        if (owner && owner.depthTextureMode == (originalDepthMode | DepthTextureMode.Depth)) owner.depthTextureMode = originalDepthMode;
        if (view && capture != null) view.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, capture);
        before?.Release(); after?.Release(); capture?.Release();
        before = after = capture = null;
        ReleaseTextures();
        if (viewObject) UnityEngine.Object.Destroy(viewObject);
        if (material) UnityEngine.Object.Destroy(material);
        // Unload(false) leaves loaded assets alive; the material built from the shader is
        // destroyed above.
        if (bundle) bundle.Unload(false);
        if (gateHistory) { gateHistory.Release(); UnityEngine.Object.Destroy(gateHistory); gateHistory = null; }
        owner = view = null; viewObject = null; material = null; bundle = null;
        active.Clear(); saved.Clear(); progress = cameraProgress = 0f; Capturing = false;
    }
}
