// Stand-in for the game's SentryGunInstance (global namespace), written from ForgeCore's callers: a placed sentry
// with its firing and visuals parts, set by the start or a test.
using UnityEngine;

public class SentryGunInstance : MonoBehaviour
{
    public SentryGunInstance(nint pointer) : base(pointer)
    {
    }

    public SentryGunInstance() : base(0)
    {
    }

    /// <summary>The part that fires; a <see cref="SentryGunInstance_Firing_Bullets"/> for a bullet sentry.</summary>
    public MonoBehaviour m_firingComp;

    /// <summary>The part that shows; a <see cref="SentryGunInstance_ScannerVisuals_Plane"/> for a scanning sentry.</summary>
    public MonoBehaviour m_visualsComp;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnSpawn(pGearSpawnData spawnData)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnGearSpawnComplete()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PickUp(Player.PlayerAgent player)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SyncedPickup(Player.PlayerAgent player)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDespawn()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnBackpackCleanupCallback()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CleanUp()
    {
    }

    public float Ammo { get; set; }
    public float AmmoMaxCap { get; set; }

    public Player.PlayerBackpack m_belongsToBackpack;
}
