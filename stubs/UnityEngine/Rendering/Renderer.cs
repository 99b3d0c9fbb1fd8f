// Stand-ins for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer, BillboardRenderer and MeshFilter.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps renderer settings, materials and property blocks as they are set, and derives world
    /// bounds by transforming the eight corners of a mesh's local box, where each subclass names
    /// that mesh through BoundsMesh.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        // Stored blocks are private copies that are replaced, never changed in place, so a cloned
        // renderer cannot change the original's.
        private MaterialPropertyBlock wholeBlock;
        private List<MaterialPropertyBlock> slotBlocks = new List<MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public bool isPartOfStaticBatch { get; internal set; }
        internal int staticBatchIndex { get; set; }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>
        /// The world box of the mesh's local bounds; a renderer without a mesh gives an empty box
        /// at its position.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                return mesh ? ToWorld(mesh.bounds, localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
            }
        }

        internal virtual Mesh BoundsMesh => null;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Properties.CopyFrom(wholeBlock?.Properties);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.Properties.CopyFrom(materialIndex < slotBlocks.Count ? slotBlocks[materialIndex]?.Properties : null);

        /// <summary>
        /// Keeps a copy of the block; null removes it.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => wholeBlock = Copy(properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            while (slotBlocks.Count <= materialIndex)
                slotBlocks.Add(null);
            slotBlocks[materialIndex] = Copy(properties);
        }

        private static MaterialPropertyBlock Copy(MaterialPropertyBlock properties)
        {
            if (properties == null)
                return null;
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.Properties.CopyFrom(properties.Properties);
            return copy;
        }

        internal static Bounds ToWorld(Bounds local, Matrix4x4 matrix)
        {
            Bounds result = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                result.Encapsulate(matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign)));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter ? filter.sharedMesh : null;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh BoundsMesh => sharedMesh;
    }

    /// <summary>
    /// Unity's BillboardRenderer has a billboard asset, but this stub has none and no BoundsMesh,
    /// so its bounds are always an empty box at its position.
    /// </summary>
    public class BillboardRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
