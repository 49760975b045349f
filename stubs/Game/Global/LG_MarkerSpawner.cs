// Stand-in for the game's LG_MarkerSpawner, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using GameData;
using UnityEngine;

/// <summary>A point where the level places a random function prefab.</summary>
public class LG_MarkerSpawner : MonoBehaviour
{
    public LG_MarkerSpawner(nint pointer) : base(pointer) { }
    public LG_MarkerSpawner() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TrySpawnRandomPrefab(ExpeditionFunction func, float randomSel, float randomRot, float randomRotNoise,
        out bool functionWasSpawned, out GameObject spawnedGO)
    {
        functionWasSpawned = true;
        spawnedGO = new GameObject(func.ToString());
        return true;
    }
}
