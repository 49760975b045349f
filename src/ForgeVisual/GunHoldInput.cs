using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// What a gun hold is solved from, all in the holder's space: the donor gun's hand nodes, muzzle
/// and sight, the model's grips, muzzle and sight as it stands unscaled at the holder's origin,
/// its length along its front, and the grip table's hand adjustments.
/// </summary>
public sealed class GunHoldInput
{
    public Vector3 NativeRight { get; init; }
    public Quaternion NativeRightRotation { get; init; }
    public Vector3 NativeLeft { get; init; }
    public Quaternion NativeLeftRotation { get; init; }
    public Vector3? NativeMuzzle { get; init; }
    public Vector3? NativeSight { get; init; }
    public GunGrip ModelRight { get; init; }
    public GunGrip ModelLeft { get; init; }
    public Vector3? ModelMuzzle { get; init; }
    public Vector3? ModelSight { get; init; }
    public float ModelLength { get; init; }
    public Vector3 RightAdjust { get; init; }
    public Vector3 LeftAdjust { get; init; }
}
