using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A zone's volume mesh: unit-sized, double-sided geometry built once per shape, with only its vertices rewritten when the size changes.
///
/// Shapes are a box, sphere, cylinder or capsule, or a flat disc. Spheres, cylinders and capsules take their width from the X size. A capsule's upper and lower halves are pushed apart along its spine, so its ends stay round at any length.
/// </summary>
internal sealed class ZoneMesh : IDisposable
{
    /// <summary>
    /// Each ring has 48 points. Neighbour indices wrap modulo this count.
    /// </summary>
    private const int Segments = 48;
    private const int Latitudes = 16;

    private readonly Vector3[] _unit;
    private readonly Il2CppStructArray<Vector3> _vertices;
    private readonly float[] _spine;
    private readonly bool _disc;
    private readonly ZoneShape _shape;

    internal Mesh Mesh { get; }

    private ZoneMesh(ZoneShape shape, Vector3[] unit, float[] spine, int[] triangles, bool disc)
    {
        _shape = shape;
        _unit = unit;
        _spine = spine;
        _disc = disc;
        // Vertices stay at zero until Resize, so the mesh is collapsed at its origin until it is
        // first sized.
        _vertices = new Il2CppStructArray<Vector3>(unit.Length);
        Color[] white = new Color[unit.Length];
        Array.Fill(white, new Color(1f, 1f, 1f, 1f));
        Mesh = new Mesh();
        Mesh.name = "ForgeVisual zone volume";
        Mesh.vertices = _vertices;
        Mesh.colors = new Il2CppStructArray<Color>(white);
        Mesh.triangles = new Il2CppStructArray<int>(triangles);
    }

    internal static ZoneMesh Create(ZoneShape shape, bool disc = false)
    {
        DataEdit data = default;
        data.points = new List<Vector3>();
        data.spine = new List<float>();
        data.triangles = new List<int>();
        if (disc || shape == ZoneShape.Cylinder)
        {
            // A ring per cap, a centre point per cap for its fan, and the side between the rings. A disc keeps only the flat bottom ring.
            int caps = disc ? 1 : 2;
            for (int cap = 0; cap < caps; cap++)
            {
                for (int i = 0; i < Segments; i++)
                {
                    float angle = i * MathF.PI * 2f / Segments;
                    // Ring 0 holds indices 0–47 at y -0.5. Ring 1, for a cylinder, holds 48–95 at
                    // y 0.5.
                    Point(MathF.Cos(angle) / 2f, disc ? 0f : cap - 0.5f, MathF.Sin(angle) / 2f, 0f, ref data);
                }
            }
            int bottom = data.points.Count;
            Point(0f, disc ? 0f : -0.5f, 0f, 0f, ref data);
            int top = data.points.Count;
            if (!disc)
            {
                Point(0f, 0.5f, 0f, 0f, ref data);
            }
            for (int i = 0; i < Segments; i++)
            {
                int next = (i + 1) % Segments;
                Triangle(bottom, i, next, ref data);
                if (!disc)
                {
                    Triangle(top, Segments + next, Segments + i, ref data);
                    Triangle(i, Segments + i, next, ref data);
                    Triangle(next, Segments + i, Segments + next, ref data);
                }
            }
        }
        else if (shape == ZoneShape.Cube)
        {
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the x, y and z side. For example, i = 6 gives (-0.5,
                // 0.5, 0.5).
                Point((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f, 0f, ref data);
            }
            int[][] faces =
            {
                new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 },
            };
            foreach (int[] face in faces)
            {
                Triangle(face[0], face[1], face[2], ref data);
                Triangle(face[0], face[2], face[3], ref data);
            }
        }
        else
        {
            // Latitude rings from pole to pole. A capsule repeats the equator ring, so its upper half can move up and its lower half down.
            int rings = shape == ZoneShape.Capsule ? Latitudes + 2 : Latitudes + 1;
            for (int ring = 0; ring < rings; ring++)
            {
                // Rings above 8 reuse the previous latitude, so rings 8 and 9 both lie on the
                // equator. Ring 8 moves up and ring 9 moves down. The band between them stretches
                // into the capsule's straight wall.
                int latitude = shape == ZoneShape.Capsule && ring > Latitudes / 2 ? ring - 1 : ring;
                float theta = latitude * MathF.PI / Latitudes;
                for (int i = 0; i < Segments; i++)
                {
                    float phi = i * MathF.PI * 2f / Segments;
                    Point(
                        MathF.Sin(theta) * MathF.Cos(phi) / 2f,
                        MathF.Cos(theta) / 2f,
                        MathF.Sin(theta) * MathF.Sin(phi) / 2f,
                        ring <= Latitudes / 2 ? 1f : -1f,
                        ref data
                    );
                }
            }
            for (int ring = 0; ring < rings - 1; ring++)
            {
                for (int i = 0; i < Segments; i++)
                {
                    int a = ring * Segments + i;
                    int b = ring * Segments + (i + 1) % Segments;
                    Triangle(a, b, a + Segments, ref data);
                    Triangle(b, b + Segments, a + Segments, ref data);
                }
            }
        }
        return new ZoneMesh(shape, data.points.ToArray(), data.spine.ToArray(), data.triangles.ToArray(), disc);
    }

