// Stand-in for the game's pInfection, written from ForgeCore's callers.

/// <summary>A change of a player's infection.</summary>
public struct pInfection
{
    public float amount;
}
