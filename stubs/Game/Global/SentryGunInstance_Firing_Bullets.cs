// Stand-in for the game's SentryGunInstance_Firing_Bullets (global namespace), written from ForgeCore's callers.
using UnityEngine;

public class SentryGunInstance_Firing_Bullets : MonoBehaviour
{
    public SentryGunInstance_Firing_Bullets(nint pointer) : base(pointer)
    {
    }

    public GameObject m_muzzleFlash;

    public Transform MuzzleAlign;

    public Transform ShellEjectAlign;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void FireBullet()
    {
    }
}
