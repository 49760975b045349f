// Stand-in for the game's iChainedPuzzleHolopathSpline, written from ForgeCore's callers.

namespace ChainedPuzzles;

/// <summary>A puzzle's holopath (Il2CppInterop gives the interface as a class).</summary>
public class iChainedPuzzleHolopathSpline : Il2CppSystem.Object
{
    public iChainedPuzzleHolopathSpline(nint pointer) : base(pointer)
    {
    }

    public iChainedPuzzleHolopathSpline() : base(0)
    {
    }

}
