// Stand-in for the game's PUI_WardenIntel, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The in-level Warden intel messages.</summary>
public class PUI_WardenIntel : MonoBehaviour
{
    public PUI_WardenIntel(nint pointer) : base(pointer) { }
    public PUI_WardenIntel() : base(0) { }

    /// <summary>The sub-objective message shown last, and whether it was a priority one.</summary>
    public string SubObjective;
    public bool Priority;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSubObjectiveMessage(string lastSubObj, string newSubObj, bool isAdditional, float size, float duration)
    {
        SubObjective = isAdditional ? lastSubObj + newSubObj : newSubObj;
        Priority = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPrioritySubObjectiveMessage(string lastSubObj, string newSubObj, bool isAdditional, float size, float duration)
    {
        SubObjective = isAdditional ? lastSubObj + newSubObj : newSubObj;
        Priority = true;
    }
}
