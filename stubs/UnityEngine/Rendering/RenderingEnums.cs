// Stand-ins for the Unity rendering enums and small value types the plug-in names.
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity also defines TwoSided = 2, which this stub leaves out.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3
    }

    /// <summary>
    /// Unity also defines TexCoord1 to TexCoord6 as 5 to 10, plus BlendWeight and BlendIndices
    /// after TexCoord7, which this stub leaves out.
    /// </summary>
    public enum VertexAttribute
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexCoord0 = 4,
        TexCoord7 = 11
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1,
        UNorm8 = 2,
        SNorm8 = 3,
        UNorm16 = 4,
        SNorm16 = 5,
        UInt8 = 6,
        SInt8 = 7,
        UInt16 = 8,
        SInt16 = 9,
        UInt32 = 10,
        SInt32 = 11
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0
    }

    public enum CompareFunction
    {
        LessEqual = 4
    }

    public enum LightProbeUsage
    {
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        BlendProbes = 1
    }

    public enum CameraEvent
    {
        BeforeImageEffectsOpaque = 12,
        BeforeImageEffects = 18,
        AfterImageEffects = 19
    }

    public enum BuiltinRenderTextureType
    {
        None = 0,
        CameraTarget = 2,
        Depth = 3
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(
            VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32,
            int dimension = 3,
            int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            baseVertex = 0;
            this.topology = topology;
        }
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9,
        RFloat = 14
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }
}
