// Stand-in for the game's LG_PowerGenerator_Core, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration;

/// <summary>A power generator.</summary>
public class LG_PowerGenerator_Core : MonoBehaviour
{
    public LG_PowerGenerator_Core(nint pointer) : base(pointer) { }
    public LG_PowerGenerator_Core() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateChange(pPowerGeneratorState oldState, pPowerGeneratorState newState, bool isDropinState)
    {
    }
}
