using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>A built-in sight on a gun model: which sight (<see cref="GunSights.Kinds"/>), the
/// model's parts it replaces, and where it sits in the model's root space.</summary>
public sealed class GunSightFit
{
    public string Sight { get; init; } = "";
    public string[] Replace { get; init; } = Array.Empty<string>();
    public Vector3 At { get; init; }
}
