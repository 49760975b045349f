// Stand-in for the game's RundownManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>The rundowns and the active expedition.</summary>
public class RundownManager : Il2CppSystem.Object
{
    public RundownManager(nint pointer) : base(pointer) { }
    public RundownManager() : base(0) { }

    public static RundownManager Current;

    /// <summary>The host selects an expedition: its rundown's key is active and the selection is stored as every
    /// machine stores it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MasterSelectActiveExpedition(eRundownKey rundownKey, eRundownTier tier, int expeditionIndex, string rundownKeyText, uint rundownId)
    {
        ActiveRundownKey = rundownKeyText;
        SetActiveExpedition(new pActiveExpedition { rundownType = rundownKey, tier = tier, expeditionIndex = expeditionIndex });
    }

    /// <summary>Stores a selection (see TrySetActiveExpedition).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetActiveExpedition(pActiveExpedition expPackage) => Current.TrySetActiveExpedition(expPackage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRundownProgression(string rundownKey, bool force)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnExpeditionEnded(ExpeditionEndState endState)
    {
    }

    /// <summary>The active expedition's data, as the last selection stored it.</summary>
    public static GameData.ExpeditionInTierData ActiveExpedition;

    public static pActiveExpedition ActiveExpeditionData;

    public static string ActiveExpeditionUniqueKey;

    public static string ActiveRundownKey;

    public static bool RundownProgressionReady;

    public static pActiveExpedition GetActiveExpeditionData() => ActiveExpeditionData;

    public static string GetLocalRundownKey(uint rundownId) => "Local_" + rundownId;

    public static bool TryGetIdFromLocalRundownKey(string key, out uint rundownId)
    {
        rundownId = 0;
        return key != null && key.StartsWith("Local_") && uint.TryParse(key.Substring(6), out rundownId);
    }

    public static string GetRundownProgressionExpeditionKey(eRundownTier tier, int expeditionIndex) => tier + "_" + expeditionIndex;

    public static bool HasSecondaryLayer(GameData.ExpeditionInTierData expedition) => expedition?.SecondaryLayerEnabled == true;

    public static bool HasThirdLayer(GameData.ExpeditionInTierData expedition) => expedition?.ThirdLayerEnabled == true;

    public static bool HasAllCompletetionPossibility(GameData.ExpeditionInTierData expedition) => HasSecondaryLayer(expedition) || HasThirdLayer(expedition);

    public void SetPlayerRundownProgression(DropServer.DropServerManager.RundownProgressionResponse response)
    {
    }

    public void RequestRundownProgressionUpdate() => UpdateRundownProgression(ActiveRundownKey, true);

    /// <summary>Stores a selection: the expedition of the rundown to load at its tier and index becomes the active
    /// one and takes its seeds; false when the rundown has no such expedition.</summary>
    public bool TrySetActiveExpedition(pActiveExpedition data)
    {
        var rundown = GameData.RundownDataBlock.GetBlock(Globals.Global.RundownIdToLoad);
        var tier = rundown == null ? null : new[] { rundown.TierA, rundown.TierB, rundown.TierC, rundown.TierD, rundown.TierE }[(int)data.tier - 1];
        var expedition = tier != null && data.expeditionIndex < tier.Count ? tier[data.expeditionIndex] : null;
        if (expedition == null)
            return false;
        expedition.HostSeed = data.hostIDSeed;
        expedition.SessionSeed = data.sessionSeed;
        ActiveExpedition = expedition;
        ActiveExpeditionData = data;
        return true;
    }
}
