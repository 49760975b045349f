namespace ForgeCore;

/// <summary>One transport volume, exactly what a line needs: a box that may
/// turn, its elevators, and the state its game assigned. The player side
/// builds these from what the game gave it (baking coordinates and the state
/// value into numbers this type never learns about); the choice runs here,
/// where the tests are.</summary>
internal readonly struct VolumeBox
{
    /// <summary>
    /// Axis-aligned: origin 0 and yaw 0 give Cos 1 and Sin 0, so local coordinates equal world X
    /// and Z.
    /// </summary>
    public VolumeBox(int dimension, float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        : this(dimension, 0f, 0f, 0f, minX, minY, minZ, maxX, maxY, maxZ) { }

    /// <summary>A box that may turn about the vertical through its origin.</summary>
    public VolumeBox(int dimension, float originX, float originZ, float yaw,
        float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
    {
        Dimension = dimension;
        OriginX = originX;
        OriginZ = originZ;
        // The yaw is taken in radians. Cosine and sine are computed once per box, not per test.
        Cos = MathF.Cos(yaw);
        Sin = MathF.Sin(yaw);
        MinX = minX;
        MinY = minY;
        MinZ = minZ;
        MaxX = maxX;
        MaxY = maxY;
        MaxZ = maxZ;
    }

    public int Dimension { get; }
    public float OriginX { get; }
    public float OriginZ { get; }
    public float Cos { get; }
    public float Sin { get; }
    public float MinX { get; }
    public float MinY { get; }
    public float MinZ { get; }
    public float MaxX { get; }
    public float MaxY { get; }
    public float MaxZ { get; }

    internal float Size => (MaxX - MinX) * (MaxY - MinY) * (MaxZ - MinZ);

    /// <summary>The point turned into the box's own frame about its origin.</summary>
    internal bool ContainsXz(float x, float z)
    {
        var dx = x - OriginX;
        var dz = z - OriginZ;
        // Rotates the offset from the origin. For example, with yaw π/2, an offset (0, 1) becomes
        // local (-1, 0). The X and Z bounds are in this frame; Y is never turned or offset.
        var localX = dx * Cos - dz * Sin;
        var localZ = dx * Sin + dz * Cos;
        return localX >= MinX && localX <= MaxX && localZ >= MinZ && localZ <= MaxZ;
    }

    internal bool ContainsY(float y) => y >= MinY && y <= MaxY;

    /// <summary>
    /// For example, with MinY 0 and MaxY 3, y = 5 gives 2, and any y inside gives 0.
    /// </summary>
    internal float GapY(float y) => y < MinY ? MinY - y : y > MaxY ? y - MaxY : 0f;
}

/// <summary>A line's volume list: the real boxes as given, and a live copy that is what is
/// examined, refreshed from a real one only once that volume exists.</summary>
internal sealed class VolumeBoxes
{
    private VolumeBox[] _real = Array.Empty<VolumeBox>();
    private VolumeBox[] _live = Array.Empty<VolumeBox>();
    private bool[] _ready = Array.Empty<bool>();

    public int Count => _real.Length;

    public int Add(VolumeBox box)
    {
        _real = [.._real, box];
        // Until the volume is ready, its live slot holds a dimension -1 box with zero extents, so
        // live and real keep the same indices.
        _live = [.._live, new VolumeBox(-1, 0f, 0f, 0f, 0f, 0f, 0f)];
        _ready = [.._ready, false];
        return _real.Length - 1;
    }

    /// <summary>Into the real list, and into the live copy once that volume is ready.</summary>
    public void Replace(int index, VolumeBox box)
    {
        _real[index] = box;
        // Before the volume is ready, only the real list changes; it becomes live at the first
        // Choose that finds the volume exists.
        if (_ready[index])
            _live[index] = box;
    }

    public int Choose<TState>(TState state, Func<TState, int, bool> exists, int dimension, float x, float y, float z)
    {
        for (var i = 0; i < _ready.Length; i++)
        {
            // A ready volume is never checked again. The state is passed through to exists, so the
            // caller needs no capturing lambda.
            if (_ready[i] || !exists(state, i))
                continue;
            _ready[i] = true;
            _live[i] = _real[i];
        }
        return VolumePick.Choose(_live, dimension, x, y, z);
    }
}
