// Stand-in for Unity's Mesh: keeps its vertex channels and submesh indices and is always readable.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        private Vector3[] normalValues = Array.Empty<Vector3>();
        private Vector4[] tangentValues = Array.Empty<Vector4>();
        private Color[] colorValues = Array.Empty<Color>();
        private readonly Vector4[][] uvChannels = new Vector4[8][];
        private readonly List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public int vertexCount => positions.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set => positions = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalValues.Clone();
            set => normalValues = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])tangentValues.Clone();
            set => tangentValues = value == null ? Array.Empty<Vector4>() : (Vector4[])value.Clone();
        }

        public Color[] colors
        {
            get => (Color[])colorValues.Clone();
            set => colorValues = value == null ? Array.Empty<Color>() : (Color[])value.Clone();
        }

        public Vector2[] uv
        {
            get
            {
                Vector4[] channel = uvChannels[0] ?? Array.Empty<Vector4>();
                Vector2[] result = new Vector2[channel.Length];
                for (int i = 0; i < channel.Length; i++)
                    result[i] = new Vector2(channel[i].x, channel[i].y);
                return result;
            }
            set
            {
                if (value == null || value.Length == 0)
                {
                    uvChannels[0] = null;
                    return;
                }
                Vector4[] channel = new Vector4[value.Length];
                for (int i = 0; i < value.Length; i++)
                    channel[i] = new Vector4(value[i].x, value[i].y, 0f, 0f);
                uvChannels[0] = channel;
            }
        }

        /// <summary>
        /// All submeshes' indices one after another; setting it leaves a single submesh.
        /// </summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] indices in submeshes)
                    all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                submeshes.Clear();
                submeshes.Add(value == null ? Array.Empty<int>() : (int[])value.Clone());
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value)
                    submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value)
                    submeshes.Add(Array.Empty<int>());
            }
        }

        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            submeshes[submesh] = triangles == null ? Array.Empty<int>() : (int[])triangles.Clone();
            if (calculateBounds)
                RecalculateBounds();
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (uvChannels[channel] != null)
                uvs.AddRange(uvChannels[channel]);
        }

        public void SetUVs(int channel, List<Vector4> uvs)
        {
            uvChannels[channel] = uvs == null || uvs.Count == 0 ? null : uvs.ToArray();
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default;
                return;
            }
            Bounds result = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 point in positions)
                result.Encapsulate(point);
            bounds = result;
        }

        /// <summary>
        /// Each vertex gets the normalised sum of the area-weighted normals of the triangles using it.
        /// </summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[positions.Length];
            foreach (int[] indices in submeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = positions[indices[i]], b = positions[indices[i + 1]], c = positions[indices[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    sums[indices[i]] += face;
                    sums[indices[i + 1]] += face;
                    sums[indices[i + 2]] += face;
                }
            for (int i = 0; i < sums.Length; i++)
                sums[i] = sums[i].normalized;
            normalValues = sums;
        }

        public void Clear()
        {
            positions = Array.Empty<Vector3>();
            normalValues = Array.Empty<Vector3>();
            tangentValues = Array.Empty<Vector4>();
            colorValues = Array.Empty<Color>();
            for (int i = 0; i < uvChannels.Length; i++)
                uvChannels[i] = null;
            submeshes.Clear();
            submeshes.Add(Array.Empty<int>());
            bounds = default;
        }

        // The raw buffer view: every present channel is its own Float32 stream, in the order
        // position, normal, tangent, colour, then the texture coordinates.
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            List<VertexAttributeDescriptor> result = new List<VertexAttributeDescriptor>();
            foreach ((VertexAttribute attribute, float[][] values) in Streams())
                result.Add(new VertexAttributeDescriptor(attribute, VertexAttributeFormat.Float32, values[0].Length, result.Count));
            return result.ToArray();
        }

        public int GetVertexBufferStride(int stream) => Streams()[stream].Values[0].Length * 4;

        public int GetVertexAttributeOffset(VertexAttribute attribute) => 0;

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            float[][] values = Streams()[stream].Values;
            int dimension = values[0].Length;
            byte[] data = new byte[values.Length * dimension * 4];
            for (int vertex = 0; vertex < values.Length; vertex++)
                Buffer.BlockCopy(values[vertex], 0, data, vertex * dimension * 4, dimension * 4);
            return new GraphicsBuffer(data, values.Length, dimension * 4);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = triangles;
            if (indexFormat == IndexFormat.UInt32)
            {
                byte[] wide = new byte[all.Length * 4];
                Buffer.BlockCopy(all, 0, wide, 0, wide.Length);
                return new GraphicsBuffer(wide, all.Length, 4);
            }
            byte[] narrow = new byte[all.Length * 2];
            for (int i = 0; i < all.Length; i++)
                BitConverter.GetBytes((ushort)all[i]).CopyTo(narrow, i * 2);
            return new GraphicsBuffer(narrow, all.Length, 2);
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++)
                start += submeshes[i].Length;
            return new SubMeshDescriptor(start, submeshes[index].Length);
        }

        private List<(VertexAttribute Attribute, float[][] Values)> Streams()
        {
            List<(VertexAttribute, float[][])> result = new List<(VertexAttribute, float[][])>();
            if (positions.Length == 0)
                return result;
            result.Add((VertexAttribute.Position, Array.ConvertAll(positions, v => new[] { v.x, v.y, v.z })));
            if (normalValues.Length == positions.Length)
                result.Add((VertexAttribute.Normal, Array.ConvertAll(normalValues, v => new[] { v.x, v.y, v.z })));
            if (tangentValues.Length == positions.Length)
                result.Add((VertexAttribute.Tangent, Array.ConvertAll(tangentValues, v => new[] { v.x, v.y, v.z, v.w })));
            if (colorValues.Length == positions.Length)
                result.Add((VertexAttribute.Color, Array.ConvertAll(colorValues, v => new[] { v.r, v.g, v.b, v.a })));
            for (int i = 0; i < uvChannels.Length; i++)
                if (uvChannels[i] != null && uvChannels[i].Length == positions.Length)
                    result.Add((VertexAttribute.TexCoord0 + i, Array.ConvertAll(uvChannels[i], v => new[] { v.x, v.y, v.z, v.w })));
            return result;
        }
    }

    /// <summary>
    /// A downloaded copy of a mesh buffer: count elements of stride bytes each.
    /// </summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        private readonly byte[] data;

        internal GraphicsBuffer(byte[] data, int count, int stride)
        {
            this.data = data;
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array destination) =>
            Buffer.BlockCopy(data, 0, destination, 0, Math.Min(data.Length, Buffer.ByteLength(destination)));

        public void Dispose()
        {
        }
    }
}
