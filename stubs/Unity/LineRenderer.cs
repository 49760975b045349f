// Stand-in for Unity's LineRenderer, written from ForgeCore's callers: it holds its points and settings.
namespace UnityEngine;

public class LineRenderer : Renderer
{
    private Vector3[] _positions = new Vector3[0];

    public LineRenderer(nint pointer) : base(pointer)
    {
    }

    public LineRenderer() : base(0)
    {
    }

    public bool useWorldSpace { get; set; } = true;

    public bool loop { get; set; }

    public LineTextureMode textureMode { get; set; }

    public int numCapVertices { get; set; }

    public float startWidth { get; set; } = 1f;

    public float endWidth { get; set; } = 1f;

    public float widthMultiplier { get; set; } = 1f;

    public Color startColor { get; set; } = Color.white;

    public Color endColor { get; set; } = Color.white;

    /// <summary>The number of points; new points start at the origin.</summary>
    public int positionCount
    {
        get => _positions.Length;
        set => Array.Resize(ref _positions, value);
    }

    public void SetPosition(int index, Vector3 position) => _positions[index] = position;

    public Vector3 GetPosition(int index) => _positions[index];

    internal override Object Copy()
    {
        var copy = (LineRenderer)base.Copy();
        copy._positions = (Vector3[])_positions.Clone();
        return copy;
    }

    /// <summary>The box around the points, in the world.</summary>
    internal override Bounds WorldBounds()
    {
        // The box holds the points only, with no room for the line's width, which Unity's renderer
        // bounds take in.
        if (_positions.Length == 0)
            return base.WorldBounds();
        var matrix = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
        var result = new Bounds(matrix.MultiplyPoint3x4(_positions[0]), Vector3.zero);
        foreach (var point in _positions)
            result.Encapsulate(matrix.MultiplyPoint3x4(point));
        return result;
    }
}
