// Stand-in for the game's EnemySync, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Enemies;

/// <summary>Syncs an enemy's spawn and despawn.</summary>
public class EnemySync : Il2CppSystem.Object
{
    public EnemySync(nint pointer) : base(pointer) { }
    public EnemySync() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn(pEnemySpawnData spawnData)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDespawn()
    {
    }
}
