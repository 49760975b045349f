using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// One row of a gun model's grip table: the hold preset it is seated by, the spots (in the
/// model's root space) of its muzzle, sight, shell ejection and flashlight where the model names
/// none, and how far the right and left hand targets are moved (holder space).
/// </summary>
public sealed class GunGripEntry
{
    public string Preset { get; init; } = "";
    public Vector3? Muzzle { get; init; }
    public Vector3? Sight { get; init; }
    public Vector3? ShellEject { get; init; }
    public Vector3? Flashlight { get; init; }
    public Vector3 Right { get; init; }
    public Vector3 Left { get; init; }
}
