using HarmonyLib;

namespace ForgeUI;

/// <summary>
/// The scan the local player stands at, as the game's scanner reports it: whether one is running,
/// how far it is, how many players are in it of how many it takes, and who it needs.
/// <see cref="Version"/> moves with each report.
/// </summary>
public sealed class GameScan
{
    private static bool _installed;

    internal GameScan() { }

    public int Version { get; private set; }
    public bool Active { get; private set; }
    public float Progress { get; private set; } = -1f;
    public int PlayersIn { get; private set; }
    public int PlayersMax { get; private set; }
    public ScanRequirement Requirement { get; private set; }

    /// <summary>Puts the scanner's hook on, once; the interaction group carries it.</summary>
    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        PatchGroups.Ensure(PatchGroup.Interaction);
    }

    private void Report(bool active, float progress, int playersIn, int playersMax, int requirement)
    {
        Active = active;
        Progress = active ? Ease.Clamp01(progress) : -1f;
        PlayersIn = System.Math.Max(0, playersIn);
        PlayersMax = System.Math.Max(0, playersMax);
        Requirement = InteractionReading.Requirement(requirement);
        Version++;
    }

    [PatchGroup(PatchGroup.Interaction)]
    [HarmonyPatch(typeof(ChainedPuzzles.CP_Bioscan_Core), nameof(ChainedPuzzles.CP_Bioscan_Core.OnSyncStateChange))]
    private static class ScanReported
    {
        private static void Postfix(ChainedPuzzles.CP_Bioscan_Core __instance, ChainedPuzzles.eBioscanStatus status, float progress,
            Il2CppSystem.Collections.Generic.List<Player.PlayerAgent> playersInScan, int playersMax)
        {
            var active = status == ChainedPuzzles.eBioscanStatus.Scanning;
            // Only the scan the local player can see is read: the one marked as in view.
            if (__instance == null || !__instance.m_isLocalInScanArea && !active) return;
            UIKit.Scan.Report(active, progress, playersInScan?.Count ?? 0, playersMax, __instance.m_playerRequirement);
        }
    }
}
