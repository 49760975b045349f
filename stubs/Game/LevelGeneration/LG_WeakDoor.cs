// Stand-in for the game's LG_WeakDoor, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration;

/// <summary>A weak door.</summary>
public class LG_WeakDoor : MonoBehaviour
{
    public LG_WeakDoor(nint pointer) : base(pointer) { }
    public LG_WeakDoor() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSyncDoorStateChange(pDoorState state, bool isRecall)
    {
    }

    public float m_healthMax = 100f;

    public void OnSyncDoorGotDestroyed(float damage, bool destroyedByEnemy, bool isRecall, Agents.Agent source)
    {
    }
}
