// Stand-in for the game's LG_ResourceContainer_Sync, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration;

/// <summary>A resource container's synced state.</summary>
public class LG_ResourceContainer_Sync : MonoBehaviour
{
    public LG_ResourceContainer_Sync(nint pointer) : base(pointer) { }
    public LG_ResourceContainer_Sync() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateChange(pResourceContainerItemState oldState, pResourceContainerItemState newState, bool isRecall)
    {
    }
}
