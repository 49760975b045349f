namespace ForgeCore;

internal readonly struct VolumeBox
{
    public VolumeBox(
        int dimension,
        float minX,
        float minY,
        float minZ,
        float maxX,
        float maxY,
        float maxZ)
        : this(dimension, 0f, 0f, 0f, minX, minY, minZ, maxX, maxY, maxZ)
    {
    }

    public VolumeBox(
        int dimension,
        float originX,
        float originZ,
        float yaw,
        float minX,
        float minY,
        float minZ,
        float maxX,
        float maxY,
        float maxZ)
    {
        Dimension = dimension;
        OriginX = originX;
        OriginZ = originZ;
        // Cos and Sin are taken once here, so each containment test costs a few multiplies.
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

    /// <summary>
    /// Size is a volume, so a box with zero extent on any axis has Size 0.
    /// </summary>
    internal float Size => (MaxX - MinX) * (MaxY - MinY) * (MaxZ - MinZ);

    internal bool ContainsXz(float x, float z)
    {
        var deltaX = x - OriginX;
        var deltaZ = z - OriginZ;
        // Turns the point into the box's own frame about the origin; with yaw 0, Cos is 1 and Sin
        // is 0, so localX equals deltaX.
        var localX = deltaX * Cos - deltaZ * Sin;
        var localZ = deltaX * Sin + deltaZ * Cos;
        return localX >= MinX && localX <= MaxX && localZ >= MinZ && localZ <= MaxZ;
    }

    internal bool ContainsY(float y) => y >= MinY && y <= MaxY;

    /// <summary>
    /// Distance in y to the nearest face, 0 inside: with MinY 2 and MaxY 5, y 0 gives 2 and y 7
    /// gives 2.
    /// </summary>
    internal float GapY(float y)
    {
        if (y < MinY)
        {
            return MinY - y;
        }

        return y > MaxY ? y - MaxY : 0f;
    }
}

/// <summary>
/// Boxes registered by index. A box takes part in a pick only once it is
/// known to exist; until then its slot holds a box in no dimension.
/// </summary>
internal sealed class VolumeBoxes
{
    private VolumeBox[] _real = Array.Empty<VolumeBox>();
    private VolumeBox[] _live = Array.Empty<VolumeBox>();
    private bool[] _ready = Array.Empty<bool>();

    public int Count => _real.Length;

    public int Add(VolumeBox box)
    {
        _real = [.. _real, box];
        // The placeholder is in dimension -1, so until the box is known to exist it matches no
        // pick.
        _live = [.. _live, new VolumeBox(-1, 0f, 0f, 0f, 0f, 0f, 0f)];
        _ready = [.. _ready, false];
        return _real.Length - 1;
    }

    public void Replace(int index, VolumeBox box)
    {
        _real[index] = box;
        // A box not yet ready only changes its stored copy; it goes live at the next Choose that
        // finds it exists.
        if (_ready[index])
        {
            _live[index] = box;
        }
    }

    public int Choose<TState>(
        TState state,
        Func<TState, int, bool> exists,
        int dimension,
        float x,
        float y,
        float z)
    {
        for (var index = 0; index < _ready.Length; index++)
        {
            // Once a box is ready it stays ready, so exists is asked again only for boxes not yet
            // seen.
            if (!_ready[index] && exists(state, index))
            {
                _ready[index] = true;
                _live[index] = _real[index];
            }
        }

        return VolumePick.Choose(new ReadOnlySpan<VolumeBox>(_live), dimension, x, y, z);
    }
}

/// <summary>
/// Picks the box that a point stands in.
/// </summary>
internal static class VolumePick
{
    /// <summary>
    /// The index of the box in dimension that holds x/z, or -1. A box that also holds y wins;
    /// otherwise the least gap in y, and between equal gaps the smaller box. Example: a floor box
    /// y 0..4 and the room above y 4..8, both over the point: y 6 gives the room above, y 10 also
    /// (gap 2 against 6).
    /// </summary>
    public static int Choose(ReadOnlySpan<VolumeBox> boxes, int dimension, float x, float y, float z)
    {
        var best = -1;
        var bestGap = float.MaxValue;
        var bestSize = float.MaxValue;
        for (var index = 0; index < boxes.Length; index++)
        {
            ref readonly var box = ref boxes[index];
            if (box.Dimension != dimension || !box.ContainsXz(x, z))
            {
                continue;
            }

            // GapY is 0 exactly when the box holds y, so the least gap also prefers a box that
            // holds y.
            var gap = box.GapY(y);
            var size = box.Size;
            if (gap < bestGap || (gap == bestGap && size < bestSize))
            {
                best = index;
                bestGap = gap;
                bestSize = size;
            }
        }

        return best;
    }
}
