/*
 * Immutable records carry imported texture, bone, collision-shape and facing-part data; facing
 * parts group submeshes.
 */
using System.Collections.Generic;

namespace ForgeVisual;

public sealed record ImportedTexture(string Sha256, int Width, int Height);
/// <summary>
/// Record equality compares the Rest array by reference, not by element values.
/// </summary>
public sealed record ImportedBone(string Name, int Parent, float[] Rest);
public sealed record ImportedCollisionShape(int Vertices, int Indices);
public sealed record ImportedFacingPart(
    int VertexStart, int VertexCount,
    float[] Pivot, float Yaw,
    IReadOnlyList<ImportedSubmesh> Submeshes);
