// Stand-in for the game's LG_WeakDoor, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration;

/// <summary>A weak door.</summary>
public class LG_WeakDoor : MonoBehaviour
{
    public LG_WeakDoor(nint pointer) : base(pointer) { }
    public LG_WeakDoor() : base(0) { }

    /// <summary>The door's synced state.</summary>
    public pDoorState State;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSyncDoorStateChange(pDoorState state, bool isRecall) => State = state;

    public float m_healthMax = 100f;

    public bool Destroyed;

    public void OnSyncDoorGotDestroyed(float damage, bool destroyedByEnemy, bool isRecall, Agents.Agent source) => Destroyed = true;
}
