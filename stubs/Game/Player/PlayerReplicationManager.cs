// Stand-in for the game's PlayerReplicationManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Player;

/// <summary>Replicates a player's agent.</summary>
public class PlayerReplicationManager : Il2CppSystem.Object
{
    public PlayerReplicationManager(nint pointer) : base(pointer) { }
    public PlayerReplicationManager() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn(pPlayerSpawnData spawnData)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeSpawn()
    {
    }
}
