// Stand-in for the game's GameEventManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using Player;

namespace GameEvent;

/// <summary>Records the game's events.</summary>
public class GameEventManager : Il2CppSystem.Object
{
    public GameEventManager(nint pointer) : base(pointer) { }
    public GameEventManager() : base(0) { }

    /// <summary>The events posted, oldest first.</summary>
    public static readonly List<(eGameEvent Event, PlayerAgent Player, float Value, string Text)> Posted = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PostEvent(eGameEvent e, PlayerAgent player, float value, string text, Il2CppSystem.Collections.Generic.Dictionary<string, string> metadata)
        => Posted.Add((e, player, value, text));
}
