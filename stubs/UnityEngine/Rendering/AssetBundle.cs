// Stand-in for Unity's AssetBundle: any bytes load, and each asset is a placeholder named by its path.
using System;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromMemory(byte[] binary) => new AssetBundle { name = "memory bundle" };

        /// <summary>
        /// A new placeholder of type T named after the asset, e.g. a Shader named
        /// "Assets/NaturalReveal.shader".
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }
}
