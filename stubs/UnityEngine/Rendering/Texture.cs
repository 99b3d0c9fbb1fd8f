// Stand-ins for Unity's Texture, Texture2D, RenderTexture and Sprite: sizes and formats kept as set.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D black;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// One shared 4x4 black texture, made again if it was destroyed.
        /// </summary>
        public static Texture2D blackTexture => black ? black : black = new Texture2D(4, 4) { name = "UnityBlack" };
    }

    public class RenderTexture : Texture
    {
        private bool created;

        /// <summary>
        /// Depth and readWrite are ignored here, while Unity keeps them.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }

        public bool Create()
        {
            created = true;
            return true;
        }

        public bool IsCreated() => created;

        public void Release() => created = false;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Texture2D associatedAlphaSplitTexture { get; internal set; }
    }
}
