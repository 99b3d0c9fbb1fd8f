// Stand-ins for Unity's Graphics (Blit draws nothing) and SystemInfo (a capable device).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>
        /// Draws nothing; like Unity it leaves dest as the active render target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
