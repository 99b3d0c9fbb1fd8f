// Stand-in for Unity's Camera: projection from its transform, field of view and pixel size, viewport/screen/world conversions, Camera.main, the onPreCull/onPostRender callbacks and kept command buffers.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        /// <summary>
        /// Only Skybox is defined in this stub, while Unity's enum also has SolidColor, Depth and
        /// Nothing.
        /// </summary>
        Skybox = 1
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private Matrix4x4 customProjection;
        private bool hasCustomProjection;
        private float customAspect;
        private bool hasCustomAspect;
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> commandBuffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Normalised viewport rectangle on the screen or target texture.
        /// </summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>
        /// The first enabled camera on an active object tagged "MainCamera".
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Object item in LiveObjects())
                    if (item is Camera camera && camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Rect pixelRect
        {
            get
            {
                Rect normalized = rect;
                return new Rect(normalized.x * TargetWidth, normalized.y * TargetHeight, normalized.width * TargetWidth, normalized.height * TargetHeight);
            }
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }

        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;

        public float aspect
        {
            get
            {
                if (hasCustomAspect) return customAspect;
                Rect pixels = pixelRect;
                return pixels.height > 0f ? pixels.width / pixels.height : 1f;
            }
            set
            {
                customAspect = value;
                hasCustomAspect = true;
            }
        }

        /// <summary>
        /// OpenGL-style projection built from the settings unless a custom matrix was set.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (hasCustomProjection) return customProjection;
                if (orthographic)
                {
                    float halfHeight = orthographicSize, halfWidth = orthographicSize * aspect;
                    return Matrix4x4.Ortho(-halfWidth, halfWidth, -halfHeight, halfHeight, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set
            {
                customProjection = value;
                hasCustomProjection = true;
            }
        }

        public void ResetProjectionMatrix()
        {
            hasCustomProjection = false;
        }

        /// <summary>
        /// World to camera space where the camera looks down -Z (OpenGL convention, as in Unity).
        /// </summary>
        public Matrix4x4 worldToCameraMatrix
        {
            // The matrix is always recomputed from the transform because this stub has no setter,
            // unlike Unity, where an assigned matrix is kept until ResetWorldToCameraMatrix.
            get
            {
                Matrix4x4 pose = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * pose.inverse;
            }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>
        /// Viewport x and y run 0..1 from the bottom left; z is the distance in front of the camera.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w != 0f ? clip.w : 1e-7f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect pixels = pixelRect;
            return new Vector3(pixels.x + position.x * pixels.width, pixels.y + position.y * pixels.height, position.z);
        }

        /// <summary>
        /// A ray from the near plane through the viewport point, pointing away from the camera.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Unproject(position, out Vector3 nearPoint, out Vector3 farPoint);
            Matrix4x4 toWorld = cameraToWorldMatrix;
            Vector3 origin = toWorld.MultiplyPoint3x4(nearPoint);
            return new Ray(origin, toWorld.MultiplyPoint3x4(farPoint) - origin);
        }

        /// <summary>
        /// Camera-space points on the near and far clip planes under a viewport position.
        /// </summary>
        private void Unproject(Vector3 viewport, out Vector3 nearPoint, out Vector3 farPoint)
        {
            Matrix4x4 inverse = projectionMatrix.inverse;
            float x = viewport.x * 2f - 1f, y = viewport.y * 2f - 1f;
            nearPoint = inverse.MultiplyPoint(new Vector3(x, y, -1f));
            farPoint = inverse.MultiplyPoint(new Vector3(x, y, 1f));
        }

        /// <summary>
        /// Copies every camera setting and the other camera's pose and layer.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            depthTextureMode = other.depthTextureMode;
            useOcclusionCulling = other.useOcclusionCulling;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            targetTexture = other.targetTexture;
            rect = other.rect;
            customProjection = other.customProjection;
            hasCustomProjection = other.hasCustomProjection;
            customAspect = other.customAspect;
            hasCustomAspect = other.hasCustomAspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>
        /// Raises onPreCull, onPreRender and onPostRender for this camera.
        /// </summary>
        public void Render()
        {
            // Only the three callbacks are raised. Nothing is culled or drawn, unlike Unity, which
            // renders the camera into targetTexture or the screen.
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!commandBuffers.TryGetValue(evt, out List<CommandBuffer> list)) commandBuffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (commandBuffers.TryGetValue(evt, out List<CommandBuffer> list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            commandBuffers.TryGetValue(evt, out List<CommandBuffer> list) ? list.ToArray() : new CommandBuffer[0];

        public int commandBufferCount
        {
            get
            {
                int count = 0;
                foreach (List<CommandBuffer> list in commandBuffers.Values) count += list.Count;
                return count;
            }
        }
    }
}
