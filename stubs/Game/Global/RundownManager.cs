// Stand-in for the game's RundownManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>The rundowns and the active expedition.</summary>
public class RundownManager : Il2CppSystem.Object
{
    public RundownManager(nint pointer) : base(pointer) { }
    public RundownManager() : base(0) { }

    public static RundownManager Current;

    /// <summary>The expedition selected last, and how the last one ended.</summary>
    public static pActiveExpedition SelectedExpedition;
    public static ExpeditionEndState LastEndState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MasterSelectActiveExpedition(eRundownKey rundownKey, eRundownTier tier, int expeditionIndex, string rundownKeyText, uint rundownId)
        => SelectedExpedition = new pActiveExpedition { rundownType = rundownKey, tier = tier, expeditionIndex = expeditionIndex };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetActiveExpedition(pActiveExpedition expPackage) => SelectedExpedition = expPackage;

    /// <summary>The rundown whose progression was asked for last.</summary>
    public string ProgressionRequested;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRundownProgression(string rundownKey, bool force) => ProgressionRequested = rundownKey;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnExpeditionEnded(ExpeditionEndState endState) => LastEndState = endState;
}
