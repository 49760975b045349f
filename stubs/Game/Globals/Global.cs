// Stand-in for the game's Global, written from ForgeCore's callers.
namespace Globals;

/// <summary>The game's global settings.</summary>
public class Global : Il2CppSystem.Object
{
    public Global(nint pointer) : base(pointer) { }
    public Global() : base(0) { }

    /// <summary>The rundown the game loads.</summary>
    public static uint RundownIdToLoad;

    /// <summary>The rundowns on offer; a test fills it.</summary>
    public static Il2CppSystem.Collections.Generic.List<uint> ActiveRundownIds = new();

    public static bool UseLocalRundownOverride;
}
