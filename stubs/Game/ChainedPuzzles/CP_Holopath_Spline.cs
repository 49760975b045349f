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

    public bool Visible { get; private set; }

    public float Progress { get; private set; }

    public void SetVisible(bool visible) => Visible = visible;

    public void SetSplineProgress(float progress) => Progress = progress;

    public void Reveal(float delay) => Visible = true;
}
