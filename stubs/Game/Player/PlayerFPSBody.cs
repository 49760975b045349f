// Stand-in for the game's PlayerFPSBody, written from ForgeCore's callers.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RootMotion.FinalIK;
using UnityEngine;

namespace Player;

/// <summary>The local player's first-person body: its animator, the hands' IK, and its parts.</summary>
public class PlayerFPSBody : MonoBehaviour
{
    public PlayerFPSBody(nint pointer) : base(pointer)
    {
    }

    public PlayerFPSBody() : base(0)
    {
    }

    public Animator m_anim;
    public LimbIK m_leftHandIK;
    public LimbIK m_rightHandIK;
    public Il2CppReferenceArray<GameObject> m_gfxArms;
    public Il2CppReferenceArray<GameObject> m_gfxTorso;
    public Il2CppReferenceArray<GameObject> m_gfxLegs;
    public Il2CppReferenceArray<GameObject> m_gfxHead;
}
