// Stand-in for the game's PUI_GameObjectives, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The in-level objective panel.</summary>
public class PUI_GameObjectives : MonoBehaviour
{
    public PUI_GameObjectives(nint pointer) : base(pointer) { }
    public PUI_GameObjectives() : base(0) { }

    /// <summary>The progression objectives shown, by ID.</summary>
    public readonly Dictionary<int, (Il2CppSystem.Func<string> Header, Il2CppSystem.Func<string> SubObjective)> Progression = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProgressionObjective(int ID, Il2CppSystem.Func<string> getHeaderText, Il2CppSystem.Func<string> getSubObjtext)
        => Progression[ID] = (getHeaderText, getSubObjtext);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveProgressionObjective(int ID) => Progression.Remove(ID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLevelCleanup() => Progression.Clear();
}
