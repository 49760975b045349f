// Stand-in for the game's GameEventManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;
using Player;

namespace GameEvent;

/// <summary>Takes the game's events.</summary>
public class GameEventManager : Il2CppSystem.Object
{
    public GameEventManager(nint pointer) : base(pointer) { }
    public GameEventManager() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PostEvent(eGameEvent e, PlayerAgent player, float value, string text, Il2CppSystem.Collections.Generic.Dictionary<string, string> metadata)
    {
    }
}
