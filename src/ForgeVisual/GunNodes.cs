using Gear;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A game gun's own nodes: its hand grips, muzzle, sight, shell ejection, flashlight and
/// magazine, as its part holder points at them, with the weapon's aligns where the holder has
/// none.</summary>
internal sealed class GunNodes
{
    internal Transform RightHand;
    internal Transform LeftHand;
    internal Transform Muzzle;
    internal Transform Sight;
    internal Transform ShellEject;
    internal Transform Flashlight;
    internal Transform Magazine;

    internal static GunNodes Of(GearPartHolder holder, ItemEquippable weapon)
    {
        return new GunNodes
        {
            RightHand = Either(holder.m_aRightHand, weapon != null ? weapon.m_rightHandGripAlign : null),
            LeftHand = Either(holder.m_aLeftHand, weapon != null ? weapon.m_leftHandGripAlign : null),
            Muzzle = Either(holder.m_aMuzzle, weapon != null ? weapon.MuzzleAlign : null),
            Sight = Either(holder.m_aSightLook, weapon != null ? weapon.SightLookAlign : null),
            ShellEject = Either(holder.m_aShellEject, null),
            Flashlight = Either(holder.m_aFlashlight, null),
            Magazine = Either(holder.m_aMag, null),
        };

        // A destroyed node counts as none, so the fallback stands in for it.
        static Transform Either(Transform own, Transform fallback) =>
            own != null ? own : fallback != null ? fallback : null;
    }
}
