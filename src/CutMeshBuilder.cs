/*
 * Turns Unity meshes into cut-away copies. MeshChannels pulls per-vertex channels and per-submesh
 * triangle lists out of a mesh, decoding the raw GPU vertex and index buffers when the mesh is not
 * CPU-readable. ForRenderer narrows a statically batched combined mesh to one renderer's
 * submeshes. CutMeshBuilder clips those channels against one or more planes, carries each
 * attribute through barycentric weights, fills the exposed cross-section with SectionCap
 * triangles, and emits a new hidden Mesh. Read results are cached per Mesh until ClearCache, so a
 * mesh edited after its first read keeps returning the old data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IsometricView;

/// <summary>
/// Plain container of decoded mesh data; arrays are shared between the cache and every caller, so
/// writing into them changes what later reads return.
/// </summary>
internal sealed class MeshChannels
{
    internal Vector3[] Positions, Normals;
    internal Vector4[] Tangents;
    internal Color[] Colors;
    /// <summary>
    /// One slot per texture coordinate channel 0..7; a slot stays null when the channel is absent
    /// and the mesh was not readable.
    /// </summary>
    internal Vector4[][] Uv = new Vector4[8][];
    /// <summary>
    /// One index array per submesh, already offset by each submesh's base vertex, three indices per
    /// triangle.
    /// </summary>
    internal int[][] Triangles;
    /// <summary>
    /// Keyed by Mesh reference and never evicted except through ClearCache.
    /// </summary>
    private static readonly Dictionary<Mesh, MeshChannels> Cache = new();
    /// <summary>
    /// Lazily built accessor for the renderer's static batch index, resolved by reflection once and
    /// reused.
    /// </summary>
    private static Func<Renderer, int> batchStart;

    internal static MeshChannels Read(Mesh source)
    {
        // A cache hit returns the same instance, so the decoding below runs only once per mesh.
        if (Cache.TryGetValue(source, out var found)) return found;
        var data = new MeshChannels();
        var count = source.vertexCount;
        // Positions default to zeros in the native path if the mesh declares no Position
        // attribute; the readable path replaces this array.
        data.Positions = new Vector3[count];
        if (source.isReadable)
        {
            data.Positions = source.vertices; data.Normals = source.normals; data.Tangents = source.tangents; data.Colors = source.colors;
            for (var i = 0; i < 8; i++)
            {
                var channel = new List<Vector4>();
                source.GetUVs(i, channel);
                data.Uv[i] = channel.ToArray();
            }
            data.Triangles = new int[source.subMeshCount][];
            for (var i = 0; i < source.subMeshCount; i++) data.Triangles[i] = source.GetTriangles(i);
        }
        else
        {
            // Raw bytes per vertex stream, so several attributes interleaved in one stream trigger
            // only one GPU read.
            var streams = new Dictionary<int, byte[]>();
            foreach (var attribute in source.GetVertexAttributes())
            {
                // Attributes past TexCoord7, such as blend weights and indices, have no slot here
                // and are skipped.
                if (attribute.attribute > VertexAttribute.TexCoord7) continue;
                if (!streams.TryGetValue(attribute.stream, out var stream))
                {
                    using var buffer = source.GetVertexBuffer(attribute.stream);
                    // A stream buffer holds vertexCount records of stride bytes each.
                    stream = new byte[count * source.GetVertexBufferStride(attribute.stream)];
                    buffer.GetData(stream); streams.Add(attribute.stream, stream);
                }
                var values = new Vector4[count];
                var stride = source.GetVertexBufferStride(attribute.stream);
                var offset = source.GetVertexAttributeOffset(attribute.attribute);
                // Each component sits at vertex*stride + attribute offset + component*component
                // size; for example vertex 2 with stride 32, offset 12 and Float32 puts component
                // 1 at 64+12+4 = 80.
                for (var vertex = 0; vertex < count; vertex++)
                    for (var part = 0; part < attribute.dimension; part++)
                        values[vertex][part] = ReadNumber(stream, vertex * stride + offset + part * Size(attribute.format), attribute.format);
                switch (attribute.attribute)
                {
                    // Vector4 to Vector3 conversion drops w, so only x, y and z of the decoded
                    // position survive.
                    case VertexAttribute.Position: for (var i = 0; i < count; i++) data.Positions[i] = values[i]; break;
                    case VertexAttribute.Normal: data.Normals = new Vector3[count]; for (var i = 0; i < count; i++) data.Normals[i] = values[i]; break;
                    case VertexAttribute.Tangent: data.Tangents = values; break;
                    case VertexAttribute.Color:
                        data.Colors = new Color[count];
                        // Colors stored with fewer than four components get an opaque alpha
                        // instead of the zero left in the Vector4.
                        for (var i = 0; i < count; i++) { if (attribute.dimension < 4) values[i].w = 1f; data.Colors[i] = values[i]; }
                        break;
                    default:
                        // Texture channels map by their distance from TexCoord0 in the enum.
                        var channel = (int)attribute.attribute - (int)VertexAttribute.TexCoord0;
                        if (channel is >= 0 and < 8) data.Uv[channel] = values;
                        break;
                }
            }
            using var indexBuffer = source.GetIndexBuffer();
            int[] shared;
            if (source.indexFormat == IndexFormat.UInt32)
            {
                // The checked cast throws OverflowException on any 32-bit index above int.MaxValue
                // instead of wrapping to a negative index.
                var shared32 = new uint[indexBuffer.count]; indexBuffer.GetData(shared32); shared = Array.ConvertAll(shared32, x => checked((int)x));
            }
            else
            {
                var shared16 = new ushort[indexBuffer.count]; indexBuffer.GetData(shared16); shared = Array.ConvertAll(shared16, x => (int)x);
            }
            data.Triangles = new int[source.subMeshCount][];
            for (var i = 0; i < source.subMeshCount; i++)
            {
                var submesh = source.GetSubMesh(i);
                // Any non-triangle submesh aborts the whole read, because later steps walk indices
                // three at a time.
                if (submesh.topology != MeshTopology.Triangles) throw new NotSupportedException("Cutaway requires triangle topology.");
                var indices = new int[submesh.indexCount];
                // Adding baseVertex makes each index absolute into the shared vertex arrays,
                // matching what the readable path returns.
                for (var j = 0; j < indices.Length; j++) indices[j] = shared[submesh.indexStart + j] + submesh.baseVertex;
                data.Triangles[i] = indices;
            }
        }
        Cache[source] = data;
        return data;
    }

    /// <summary>
    /// Returns the mesh's channels for this renderer; for a statically batched renderer it keeps
    /// only the submeshes belonging to it.
    /// </summary>
    internal static MeshChannels ForRenderer(Mesh mesh, Renderer renderer)
    {
        var source = Read(mesh);
        // Renderers outside a static batch use the full cached data as is.
        if (!renderer.isPartOfStaticBatch) return source;
        if (batchStart == null)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            // Looked up including non-public members because the property is not read through the
            // public API here; a missing property makes static batches unsupported.
            var property = typeof(Renderer).GetProperty("staticBatchIndex", flags);
            if (property == null) throw new NotSupportedException("Static batch range is unavailable.");
            batchStart = item => (int)property.GetValue(item);
        }
        // The renderer's submeshes are assumed to be the contiguous run starting at the batch
        // index, one per shared material.
        var start = batchStart(renderer); var count = renderer.sharedMaterials.Length;
        // Rejects a negative start, a renderer with no materials, or a run past the combined
        // mesh's submesh count.
        if (start < 0 || count < 1 || start + count > source.Triangles.Length) throw new NotSupportedException("Static batch range is unavailable.");
        var slice = new int[count][];
        Array.Copy(source.Triangles, start, slice, 0, count);
        var seen = false; Bounds bounds = default;
        // Gathers world-space bounds of every vertex the slice references, to check that the slice
        // belongs to this renderer.
        foreach (var indices in slice) foreach (var vertex in indices)
        {
            var point = renderer.localToWorldMatrix.MultiplyPoint3x4(source.Positions[vertex]);
            if (!seen) { bounds = new Bounds(point, Vector3.zero); seen = true; } else bounds.Encapsulate(point);
        }
        var combined = renderer.bounds;
        // Tolerance is 3% of the renderer bounds' diagonal with a floor of 0.1; a 10-unit diagonal
        // gives 0.3, a 2-unit one gives 0.1.
        var tolerance = Mathf.Max(0.1f, combined.size.magnitude * 0.03f);
        if (!seen || (bounds.min - combined.min).magnitude > tolerance || (bounds.max - combined.max).magnitude > tolerance)
            throw new NotSupportedException("Static batch submesh bounds do not match this wall renderer.");
        // Vertex arrays are the full combined mesh's arrays shared by reference; only the triangle
        // lists are narrowed, and this result is not cached.
        return new MeshChannels { Positions = source.Positions, Normals = source.Normals, Tangents = source.Tangents, Colors = source.Colors, Uv = source.Uv, Triangles = slice };
    }
    /// <summary>
    /// Drops every cached entry, including those for meshes that have since been destroyed.
    /// </summary>
    internal static void ClearCache() => Cache.Clear();
    /// <summary>
    /// Bytes per component: 4 for 32-bit formats, 2 for 16-bit, 1 for every other format.
    /// </summary>
    private static int Size(VertexAttributeFormat format) => format switch { VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4, VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2, _ => 1 };
    /// <summary>
    /// Decodes one component; normalized formats scale to 0..1 or -1..1, with the signed minimum
    /// clamped so -128/127 reads as -1, and integer formats return their raw value as a float.
    /// </summary>
    private static float ReadNumber(byte[] data, int offset, VertexAttributeFormat format) => format switch
    {
        VertexAttributeFormat.Float32 => BitConverter.ToSingle(data, offset),
        VertexAttributeFormat.Float16 => DecodeHalf(BitConverter.ToUInt16(data, offset)),
        VertexAttributeFormat.UNorm8 => data[offset] / 255f,
        VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)data[offset] / 127f),
        VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(data, offset) / 65535f,
        VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(data, offset) / 32767f),
        VertexAttributeFormat.UInt8 => data[offset],
        VertexAttributeFormat.SInt8 => (sbyte)data[offset],
        VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(data, offset),
        VertexAttributeFormat.SInt16 => BitConverter.ToInt16(data, offset),
        VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(data, offset),
        VertexAttributeFormat.SInt32 => BitConverter.ToInt32(data, offset),
        _ => throw new NotSupportedException("Unsupported native vertex format: " + format)
    };
    /// <summary>
    /// Manual IEEE half-precision decode from the 16-bit pattern.
    /// </summary>
    private static float DecodeHalf(ushort bits)
    {
        // Sign is bit 15, exponent bits 10..14, mantissa bits 0..9.
        int value = bits, exponent = value >> 10 & 31, mantissa = value & 1023;
        // Exponent 0 is the subnormal range, mantissa*2^-24; otherwise the implicit leading one
        // applies, so the pattern 15360 (exponent 15, mantissa 0) decodes to 1.
        var magnitude = exponent == 0 ? mantissa * (float)Math.Pow(2d, -24d) : (1f + mantissa / 1024f) * (float)Math.Pow(2d, exponent - 15);
        return (value & 32768) == 0 ? magnitude : -magnitude;
    }
}

/// <summary>
/// Produces cut meshes from MeshChannels by clipping triangles against planes of the form (normal,
/// w) and capping the cut.
/// </summary>
internal static class CutMeshBuilder
{
    /// <summary>
    /// Single-plane cut; with attributes false only positions are kept and no cap is built.
    /// </summary>
    internal static Mesh Build(MeshChannels input, Vector4 plane, bool below, bool attributes, bool convexOpen = false) => ToMesh(Clip(input, plane, below, attributes, convexOpen));

    internal static Mesh BuildDungeon(MeshChannels input, Matrix4x4 matrix, float height, DungeonSlice slice)
    {
        // Uses the matrix's second row, so the plane is where the transformed point's y equals
        // height.
        var plane = new Vector4(matrix.m10, matrix.m11, matrix.m12, matrix.m13 - height);
        return ToMesh(Clip(input, plane, true, true, false, slice, matrix, height));
    }

    /// <summary>
    /// Builds one clipped piece per section run and concatenates them into one mesh with the same
    /// submesh count as the input.
    /// </summary>
    internal static Mesh BuildSections(MeshChannels input, Matrix4x4 matrix, float height, IList<SectionRun> sections, bool convexOpen = false)
    {
        var pieces = new List<MeshChannels>();
        foreach (var section in sections)
        {
            var axis = section.AlongX ? 0 : 2;
            // Row 0 or row 2 of the matrix gives the transformed x or z coordinate, offset so the
            // plane lies at section.From.
            var bound = new Vector4(matrix[axis, 0], matrix[axis, 1], matrix[axis, 2], matrix[axis, 3] - section.From);
            // The From and To clips use opposite sides, bounding the piece between the two values
            // along the chosen axis; each clip adds its own cap.
            var piece = Clip(input, bound, false, true, convexOpen);
            bound.w = matrix[axis, 3] - section.To;
            piece = Clip(piece, bound, true, true, convexOpen);
            // Front sections are also cut at height like the single-plane path, adding a cap on
            // top.
            if (section.Front) piece = Clip(piece, new Vector4(matrix.m10, matrix.m11, matrix.m12, matrix.m13 - height), true, true, convexOpen);
            pieces.Add(piece);
        }
        // Positions is a placeholder overwritten after the merge.
        var data = new MeshChannels { Positions = Array.Empty<Vector3>(), Triangles = new int[input.Triangles.Length][] };
        var positions = new List<Vector3>(); var normals = new List<Vector3>(); var tangents = new List<Vector4>(); var colors = new List<Color>();
        var uv = new List<Vector4>[8]; var triangles = new List<int>[input.Triangles.Length];
        for (var i = 0; i < 8; i++) uv[i] = new List<Vector4>();
        for (var material = 0; material < triangles.Length; material++) triangles[material] = new List<int>();
        foreach (var piece in pieces)
        {
            // Indices of each piece are local to it, so they are shifted by the vertex count
            // merged so far.
            var offset = positions.Count;
            positions.AddRange(piece.Positions);
            if (piece.Normals != null) normals.AddRange(piece.Normals);
            if (piece.Tangents != null) tangents.AddRange(piece.Tangents);
            if (piece.Colors != null) colors.AddRange(piece.Colors);
            for (var channel = 0; channel < 8; channel++) if (piece.Uv[channel] != null) uv[channel].AddRange(piece.Uv[channel]);
            for (var material = 0; material < triangles.Length; material++)
                foreach (var index in piece.Triangles[material]) triangles[material].Add(offset + index);
        }
        data.Positions = positions.ToArray(); data.Normals = normals.ToArray(); data.Tangents = tangents.ToArray(); data.Colors = colors.ToArray();
        for (var channel = 0; channel < 8; channel++) data.Uv[channel] = uv[channel].ToArray();
        for (var material = 0; material < triangles.Length; material++) data.Triangles[material] = triangles[material].ToArray();
        return ToMesh(data);
    }

    /// <summary>
    /// Clips every triangle against the plane, keeping the side chosen by below, interpolates
    /// attributes, and optionally caps the cut. When a dungeon slice is given, it first decides per
    /// triangle, in matrix space at the given height, whether to keep, hide or clip it.
    /// </summary>
    private static MeshChannels Clip(MeshChannels input, Vector4 plane, bool below, bool attributes, bool convexOpen = false, DungeonSlice? dungeon = null, Matrix4x4 matrix = default, float height = 0f)
    {
        var sectionEdges = new List<SectionEdge>(); var sectionMeta = new List<(int A, int B, int C, ClipPoint First, ClipPoint Second)>();
        var positions = new List<Vector3>(); var normals = new List<Vector3>(); var tangents = new List<Vector4>(); var colors = new List<Color>();
        var uv = new List<Vector4>[8]; for (var i = 0; i < 8; i++) uv[i] = new List<Vector4>();
        // clipped is reused for every triangle and holds the resulting polygon, each point with
        // barycentric weights relative to the source triangle.
        var triangles = new List<int>[input.Triangles.Length]; var clipped = new List<ClipPoint>(4);
        for (var material = 0; material < triangles.Length; material++)
        {
            triangles[material] = new List<int>();
            var indices = input.Triangles[material];
            for (var i = 0; i < indices.Length; i += 3)
            {
                var ia = indices[i]; var ib = indices[i + 1]; var ic = indices[i + 2];
                // Dungeon classification looks at the transformed positions, but the clip itself
                // works in the mesh's local space.
                if (dungeon.HasValue)
                {
                    var face = dungeon.Value.Face(ToN(matrix.MultiplyPoint3x4(input.Positions[ia])), ToN(matrix.MultiplyPoint3x4(input.Positions[ib])), ToN(matrix.MultiplyPoint3x4(input.Positions[ic])), height);
                    if (face == DungeonFace.Keep)
                    {
                        // A kept triangle passes through whole, with unit weights so each corner
                        // maps back to itself and no edge counts as on the plane.
                        clipped.Clear(); clipped.Add(new ClipPoint(ToN(input.Positions[ia]), System.Numerics.Vector3.UnitX, false)); clipped.Add(new ClipPoint(ToN(input.Positions[ib]), System.Numerics.Vector3.UnitY, false)); clipped.Add(new ClipPoint(ToN(input.Positions[ic]), System.Numerics.Vector3.UnitZ, false));
                    }
                    else if (face == DungeonFace.Hide) continue;
                    else TriangleClip.Clip(ToN(input.Positions[ia]), ToN(input.Positions[ib]), ToN(input.Positions[ic]), new System.Numerics.Vector4(plane.x, plane.y, plane.z, plane.w), below, clipped);
                }
                else TriangleClip.Clip(ToN(input.Positions[ia]), ToN(input.Positions[ib]), ToN(input.Positions[ic]), new System.Numerics.Vector4(plane.x, plane.y, plane.z, plane.w), below, clipped);
                // Fewer than three points means the triangle lies wholly on the discarded side.
                if (clipped.Count < 3) continue;
                // Consecutive polygon points that both lie on the plane form a boundary edge of
                // the cross-section; sectionEdges and sectionMeta stay index-aligned so a cap
                // vertex can look up its source triangle.
                if (attributes)
                    for (var j = 0; j < clipped.Count; j++)
                    {
                        var first = clipped[j]; var second = clipped[(j + 1) % clipped.Count];
                        if (!first.OnPlane || !second.OnPlane) continue;
                        sectionEdges.Add(new SectionEdge(first.Position, second.Position, material));
                        sectionMeta.Add((ia, ib, ic, first, second));
                    }
                // Polygon points are never shared with neighbouring triangles, so every output
                // triangle owns its vertices.
                var firstVertex = positions.Count;
                foreach (var point in clipped)
                {
                    var weights = point.Weights;
                    positions.Add(new Vector3(point.Position.X, point.Position.Y, point.Position.Z));
                    if (!attributes) continue;
                    // A channel is carried only when its length matches the vertex count, which
                    // keeps all output channels the same length as positions; interpolated normals
                    // are renormalized.
                    if (input.Normals?.Length == input.Positions.Length) normals.Add((input.Normals[ia] * weights.X + input.Normals[ib] * weights.Y + input.Normals[ic] * weights.Z).normalized);
                    if (input.Tangents?.Length == input.Positions.Length) tangents.Add(input.Tangents[ia] * weights.X + input.Tangents[ib] * weights.Y + input.Tangents[ic] * weights.Z);
                    if (input.Colors?.Length == input.Positions.Length) colors.Add(input.Colors[ia] * weights.X + input.Colors[ib] * weights.Y + input.Colors[ic] * weights.Z);
                    for (var channel = 0; channel < 8; channel++) if (input.Uv[channel]?.Length == input.Positions.Length) uv[channel].Add(input.Uv[channel][ia] * weights.X + input.Uv[channel][ib] * weights.Y + input.Uv[channel][ic] * weights.Z);
                }
                // Fan triangulation from the first point: n points give n-2 triangles, a quad
                // becoming (0,1,2) and (0,2,3).
                for (var j = 1; j < clipped.Count - 1; j++) { triangles[material].Add(firstVertex); triangles[material].Add(firstVertex + j); triangles[material].Add(firstVertex + j + 1); }
            }
        }
        if (attributes && sectionEdges.Count > 0)
        {
            // The cap faces along the plane normal when keeping the below side and opposite to it
            // otherwise.
            var normal = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(plane.x, plane.y, plane.z)) * (below ? 1f : -1f);
            var cap = SectionCap.Build(sectionEdges, normal, convexOpen);
            // Crossing with world up, or with Z when the normal is within about 25 degrees of
            // vertical, avoids a near-zero cross product.
            var tangentSeed = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(Math.Abs(normal.Y) < .9f ? System.Numerics.Vector3.UnitY : System.Numerics.Vector3.UnitZ, normal));
            for (var i = 0; i < cap.Vertices.Count; i++)
            {
                var capVertex = cap.Vertices[i];
                // Each cap vertex names the section edge it came from and its position along it,
                // so its weights are blended from that edge's two endpoints.
                var inherited = sectionMeta[capVertex.Edge];
                var weights = System.Numerics.Vector3.Lerp(inherited.First.Weights, inherited.Second.Weights, capVertex.Along);
                var a = inherited.A; var b = inherited.B; var c = inherited.C;
                var first = positions.Count; 
                var material = cap.Materials[i / 3];
                // May replace the inherited triangle and weights with a better source triangle
                // facing the cap; otherwise the edge's own triangle is used.
                MapCap(input, new Vector3(capVertex.Position.X, capVertex.Position.Y, capVertex.Position.Z), new Vector3(normal.X, normal.Y, normal.Z), material, ref a, ref b, ref c, ref weights);
                positions.Add(new Vector3(capVertex.Position.X, capVertex.Position.Y, capVertex.Position.Z));
                if (input.Normals?.Length == input.Positions.Length) normals.Add(new Vector3(normal.X, normal.Y, normal.Z));
                // All cap vertices share one flat normal and one tangent from the plane
                // orientation rather than interpolated values.
                if (input.Tangents?.Length == input.Positions.Length) tangents.Add(new Vector4(tangentSeed.X, tangentSeed.Y, tangentSeed.Z, 1f));
                if (input.Colors?.Length == input.Positions.Length) colors.Add(input.Colors[a] * weights.X + input.Colors[b] * weights.Y + input.Colors[c] * weights.Z);
                for (var channel = 0; channel < 8; channel++) if (input.Uv[channel]?.Length == input.Positions.Length) uv[channel].Add(input.Uv[channel][a] * weights.X + input.Uv[channel][b] * weights.Y + input.Uv[channel][c] * weights.Z);
                // Cap vertices arrive as a plain triangle list, three per triangle, so each is
                // appended and indexed once in the submesh of its triangle's material.
                triangles[material].Add(first);
            }
        }
        // Lists are always turned into arrays, so a missing channel becomes an empty array rather
        // than null.
        var data = new MeshChannels { Positions = positions.ToArray(), Normals = normals.ToArray(), Tangents = tangents.ToArray(), Colors = colors.ToArray(), Triangles = new int[triangles.Length][] };
        for (var channel = 0; channel < 8; channel++) data.Uv[channel] = uv[channel].ToArray();
        for (var material = 0; material < triangles.Length; material++) data.Triangles[material] = triangles[material].ToArray();
        return data;
    }

    private static Mesh ToMesh(MeshChannels data)
    {
        // 32-bit indices because clipping and unshared cap vertices can exceed 65535 vertices; the
        // mesh is hidden and not saved, so its owner must destroy it.
        var mesh = new Mesh { name = "Isometric closed structural section", hideFlags = HideFlags.HideAndDontSave, indexFormat = IndexFormat.UInt32 };
        mesh.vertices = data.Positions;
        if (data.Normals?.Length > 0) mesh.normals = data.Normals;
        if (data.Tangents?.Length > 0) mesh.tangents = data.Tangents;
        if (data.Colors?.Length > 0) mesh.colors = data.Colors;
        // Empty channels are skipped so the mesh never gets a channel shorter than its vertex
        // count.
        for (var channel = 0; channel < 8; channel++) if (data.Uv[channel]?.Length > 0) mesh.SetUVs(channel, new List<Vector4>(data.Uv[channel]));
        mesh.subMeshCount = data.Triangles.Length;
        // Bounds are not computed per submesh because they are recalculated once at the end.
        for (var i = 0; i < data.Triangles.Length; i++) mesh.SetTriangles(data.Triangles[i], i, false);
        // Only an empty, non-null normal array triggers recalculation; this is what Clip yields
        // when the input had no matching normals or attributes were off.
        if (data.Normals?.Length == 0) mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
    private static System.Numerics.Vector3 ToN(Vector3 point) => new(point.x, point.y, point.z);

    /// <summary>
    /// Searches the original triangles of one material for the surface a cap point should copy
    /// colors and UVs from, overwriting a, b, c and weights only when a match is found.
    /// </summary>
    private static void MapCap(MeshChannels data, Vector3 point, Vector3 normal, int material, ref int a, ref int b, ref int c, ref System.Numerics.Vector3 weights)
    {
        var best = float.PositiveInfinity;
        var indices = data.Triangles[material];
        for (var i = 0; i < indices.Length; i += 3)
        {
            var first = indices[i]; var second = indices[i + 1]; var third = indices[i + 2];
            var p0 = data.Positions[first]; var p1 = data.Positions[second]; var p2 = data.Positions[third];
            // Only triangles whose face normal is within 60 degrees of the cap normal qualify;
            // each cap vertex scans every triangle of its material.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0).normalized, normal) < .5f) continue;
            // Edges and the point are projected onto the cap plane so the barycentric test ignores
            // depth along the normal.
            var e1 = p1 - p0; e1 -= normal * Vector3.Dot(e1, normal);
            var e2 = p2 - p0; e2 -= normal * Vector3.Dot(e2, normal);
            var relative = point - p0; relative -= normal * Vector3.Dot(relative, normal);
            var c00 = Vector3.Dot(e1, e1); var c01 = Vector3.Dot(e1, e2); var c11 = Vector3.Dot(e2, e2);
            var d20 = Vector3.Dot(relative, e1); var d21 = Vector3.Dot(relative, e2);
            // Standard barycentric solve from dot products; a near-zero determinant means the
            // projected triangle is degenerate.
            var determinant = c00 * c11 - c01 * c01;
            if (Mathf.Abs(determinant) < 1e-7f) continue;
            var v = (d20 * c11 - d21 * c01) / determinant;
            var w = (d21 * c00 - d20 * c01) / determinant;
            var u = 1f - v - w;
            // A small negative tolerance accepts points lying exactly on a shared edge; for a
            // point at p0, v and w are 0 and u is 1.
            if (u < -.001f || v < -.001f || w < -.001f) continue;
            // The nearest qualifying triangle along the normal wins, measured from p0 to the cap
            // point.
            var distance = Mathf.Abs(Vector3.Dot(p0 - point, normal));
            if (distance >= best) continue;
            // Tolerated negative weights are clamped and the rest renormalized to sum to 1.
            best = distance; a = first; b = second; c = third; weights = new System.Numerics.Vector3(Mathf.Max(0, u), Mathf.Max(0, v), Mathf.Max(0, w));
            weights /= weights.X + weights.Y + weights.Z;
        }
    }
}
