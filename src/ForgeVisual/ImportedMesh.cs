/*
 * Checks a binary mesh against the counts a model descriptor promises and unpacks it. Bytes
 * computes the exact length the descriptor implies, and Read rejects a buffer of any other length
 * before reading anything else, which keeps every later fixed-offset read inside the array. Read
 * then checks the 16-byte header, reads the vertex records and triangle indices, and uses Within
 * to check that each submesh's indices stay within its vertex range. It ends with either collision
 * shapes (format 1, no bones) or per-vertex bone data (format 2). Each failure returns null with a
 * reason from Bad.
 */
namespace ForgeVisual;

/// <summary>
/// The mesh a validator reads: vertices, triangles, bone weights and collision.
/// </summary>
internal sealed class ImportedMesh
{
    /// <summary>
    /// The header holds the magic at byte 0, the format at byte 4, the vertex count at byte 8 and
    /// the index count at byte 12, each a 32-bit unsigned value.
    /// </summary>
    public const int HeaderBytes = 16;
    public const uint Magic = 0x4853_4D46; // "FMSH"

    /// <summary>How short a normal may be and still count as usable.</summary>
    private const float MinNormalSquared = 0.25f;

    private ImportedMesh(float[] positions, float[] normals, float[] uvs, int[] indices,
        int[]? boneIndices, float[]? boneWeights, (float[] Points, int[] Indices)[] collision)
    {
        Positions = positions;
        Normals = normals;
        Uvs = uvs;
        Indices = indices;
        BoneIndices = boneIndices;
        BoneWeights = boneWeights;
        Collision = collision;
    }

    public int[]? BoneIndices { get; }
    public float[]? BoneWeights { get; }
    public float[] Positions { get; }
    public float[] Normals { get; }
    public float[] Uvs { get; }
    public int[] Indices { get; }
    public (float[] Points, int[] Indices)[] Collision { get; }

    /// <summary>
    /// Each vertex takes 32 bytes (position, normal and UV, eight floats), plus 24 more when
    /// skinned (four 16-bit bone indices and four float weights). Each index takes 4 bytes, each
    /// collision point 12 and each collision index 4. For example, 100 vertices and 300 indices
    /// give 16 + 3200 + 1200 = 4416 bytes, or 6816 when skinned; sums are done in long.
    /// </summary>
    public static long Bytes(long vertices, long indices, bool skinned, IReadOnlyList<ImportedCollisionShape>? collision = null)
    {
        long total = HeaderBytes + vertices * 32 + indices * 4 + (skinned ? vertices * 24 : 0);
        if (collision is not null)
            foreach (var shape in collision)
                total += shape.Vertices * 12L + shape.Indices * 4L;
        return total;
    }

