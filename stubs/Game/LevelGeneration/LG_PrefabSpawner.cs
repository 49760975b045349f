// Stand-in for the game's LG_PrefabSpawner, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration;

/// <summary>A prefab the level builds.</summary>
public class LG_PrefabSpawner : MonoBehaviour
{
    public LG_PrefabSpawner(nint pointer) : base(pointer) { }
    public LG_PrefabSpawner() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject OnBuild() => new GameObject(name);
}
