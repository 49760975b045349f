// Stand-in for the game's CP_Holopath_Spline, written from ForgeCore's callers.

namespace ChainedPuzzles;

/// <summary>A holopath drawn to a scan.</summary>
public class CP_Holopath_Spline : iChainedPuzzleHolopathSpline
{
    public CP_Holopath_Spline(nint pointer) : base(pointer)
    {
    }

    public CP_Holopath_Spline() : base(0)
    {
    }


    public void SetVisible(bool visible)
    {
    }

    public void SetSplineProgress(float progress)
    {
    }

    public void Reveal(float delay)
    {
    }
}
