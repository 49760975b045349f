// Stand-in for the game's FPItemStateName, written from ForgeCore's callers.

/// <summary>The first-person item's states.</summary>
public enum FPItemStateName
{
    Hip,
    Aim,
}
