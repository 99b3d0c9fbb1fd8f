// Stand-in for Unity's CommandBuffer: the commands added to it are only recorded, as text lines.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType type;
        private readonly int nameID;
        private readonly Texture texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            this.type = type;
            nameID = 0;
            texture = null;
        }

        public RenderTargetIdentifier(int nameID)
        {
            type = BuiltinRenderTextureType.None;
            this.nameID = nameID;
            texture = null;
        }

        public RenderTargetIdentifier(Texture texture)
        {
            type = BuiltinRenderTextureType.None;
            nameID = 0;
            this.texture = texture;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);

        public override string ToString() =>
            texture is not null ? "texture " + texture.name : nameID != 0 ? "id " + nameID : type.ToString();
    }

    public class CommandBuffer
    {
        /// <summary>
        /// One line per recorded command, e.g. "Blit CameraTarget -> id 5 (Reveal pass 0)".
        /// </summary>
        internal readonly List<string> Commands = new List<string>();

        public string name { get; set; }

        public void Clear() => Commands.Clear();

        /// <summary>
        /// This only empties the recorded list and leaves the buffer usable, whereas Unity frees
        /// the command buffer itself.
        /// </summary>
        public void Release() => Commands.Clear();

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) =>
            Commands.Add("Blit " + source + " -> " + dest);

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) =>
            Commands.Add("Blit " + source + " -> " + dest + " (" + (mat is null ? "no material" : mat.name) + " pass " + pass + ")");

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            GetTemporaryRT(nameID, width, height, depthBuffer, filter, format, RenderTextureReadWrite.Default);

        /// <summary>
        /// Nothing is allocated here, unlike Unity, which creates a temporary render texture; the
        /// recorded line also leaves out depthBuffer, filter and readWrite, so those arguments
        /// can't be checked from Commands.
        /// </summary>
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            Commands.Add("GetTemporaryRT id " + nameID + " " + width + "x" + height + " " + format);

        public void ReleaseTemporaryRT(int nameID) => Commands.Add("ReleaseTemporaryRT id " + nameID);

        public void SetGlobalTexture(string name, RenderTargetIdentifier value) =>
            Commands.Add("SetGlobalTexture " + name + " = " + value);

        public void SetRenderTarget(RenderTargetIdentifier rt) => Commands.Add("SetRenderTarget " + rt);
    }
}
