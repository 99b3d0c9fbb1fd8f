// Stand-in for Unity UI's Image: sprite, override sprite and type kept as set.
namespace UnityEngine.UI
{
    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        private Sprite overrideValue;

        public Sprite sprite { get; set; }
        public Type type { get; set; }

        public Sprite overrideSprite
        {
            get => overrideValue ? overrideValue : sprite;
            set => overrideValue = value;
        }

        public override Texture mainTexture => overrideSprite ? overrideSprite.texture : null;
    }
}
