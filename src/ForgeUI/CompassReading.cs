using System;

namespace ForgeUI;

/// <summary>
/// A frame's compass points, up to a fixed number, located against the eye: Begin empties it, Add
/// puts points in, Locate works out each one's bearing, distance and height.
/// </summary>
internal sealed class CompassReading
{
    private readonly CompassPoint[] _points;

    internal CompassReading(int capacity)
    {
        _points = new CompassPoint[Math.Max(1, capacity)];
        for (var i = 0; i < _points.Length; i++) _points[i] = new CompassPoint();
    }

    internal int Count { get; private set; }

    /// <summary>The point, or null when there is no such point.</summary>
    internal CompassPoint Get(int index) => (uint)index < (uint)Count ? _points[index] : null;

    internal void Begin() => Count = 0;

    /// <summary>Adds a point; a full reading drops it.</summary>
    internal void Add(float x, float y, float z, CompassPointKind kind, int holder, bool automatic, float r, float g, float b, bool mapVisible)
    {
        if (Count >= _points.Length) return;
        var point = _points[Count++];
        point.Position = new UnityEngine.Vector3(x, y, z);
        point.Kind = kind;
        point.Holder = holder;
        point.Automatic = automatic;
        point.Colour = new UnityEngine.Color(r, g, b, 1f);
        point.MapVisible = mapVisible;
        point.Bearing = float.NaN;
        point.Distance = 0f;
        point.Height = 0f;
    }

    /// <summary>Locates every point from an eye looking along (lookX, lookZ) on the horizontal plane.</summary>
    internal void Locate(float eyeX, float eyeY, float eyeZ, float lookX, float lookZ)
    {
        for (var i = 0; i < Count; i++)
        {
            var point = _points[i];
            var p = point.Position;
            float dx = p.x - eyeX, dy = p.y - eyeY, dz = p.z - eyeZ;
            point.Bearing = ForgeUI.Bearing.Relative(lookX, lookZ, dx, dz);
            point.Distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            point.Height = dy;
        }
    }
}
