using System.Numerics;

namespace ForgeVisual;

/// <summary>What a built-in sight is: how much it magnifies, and the point looked through, in the
/// sight's own space.</summary>
public sealed class SightKind
{
    public SightKind(float magnification, Vector3 look)
    {
        Magnification = magnification;
        Look = look;
    }

    public float Magnification { get; }

    public Vector3 Look { get; }
}
