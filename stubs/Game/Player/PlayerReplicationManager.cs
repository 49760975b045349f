// Stand-in for the game's PlayerReplicationManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Player;

/// <summary>Replicates a player's agent.</summary>
public class PlayerReplicationManager : Il2CppSystem.Object
{
    public PlayerReplicationManager(nint pointer) : base(pointer) { }
    public PlayerReplicationManager() : base(0) { }

    /// <summary>The spawn data it last spawned from, and whether the agent is spawned.</summary>
    public pPlayerSpawnData SpawnData;
    public bool Spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn(pPlayerSpawnData spawnData)
    {
        SpawnData = spawnData;
        Spawned = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeSpawn() => Spawned = false;
}
