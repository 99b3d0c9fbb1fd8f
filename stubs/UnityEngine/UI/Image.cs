// Stand-in for Unity UI's Image: sprite, override sprite, type and fill amount kept as set.
namespace UnityEngine.UI
{
    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        private Sprite overrideValue;
        private float fill = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }

        public Sprite overrideSprite
        {
            get => overrideValue ? overrideValue : sprite;
            set => overrideValue = value;
        }

        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }

        public override Texture mainTexture => overrideSprite ? overrideSprite.texture : null;
    }
}
