// Stand-in for the game's MineDeployerInstance, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A placed mine.</summary>
public class MineDeployerInstance : MonoBehaviour
{
    public MineDeployerInstance(nint pointer) : base(pointer) { }
    public MineDeployerInstance() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn(pGearSpawnData spawnData)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncedPickup(Player.PlayerAgent player)
    {
    }
}
