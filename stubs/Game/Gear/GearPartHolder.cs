// Stand-in for the game's GearPartHolder, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gear;

/// <summary>The parts a gear item is assembled from.</summary>
public class GearPartHolder : MonoBehaviour
{
    public GearPartHolder(nint pointer) : base(pointer) { }
    public GearPartHolder() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAllPartsSpawned()
    {
    }

    /// <summary>The nodes the hands, muzzle, sight, shell ejection, flashlight and magazine align to.</summary>
    public Transform m_aRightHand;
    public Transform m_aLeftHand;
    public Transform m_aMuzzle;
    public Transform m_aSightLook;
    public Transform m_aShellEject;
    public Transform m_aFlashlight;
    public Transform m_aMag;

    /// <summary>The receiver part's object, once spawned.</summary>
    public GameObject ReceiverPart;

    /// <summary>The sight part's data.</summary>
    public GameData.GearSightPartDataBlock SightData;
}
