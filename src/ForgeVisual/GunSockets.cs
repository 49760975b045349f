using UnityEngine;

namespace ForgeVisual;

/// <summary>The nodes of a gun model that stand for the gun's own: its hand grips, muzzle, sight,
/// shell ejection, flashlight and magazine. Any may be missing.</summary>
public sealed class GunSockets
{
    public Transform RightHand;
    public Transform LeftHand;
    public Transform Muzzle;
    public Transform Sight;
    public Transform ShellEject;
    public Transform Flashlight;
    public Transform Magazine;
}
