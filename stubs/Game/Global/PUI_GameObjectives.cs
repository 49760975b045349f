// Stand-in for the game's PUI_GameObjectives, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The in-level objective panel.</summary>
public class PUI_GameObjectives : MonoBehaviour
{
    public PUI_GameObjectives(nint pointer) : base(pointer) { }
    public PUI_GameObjectives() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProgressionObjective(int ID, Il2CppSystem.Func<string> getHeaderText, Il2CppSystem.Func<string> getSubObjtext)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveProgressionObjective(int ID)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLevelCleanup()
    {
    }

    /// <summary>The objectives' heading.</summary>
    public TMPro.TextMeshPro m_header;
    /// <summary>Each layer's tag, main and sub text, main, secondary and overload in order.</summary>
    public TMPro.TextMeshPro[] m_layerTag = new TMPro.TextMeshPro[3];
    public TMPro.TextMeshPro[] m_layerMain = new TMPro.TextMeshPro[3];
    public TMPro.TextMeshPro[] m_layerSub = new TMPro.TextMeshPro[3];
    /// <summary>Each layer's status, by its value.</summary>
    public int[] m_layerStatus = new int[3];
    public TMPro.TextMeshPro m_timerTitle;
    public TMPro.TextMeshPro m_timerText;
    /// <summary>How many players are looking at the map, and the prompt shown meanwhile.</summary>
    public int m_mapViewers;
    public string m_mapPrompt = "";
}