    internal void Resize(float sizeX, float sizeY, float sizeZ)
    {
        float x = sizeX;
        float y = sizeY;
        float z = sizeZ;
        if (_shape == ZoneShape.Sphere || _shape == ZoneShape.Cylinder || _shape == ZoneShape.Capsule)
        {
            z = x;
        }
        if (_shape == ZoneShape.Sphere || _shape == ZoneShape.Capsule)
        {
            y = x;
        }
        // Example: sizeX 2 and sizeY 5 give reach 1.5. The dome radius is 1, so the top sits at
        // 2.5 and the full height is 5. When sizeY ≤ sizeX, reach is 0 and a sphere of diameter
        // sizeX results.
        float reach = _shape == ZoneShape.Capsule ? Math.Max((sizeY - sizeX) / 2f, 0f) : 0f;
        for (int i = 0; i < _unit.Length; i++)
        {
            Vector3 p = _unit[i];
            // A disc is always flat, whatever sizeY is.
            _vertices[i] = new Vector3(p.x * x, _disc ? 0f : p.y * y + _spine[i] * reach, p.z * z);
        }
        // The mesh keeps its own copy of the vertices, so the rewritten array has to be assigned
        // again.
        Mesh.vertices = _vertices;
        // Without this, bounds and culling keep the previous size.
        Mesh.RecalculateBounds();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Mesh);
    }

    /// <param name="spine">Which way the point moves when a capsule lengthens: 1 up, -1 down, 0 not at all.</param>
    private static void Point(float x, float y, float z, float spine, ref DataEdit data)
    {
        data.points.Add(new Vector3(x, y, z));
        data.spine.Add(spine);
    }

    /// <summary>
    /// Each triangle is added in both windings so the volume shows from inside as well as outside.
    /// This doubles the index count.
    /// </summary>
    private static void Triangle(int a, int b, int c, ref DataEdit data)
    {
        data.triangles.Add(a);
        data.triangles.Add(b);
        data.triangles.Add(c);
        data.triangles.Add(c);
        data.triangles.Add(b);
        data.triangles.Add(a);
    }

    private struct DataEdit
    {
        public List<Vector3> points;
        public List<float> spine;
        public List<int> triangles;
    }
}

/// <summary>
/// The compiled zone shader bundle, read from the assembly's embedded resources.
/// </summary>
internal static class ZoneShaderBytes
{
    internal const string SourceSha256 = "46f04a20d220de02876474d34bc5ebd9abb41671437fd8205682abcec8acc3f2";

    internal static byte[] Read()
    {
        return ForgeCore.Assets.Embedded("ForgeCore.Shaders.forgevisual-zone-shader.shaderbundle");
    }
}
