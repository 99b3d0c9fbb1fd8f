// Stand-ins for TextMeshPro's text components and font asset; sizes are measured plainly from text length and font size.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material;
    }

    public class TMP_Text : Graphic
    {
        /// <summary>
        /// Glyph advance and line height as fractions of the font size.
        /// </summary>
        private const float CharWidth = 0.5f, LineHeight = 1.2f;
        private static TMP_FontAsset defaultFont;
        private Material sharedMaterial;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; } = DefaultFont;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>
        /// The font's material unless another was set.
        /// </summary>
        public Material fontSharedMaterial
        {
            get => sharedMaterial ? sharedMaterial : font ? font.material : null;
            set => sharedMaterial = value;
        }

        /// <summary>
        /// New texts get TextMeshPro's default font, made again if it was destroyed.
        /// </summary>
        private static TMP_FontAsset DefaultFont
        {
            get
            {
                if (!defaultFont)
                    defaultFont = new TMP_FontAsset
                    {
                        name = "LiberationSans SDF",
                        material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" }
                    };
                return defaultFont;
            }
        }

        public void ForceMeshUpdate()
        {
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>
        /// Each character is half the font size wide and each line 1.2 font sizes high; lines
        /// wrap at the given width less the margins, and rich text tags take no space. For
        /// example "Hello" at size 20 measures 50 x 24.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            float glyph = fontSize * CharWidth;
            float inner = width - margin.x - margin.z;
            int perLine = float.IsInfinity(inner) ? int.MaxValue : Math.Max(1, (int)(inner / glyph));
            int lines = 0, widest = 0;
            foreach (string line in plain.Split('\n'))
            {
                lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
                widest = Math.Max(widest, Math.Min(line.Length, perLine));
            }
            if (plain.Length == 0)
                lines = 0;
            return new Vector2(widest * glyph + margin.x + margin.z, lines * fontSize * LineHeight + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_SubMeshUI : Graphic
    {
    }
}
