// Stand-in for Unity's Mesh, written from ForgeCore's callers: it keeps its arrays, so what the code built can be
// read back. Getters hand out copies, as Unity does.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Mesh : Object
{
    private Vector3[] _vertices = new Vector3[0];
    private Vector3[] _normals = new Vector3[0];
    private Vector4[] _tangents = new Vector4[0];
    private Vector2[] _uv = new Vector2[0];
    private Vector2[] _uv2 = new Vector2[0];
    private Color[] _colors = new Color[0];
    private BoneWeight[] _boneWeights = new BoneWeight[0];
    private Matrix4x4[] _bindposes = new Matrix4x4[0];
    private int[][] _submeshes = { new int[0] };

    public Mesh(nint pointer) : base(pointer)
    {
    }

    public Mesh() : base(0)
    {
    }

    public IndexFormat indexFormat { get; set; }

    public Bounds bounds { get; set; }

    public int vertexCount => _vertices.Length;

    /// <summary>False once UploadMeshData was told to drop the arrays (they stay readable here all the same).</summary>
    public bool isReadable { get; private set; } = true;

    public Il2CppStructArray<Vector3> vertices
    {
        get => Copy(_vertices);
        set => _vertices = Read(value);
    }

    public Il2CppStructArray<Vector3> normals
    {
        get => Copy(_normals);
        set => _normals = Read(value);
    }

    public Il2CppStructArray<Vector4> tangents
    {
        get => Copy(_tangents);
        set => _tangents = Read(value);
    }

    public Il2CppStructArray<Vector2> uv
    {
        get => Copy(_uv);
        set => _uv = Read(value);
    }

    public Il2CppStructArray<Vector2> uv2
    {
        get => Copy(_uv2);
        set => _uv2 = Read(value);
    }

    public Il2CppStructArray<Color> colors
    {
        get => Copy(_colors);
        set => _colors = Read(value);
    }

    public Il2CppStructArray<Color32> colors32
    {
        get => Copy(Array.ConvertAll(_colors, c => (Color32)c));
        set => _colors = Array.ConvertAll(Read(value), c => (Color)c);
    }

    public Il2CppStructArray<BoneWeight> boneWeights
    {
        get => Copy(_boneWeights);
        set => _boneWeights = Read(value);
    }

    public Il2CppStructArray<Matrix4x4> bindposes
    {
        get => Copy(_bindposes);
        set => _bindposes = Read(value);
    }

    /// <summary>All submeshes' triangles; setting it leaves one submesh.</summary>
    public Il2CppStructArray<int> triangles
    {
        get => Copy(_submeshes.SelectMany(t => t).ToArray());
        set
        {
            // No index is checked against the vertex count here, whereas Unity refuses triangles
            // that point past the last vertex.
            _submeshes = new[] { Read(value) };
            RecalculateBounds();
        }
    }

    public int subMeshCount
    {
        get => _submeshes.Length;
        set
        {
            var resized = new int[value][];
            for (var i = 0; i < value; i++)
                resized[i] = i < _submeshes.Length ? _submeshes[i] : new int[0];
            _submeshes = resized;
        }
    }

    public Il2CppStructArray<int> GetTriangles(int submesh) => Copy(_submeshes[submesh]);

    public void SetTriangles(Il2CppStructArray<int> triangles, int submesh) => SetTriangles(triangles, submesh, true);

    public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds)
    {
        if (submesh < 0 || submesh >= _submeshes.Length)
            throw new ArgumentOutOfRangeException(nameof(submesh), submesh, "the mesh has " + _submeshes.Length + " submeshes");
        var copy = (int[][])_submeshes.Clone();
        copy[submesh] = Read(triangles);
        _submeshes = copy;
        if (calculateBounds)
            RecalculateBounds();
    }

    public void RecalculateBounds()
    {
        if (_vertices.Length == 0)
        {
            bounds = default;
            return;
        }
        var result = new Bounds(_vertices[0], Vector3.zero);
        foreach (var v in _vertices)
            result.Encapsulate(v);
        bounds = result;
    }

    /// <summary>Area-weighted face normals, summed at each vertex.</summary>
    public void RecalculateNormals()
    {
        var sums = new Vector3[_vertices.Length];
        foreach (var t in _submeshes)
            for (var i = 0; i + 2 < t.Length; i += 3)
            {
                var face = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                sums[t[i]] += face;
                sums[t[i + 1]] += face;
                sums[t[i + 2]] += face;
            }
        _normals = Array.ConvertAll(sums, n => n.normalized);
    }

    /// <summary>Tangents along the first UV direction, summed at each vertex; (1, 0, 0, 1) where there is none.</summary>
    public void RecalculateTangents()
    {
        var sums = new Vector3[_vertices.Length];
        if (_uv.Length == _vertices.Length)
            foreach (var t in _submeshes)
                for (var i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                    var det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    var tangent = (e1 * d2.y - e2 * d1.y) / det;
                    sums[a] += tangent;
                    sums[b] += tangent;
                    sums[c] += tangent;
                }
        _tangents = new Vector4[_vertices.Length];
        for (var i = 0; i < sums.Length; i++)
        {
            var n = i < _normals.Length ? _normals[i] : Vector3.zero;
            var t = (sums[i] - n * Vector3.Dot(n, sums[i])).normalized;
            // The w (handedness) is always 1 here, where Unity gives -1 where the UVs are
            // mirrored.
            _tangents[i] = t == Vector3.zero ? new Vector4(1f, 0f, 0f, 1f) : new Vector4(t.x, t.y, t.z, 1f);
        }
    }

    /// <summary>Nothing is uploaded.</summary>
    public void UploadMeshData(bool markNoLongerReadable)
    {
        if (markNoLongerReadable)
            isReadable = false;
    }

    /// <summary>A copy of every array (a baked skinned pose without skinning).</summary>
    internal void CopyFrom(Mesh source)
    {
        _vertices = source._vertices;
        _normals = source._normals;
        _tangents = source._tangents;
        _uv = source._uv;
        _uv2 = source._uv2;
        _colors = source._colors;
        _boneWeights = source._boneWeights;
        _bindposes = source._bindposes;
        _submeshes = source._submeshes;
        indexFormat = source.indexFormat;
        bounds = source.bounds;
    }

    private static Il2CppStructArray<T> Copy<T>(T[] values) where T : unmanaged => new((T[])values.Clone());

    private static T[] Read<T>(Il2CppStructArray<T> values) where T : unmanaged => (T[])values ?? new T[0];
}
