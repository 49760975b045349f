using System.Numerics;

namespace ForgeVisual;

/// <summary>A pose in a gun holder's space: where a node stands and how it is turned.</summary>
public readonly struct GunFrame
{
    public GunFrame(Vector3 position, Quaternion rotation)
    {
        Position = position;
        Rotation = rotation;
    }

    public Vector3 Position { get; }

    public Quaternion Rotation { get; }
}
