using System.Numerics;

namespace ForgeVisual;

/// <summary>A grip point of a gun model in the holder's space, with the turn of its socket when it
/// has one of its own.</summary>
public readonly struct GunGrip
{
    public GunGrip(Vector3 position, Quaternion? rotation)
    {
        Position = position;
        Rotation = rotation;
    }

    public Vector3 Position { get; }

    public Quaternion? Rotation { get; }
}
