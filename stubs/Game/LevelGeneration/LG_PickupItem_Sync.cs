// Stand-in for the game's LG_PickupItem_Sync, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration;

/// <summary>A pickup item's synced state.</summary>
public class LG_PickupItem_Sync : MonoBehaviour
{
    public LG_PickupItem_Sync(nint pointer) : base(pointer) { }
    public LG_PickupItem_Sync() : base(0) { }

    public pPickupItemState State;

    public pPickupItemState GetCurrentState() => State;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateChange(pPickupItemState oldState, pPickupItemState newState, bool isRecall) => State = newState;
}
