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
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// is not readable.
        /// </summary>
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

        /// <summary>
        /// Always 0 in this stub, even for an attribute the mesh lacks; Unity gives the byte offset
        /// within the stream, or -1 when the attribute is absent.
        /// </summary>
        public int GetVertexAttributeOffset(VertexAttribute attribute) => 0;

        public GraphicsBuffer GetVertexBuffer(int stream)
        {
            float[][] values = Streams()[stream].Values;
            int dimension = values[0].Length;
            byte[] data = new byte[values.Length * dimension * 4];
            for (int vertex = 0; vertex < values.Length; vertex++)
                Buffer.BlockCopy(values[vertex], 0, data, vertex * dimension * 4, dimension * 4);
            return new GraphicsBuffer(data, values.Length);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = triangles;
            if (indexFormat == IndexFormat.UInt32)
            {
                byte[] wide = new byte[all.Length * 4];
                Buffer.BlockCopy(all, 0, wide, 0, wide.Length);
                return new GraphicsBuffer(wide, all.Length);
            }
            byte[] narrow = new byte[all.Length * 2];
            for (int i = 0; i < all.Length; i++)
                BitConverter.GetBytes((ushort)all[i]).CopyTo(narrow, i * 2);
            return new GraphicsBuffer(narrow, all.Length);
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
    /// A downloaded copy of a mesh buffer of count elements.
    /// </summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        private readonly byte[] data;

        internal GraphicsBuffer(byte[] data, int count)
        {
            this.data = data;
            this.count = count;
        }

        public int count { get; }

        public void GetData(Array destination) =>
            Buffer.BlockCopy(data, 0, destination, 0, Math.Min(data.Length, Buffer.ByteLength(destination)));

        /// <summary>
        /// Does nothing in this stub, unlike Unity, whose Dispose releases the buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
