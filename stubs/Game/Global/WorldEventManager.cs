// Stand-in for the game's WorldEventManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using GameData;

/// <summary>Runs the level's world events.</summary>
public class WorldEventManager : Il2CppSystem.Object
{
    public WorldEventManager(nint pointer) : base(pointer) { }
    public WorldEventManager() : base(0) { }

    /// <summary>Every event executed, oldest first.</summary>
    public static readonly List<WardenObjectiveEventData> Executed = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ExecuteEvent_Internal(WardenObjectiveEventData e, float currentDuration)
    {
        Executed.Add(e);
        return true;
    }
}
