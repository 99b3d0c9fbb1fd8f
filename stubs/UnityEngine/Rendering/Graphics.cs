// Stand-ins for Unity's Graphics (Blit only recorded) and SystemInfo (a capable device).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>
        /// Every Blit made, oldest first.
        /// </summary>
        internal static readonly List<(Texture Source, RenderTexture Dest)> Blits = new List<(Texture, RenderTexture)>();

        /// <summary>
        /// Draws nothing; like Unity it leaves dest as the active render target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blits.Add((source, dest));
            RenderTexture.active = dest;
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
