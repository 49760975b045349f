// Stand-in for the game's ChainedPuzzleInstance, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ChainedPuzzles;

/// <summary>A chain of scan puzzles.</summary>
public class ChainedPuzzleInstance : MonoBehaviour
{
    public ChainedPuzzleInstance(nint pointer) : base(pointer) { }
    public ChainedPuzzleInstance() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateChange(pChainedPuzzleState oldState, pChainedPuzzleState newState, bool isRecall)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttemptInteract(eChainedPuzzleInteraction interaction)
    {
    }

    public CellSoundPlayer m_sound;
}
