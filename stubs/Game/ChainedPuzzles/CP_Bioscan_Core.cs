// Stand-in for the game's ChainedPuzzles.CP_Bioscan_Core (a scan the players stand in), written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ChainedPuzzles;

public class CP_Bioscan_Core : MonoBehaviour
{
    public CP_Bioscan_Core(nint pointer) : base(pointer) { }
    public CP_Bioscan_Core() : base(0) { }

    /// <summary>Whether the local player stands in the scan's area.</summary>
    public bool m_isLocalInScanArea;

    /// <summary>Who the scan needs: 0 anyone, 1 the whole team, 2 one player alone.</summary>
    public int m_playerRequirement;

    public iChainedPuzzleHolopathSpline m_spline;

    public CellSoundPlayer m_sound;

    /// <summary>The scan's shared state changed: its status, how far, who is in it of how many it takes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSyncStateChange(eBioscanStatus status, float progress, Il2CppSystem.Collections.Generic.List<Player.PlayerAgent> playersInScan, int playersMax, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<bool> reqItemStatus, bool isRecall)
    {
    }
}
