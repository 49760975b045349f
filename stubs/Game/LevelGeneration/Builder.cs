// Stand-in for the game's Builder, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace LevelGeneration;

/// <summary>Builds and cleans up the level.</summary>
public class Builder : Il2CppSystem.Object
{
    public Builder(nint pointer) : base(pointer) { }
    public Builder() : base(0) { }

    /// <summary>How many levels were cleaned up.</summary>
    public static int LevelCleanups;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLevelCleanup() => LevelCleanups++;
}
