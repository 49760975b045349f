// Stand-in for the game's LG_WardenObjective_Reactor, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LevelGeneration;

/// <summary>A reactor objective.</summary>
public class LG_WardenObjective_Reactor : MonoBehaviour
{
    public LG_WardenObjective_Reactor(nint pointer) : base(pointer) { }
    public LG_WardenObjective_Reactor() : base(0) { }

    /// <summary>The message it shows.</summary>
    public string Message;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGUIMessage(bool visible, string msg, string timerPrefix, string timerSuffix) => Message = msg;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateChange(pReactorState oldState, pReactorState newState, bool isDropinState)
    {
    }
}
