using UnityEngine;

namespace ForgeUI;

/// <summary>
/// One point on the compass: where it is, what it is, whose (a player slot, or -1), its colour,
/// and, once located, its bearing from the view (degrees, 0 ahead, positive to the right), its
/// distance and how far above the eye it stands.
/// </summary>
public sealed class CompassPoint
{
    public Vector3 Position { get; internal set; }
    public CompassPointKind Kind { get; internal set; }
    public int Holder { get; internal set; }
    /// <summary>Whether the game placed it on its own, rather than a player or a mod.</summary>
    public bool Automatic { get; internal set; }
    public Color Colour { get; internal set; }
    /// <summary>Whether it shows on the map as well.</summary>
    public bool MapVisible { get; internal set; }
    public float Bearing { get; internal set; } = float.NaN;
    public float Distance { get; internal set; }
    public float Height { get; internal set; }
}
