using System.Numerics;

namespace ForgeVisual;

/// <summary>The points a part model puts on a game gun, in the model's own space: where the left
/// hand holds it, and where its muzzle and sight are. A point left null keeps the gun's own.</summary>
public struct GunPartPoint
{
    public Vector3? LeftHand;
    public Vector3? Muzzle;
    public Vector3? Sight;
}
