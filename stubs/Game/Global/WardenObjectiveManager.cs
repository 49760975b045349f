// Stand-in for the game's WardenObjectiveManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>Tracks the expedition's objectives.</summary>
public class WardenObjectiveManager : Il2CppSystem.Object
{
    public WardenObjectiveManager(nint pointer) : base(pointer) { }
    public WardenObjectiveManager() : base(0) { }

    /// <summary>Whether the expedition has failed, and whether its objectives are done.</summary>
    public static bool ExpeditionFailed;
    public static bool ObjectivesDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckExpeditionFailed() => ExpeditionFailed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckExpeditionSuccess() => ObjectivesDone;

    public static pWardenObjectiveState CurrentState;
}
