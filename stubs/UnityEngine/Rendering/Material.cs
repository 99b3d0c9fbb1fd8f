// Stand-ins for Unity's Material and MaterialPropertyBlock: property values kept by Shader.PropertyToID id.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Property values of a material or property block, keyed by property id.
    /// </summary>
    internal sealed class ShaderPropertySheet
    {
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Vector4[]> VectorArrays = new Dictionary<int, Vector4[]>();
        internal readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();

        internal bool IsEmpty => Floats.Count == 0 && Colors.Count == 0 && Vectors.Count == 0
            && VectorArrays.Count == 0 && Textures.Count == 0;

        internal bool Has(int id) => Floats.ContainsKey(id) || Colors.ContainsKey(id) || Vectors.ContainsKey(id)
            || VectorArrays.ContainsKey(id) || Textures.ContainsKey(id);

        internal void Clear()
        {
            Floats.Clear();
            Colors.Clear();
            Vectors.Clear();
            VectorArrays.Clear();
            Textures.Clear();
        }

        internal void CopyFrom(ShaderPropertySheet source)
        {
            Clear();
            if (source == null)
                return;
            foreach (KeyValuePair<int, float> pair in source.Floats)
                Floats.Add(pair.Key, pair.Value);
            foreach (KeyValuePair<int, Color> pair in source.Colors)
                Colors.Add(pair.Key, pair.Value);
            foreach (KeyValuePair<int, Vector4> pair in source.Vectors)
                Vectors.Add(pair.Key, pair.Value);
            foreach (KeyValuePair<int, Vector4[]> pair in source.VectorArrays)
                VectorArrays.Add(pair.Key, (Vector4[])pair.Value.Clone());
            foreach (KeyValuePair<int, Texture> pair in source.Textures)
                Textures.Add(pair.Key, pair.Value);
        }
    }

    public class Material : Object
    {
        internal readonly ShaderPropertySheet Properties = new ShaderPropertySheet();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// This starts at 2000 whatever the shader, whereas Unity returns the shader's own queue
        /// until the material overrides it.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// True for a property set on the material or declared by its shader.
        /// </summary>
        public bool HasProperty(int nameID) => Properties.Has(nameID) || (shader && shader.Declares(nameID));
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// A property that the shader declares but the material never set reads 0 here, whereas
        /// Unity gives the shader's default value.
        /// </summary>
        public float GetFloat(int nameID) => Properties.Floats.TryGetValue(nameID, out float value) ? value : 0f;

        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.Colors[nameID] = value;
        public Color GetColor(int nameID) => Properties.Colors.TryGetValue(nameID, out Color value) ? value : default;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Properties.Vectors[nameID] = value;

        public void SetVectorArray(string name, Vector4[] values) =>
            Properties.VectorArrays[Shader.PropertyToID(name)] = (Vector4[])values.Clone();

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Properties.Textures[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderPropertySheet Properties = new ShaderPropertySheet();

        public bool isEmpty => Properties.IsEmpty;

        public void Clear() => Properties.Clear();

        public void SetColor(int nameID, Color value) => Properties.Colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Properties.Colors.TryGetValue(nameID, out Color value) ? value : default;
        public bool HasColor(int nameID) => Properties.Colors.ContainsKey(nameID);
    }
}
