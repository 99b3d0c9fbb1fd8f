// Stand-in for Unity's Shader: named placeholders from Find, stable property ids, global textures.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, Texture> GlobalTextures = new Dictionary<int, Texture>();

        /// <summary>
        /// Property names the shader declares; a placeholder declares none until some are added.
        /// </summary>
        internal readonly List<string> PropertyNames = new List<string>();

        private Shader()
        {
        }

        public bool isSupported => true;

        /// <summary>
        /// Returns the shader of that name, the same object for the same name while it lives.
        /// </summary>
        public static Shader Find(string name)
        {
            if (Found.TryGetValue(name, out Shader shader) && shader)
                return shader;
            shader = new Shader { name = name };
            Found[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids.Add(name, id);
            }
            return id;
        }

        public int GetPropertyCount() => PropertyNames.Count;

        public string GetPropertyName(int propertyIndex) => PropertyNames[propertyIndex];

        internal bool Declares(int nameID)
        {
            foreach (string property in PropertyNames)
                if (PropertyToID(property) == nameID)
                    return true;
            return false;
        }

        public static void SetGlobalTexture(string name, Texture value) => GlobalTextures[PropertyToID(name)] = value;

        public static Texture GetGlobalTexture(string name) =>
            GlobalTextures.TryGetValue(PropertyToID(name), out Texture value) ? value : null;
    }
}
