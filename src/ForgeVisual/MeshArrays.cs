using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>
/// Assembles a <see cref="Mesh"/> from raw arrays, with the right index width decided here once.
/// </summary>
public static class MeshArrays
{
    /// <summary>
    /// Assemble a mesh from raw arrays: three floats per vertex for positions and normals, two for uv,
    /// four for tangents, and the triangle indices. The index width follows the vertex count.
    /// Missing normals and tangents are worked out from the triangles.
    /// </summary>
    /// <param name="submeshes">(start, count) of each submesh's run in <paramref name="indices"/>; null for one triangle list.</param>
    public static Mesh Build(string name, float[] positions, float[] normals, float[] uv, float[] tangents, int[] indices, IReadOnlyList<(int, int)> submeshes = null)
    {
        // Trailing floats past a multiple of three are dropped: 10 floats make 3 vertices.
        int count = positions.Length / 3;
        // The index width is set in the initializer before the vertices, so a count above 65535 is
        // never held in 16-bit indices.
        Mesh mesh = new()
        {
            name = name,
            // 16-bit indices cannot address more than 65535 vertices.
            indexFormat = count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            vertices = new Il2CppStructArray<Vector3>(ToVector(positions, count)),
        };
        if (normals != null)
        {
            mesh.normals = new Il2CppStructArray<Vector3>(ToVector(normals, count));
        }
        if (uv != null)
        {
            mesh.uv = new Il2CppStructArray<Vector2>(ToVector2(uv, count));
        }
        if (tangents != null)
        {
            mesh.tangents = new Il2CppStructArray<Vector4>(ToVector4(tangents, count));
        }
        // Triangles are set after the vertices because Unity checks each index against the vertex
        // count.
        if (submeshes == null)
        {
            // One triangle list for the whole mesh.
            mesh.triangles = new Il2CppStructArray<int>(indices);
        }
        else
        {
            // One triangle list per submesh.
            mesh.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++)
            {
                // Item1 is the start and Item2 the count: (6, 3) copies indices 6, 7 and 8. A run
                // past the end of indices throws.
                int[] slice = new int[submeshes[i].Item2];
                Array.Copy(indices, submeshes[i].Item1, slice, 0, slice.Length);
                mesh.SetTriangles(new Il2CppStructArray<int>(slice), i);
            }
        }

        if (normals == null)
        {
            // Runs after the triangles are set, because normals are worked out from them.
            mesh.RecalculateNormals();
        }
        // Tangents come from the uv and the normals, so they need uv and are worked out after the
        // normals.
        if (tangents == null && uv != null)
        {
            mesh.RecalculateTangents();
        }
        // Bounds are taken from the vertices that were just set.
        mesh.RecalculateBounds();
        return mesh;

        static Vector3[] ToVector(float[] positions, int count)
        {
            Vector3[] output = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                output[i] = new()
                {
                    x = positions[i * 3],
                    y = positions[i * 3 + 1],
                    z = positions[i * 3 + 2]
                };
            }
            return output;
        }

        static Vector2[] ToVector2(float[] values, int count)
        {
            Vector2[] output = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                output[i] = new()
                {
                    x = values[i * 2],
                    y = values[i * 2 + 1]
                };
            }
            return output;
        }

        static Vector4[] ToVector4(float[] values, int count)
        {
            Vector4[] output = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                output[i] = new()
                {
                    x = values[i * 4],
                    y = values[i * 4 + 1],
                    z = values[i * 4 + 2],
                    w = values[i * 4 + 3]
                };
            }
            return output;
        }
    }
}