    public static ImportedMesh? Read(byte[] bytes, ImportedModelDescriptor descriptor, out ImportedModelFailure? failure)
    {
        failure = null;
        int vertices = descriptor.Vertices, indices = descriptor.Indices;
        int bones = descriptor.Bones?.Count ?? 0;
        // The descriptor implies the format: 2 whenever it lists any bone, otherwise 1.
        uint format = bones == 0 ? 1u : 2u;
        long wanted = Bytes(vertices, indices, bones != 0, descriptor.Collision);

        // The length must match exactly, not just reach a minimum. Because the layout is fixed by
        // the counts, this also ensures that no read below runs past the end.
        if (bytes.Length != wanted)
        {
            failure = Bad($"the mesh is {bytes.Length} bytes, the descriptor's {vertices} vertices and {indices} indices make {wanted}");
            return null;
        }
        if (BitConverter.ToUInt32(bytes, 0) != Magic || BitConverter.ToUInt32(bytes, 4) != format)
        {
            failure = Bad($"the mesh is not a format-{format} Forge mesh");
            return null;
        }
        if ((int)BitConverter.ToUInt32(bytes, 8) != vertices || (int)BitConverter.ToUInt32(bytes, 12) != indices)
        {
            failure = Bad("the mesh header disagrees with the descriptor's counts");
            return null;
        }

        var positions = new float[vertices * 3];
        var normals = new float[vertices * 3];
        var uvs = new float[vertices * 2];

        // The vertex records come first.
        int at = HeaderBytes;

        for (int i = 0; i < vertices; i++)
        {
            for (int a = 0; a < 3; a++) { positions[i * 3 + a] = BitConverter.ToSingle(bytes, at); at += 4; }
            for (int a = 0; a < 3; a++) { normals[i * 3 + a] = BitConverter.ToSingle(bytes, at); at += 4; }
            for (int a = 0; a < 2; a++) { uvs[i * 2 + a] = BitConverter.ToSingle(bytes, at); at += 4; }
            // Every component of all three attributes must be finite; a NaN or infinity anywhere
            // rejects the whole mesh.
            if (!float.IsFinite(positions[i * 3]) || !float.IsFinite(positions[i * 3 + 1]) || !float.IsFinite(positions[i * 3 + 2])
                || !float.IsFinite(normals[i * 3]) || !float.IsFinite(normals[i * 3 + 1]) || !float.IsFinite(normals[i * 3 + 2])
                || !float.IsFinite(uvs[i * 2]) || !float.IsFinite(uvs[i * 2 + 1]))
            {
                failure = Bad($"vertex {i} holds a number that is not finite");
                return null;
            }
            // Normals need not be unit length, only at least 0.5 long. For example, (0.4, 0.2, 0)
            // has squared length 0.2 and is rejected, while (0.6, 0, 0) gives 0.36 and passes.
            if (normals[i * 3] * normals[i * 3] + normals[i * 3 + 1] * normals[i * 3 + 1] + normals[i * 3 + 2] * normals[i * 3 + 2] < MinNormalSquared)
            {
                failure = Bad($"vertex {i} has no usable normal");
                return null;
            }
        }

        var triangles = new int[indices];

        for (int i = 0; i < indices; i++)
        {
            uint value = BitConverter.ToUInt32(bytes, at);
            // Here indices are only bounded by the vertex count; the per-part ranges are checked
            // next by Within.
            if (value >= vertices)
            {
                failure = Bad($"index {i} is {value}, past the {vertices} vertices");
                return null;
            }
            triangles[i] = (int)value;
            at += 4;
        }

        // The main submeshes must use only vertices 0 up to StillVertices, and each Facing part's
        // submeshes only that part's own vertex run. Within's out value replaces the null set
        // above.
        if (!Within(triangles, descriptor.Submeshes, 0, descriptor.StillVertices, out failure)) return null;
        foreach (var part in descriptor.Facing)
            if (!Within(triangles, part.Submeshes, part.VertexStart, part.VertexStart + part.VertexCount, out failure)) return null;

        // The two formats differ from here on. A mesh without bones has collision
        // after the indices. A skinned mesh has four bone indices and four weights
        // per vertex, and nothing after them.
        if (bones == 0)
        {
            if (ReadCollision(bytes, at, descriptor, out failure) is { } collision)
                return new ImportedMesh(positions, normals, uvs, triangles, null, null, collision);
            return null;
        }

        var boneIndices = new int[vertices * 4];
        var boneWeights = new float[vertices * 4];

        for (int i = 0; i < vertices; i++)
        {
            for (int a = 0; a < 4; a++)
            {
                boneIndices[i * 4 + a] = BitConverter.ToUInt16(bytes, at);
                if (boneIndices[i * 4 + a] >= bones)
                {
                    failure = Bad($"vertex {i} names bone {boneIndices[i * 4 + a]}, past the {bones} bones");
                    return null;
                }
                at += 2;
            }

            float sum = 0;
            for (int a = 0; a < 4; a++)
            {
                float weight = boneWeights[i * 4 + a] = BitConverter.ToSingle(bytes, at);
                if (!float.IsFinite(weight) || weight < 0)
                {
                    failure = Bad($"vertex {i} has a bad bone weight");
                    return null;
                }
                sum += weight;
                at += 4;
            }
            // Weights must be finite and non-negative, and the four must sum to 1 within 0.01. For
            // example, 0.5, 0.3, 0.2, 0 passes, while 0.5, 0.3, 0.15, 0 sums to 0.95 and fails.
            if (Math.Abs(sum - 1f) > 0.01f)
            {
                failure = Bad($"vertex {i} has bone weights that sum to {sum}");
                return null;
            }
        }

        return new ImportedMesh(positions, normals, uvs, triangles, boneIndices, boneWeights, Array.Empty<(float[], int[])>());
    }

    /// <summary>
    /// Checks each run's index range [IndexStart, IndexStart + IndexCount) against the half-open
    /// vertex range [first, end). The run bounds are used as given, so they must lie within the
    /// triangle array.
    /// </summary>
    private static bool Within(int[] triangles, IReadOnlyList<ImportedSubmesh> runs, int first, int end, out ImportedModelFailure? failure)
    {
        failure = null;
        foreach (var run in runs)
            for (int i = run.IndexStart; i < run.IndexStart + run.IndexCount; i++)
                if (triangles[i] < first || triangles[i] >= end)
                {
                    failure = Bad($"index {i} is {triangles[i]}, outside its part's vertices {first}..{end}");
                    return false;
                }
        return true;
    }

    /// <summary>
    /// Reads the shapes in descriptor order, each as its points (three floats per vertex) followed
    /// by its indices, and bounds each index by that shape's own point count. It relies on
    /// descriptor.Collision being non-null.
    /// </summary>
    private static (float[] Points, int[] Indices)[]? ReadCollision(
        byte[] bytes, int at, ImportedModelDescriptor descriptor, out ImportedModelFailure? failure)
    {
        failure = null;
        var shapes = new (float[] Points, int[] Indices)[descriptor.Collision!.Count];
        for (int s = 0; s < shapes.Length; s++)
        {
            var shape = descriptor.Collision[s];
            var points = new float[shape.Vertices * 3];
            for (int j = 0; j < points.Length; j++)
            {
                if (!float.IsFinite(points[j] = BitConverter.ToSingle(bytes, at)))
                {
                    failure = Bad($"collision shape {s} holds a number that is not finite");
                    return null;
                }
                at += 4;
            }
            var faces = new int[shape.Indices];
            for (int j = 0; j < faces.Length; j++)
            {
                uint value = BitConverter.ToUInt32(bytes, at);
                if (value >= shape.Vertices)
                {
                    failure = Bad($"collision shape {s} index {j} is past its {shape.Vertices} points");
                    return null;
                }
                faces[j] = (int)value;
                at += 4;
            }
            shapes[s] = (points, faces);
        }
        return shapes;
    }

    /// <summary>
    /// Every mesh failure carries the same code, so only the detail text tells the cases apart.
    /// </summary>
    private static ImportedModelFailure Bad(string detail) => new("imported-model-mesh-invalid", detail);
}
