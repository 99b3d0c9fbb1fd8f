// Stand-in for Unity's CanvasRenderer: keeps the mesh, materials, colour and clipping set on it.
using System;

namespace UnityEngine
{
    public class CanvasRenderer : Component
    {
        private Material[] materials = new Material[0];
        private Material[] popMaterials = new Material[0];
        private Mesh mesh;
        private Color color = Color.white;

        public bool cull { get; set; }
        public bool hasPopInstruction { get; set; }
        public bool hasRectClipping { get; private set; }
        public Vector2 clippingSoftness { get; set; }

        public int materialCount
        {
            get => materials.Length;
            set => Array.Resize(ref materials, value);
        }

        public int popMaterialCount
        {
            get => popMaterials.Length;
            set => Array.Resize(ref popMaterials, value);
        }

        public Mesh GetMesh() => mesh;

        public void SetMesh(Mesh mesh) => this.mesh = mesh;

        /// <summary>
        /// Drops the mesh, as Unity's Clear removes the cached vertices.
        /// </summary>
        public void Clear() => mesh = null;

        public Material GetMaterial(int index) => index < materials.Length ? materials[index] : null;

        public void SetMaterial(Material material, int index)
        {
            if (index >= materials.Length)
                Array.Resize(ref materials, index + 1);
            materials[index] = material;
        }

        public Material GetPopMaterial(int index) => index < popMaterials.Length ? popMaterials[index] : null;

        public void SetPopMaterial(Material material, int index)
        {
            if (index >= popMaterials.Length)
                Array.Resize(ref popMaterials, index + 1);
            popMaterials[index] = material;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which sets the texture the element draws with;
        /// SetAlphaTexture below is the same.
        /// </summary>
        public void SetTexture(Texture texture)
        {
        }

        public void SetAlphaTexture(Texture texture)
        {
        }

        public Color GetColor() => color;

        public void SetColor(Color color) => this.color = color;

        /// <summary>
        /// The product of the alphas of the enabled CanvasGroups on this object and its ancestors.
        /// </summary>
        public float GetInheritedAlpha()
        {
            float alpha = 1f;
            for (Transform node = transform; node; node = node.parent)
            {
                CanvasGroup group = node.GetComponent<CanvasGroup>();
                if (group && group.enabled)
                    alpha *= group.alpha;
            }
            return alpha;
        }

        /// <summary>
        /// Only the flag is kept here and the rect is ignored, while Unity clips to it.
        /// </summary>
        public void EnableRectClipping(Rect rect)
        {
            hasRectClipping = true;
        }

        public void DisableRectClipping() => hasRectClipping = false;
    }
}
