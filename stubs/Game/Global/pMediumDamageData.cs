// Stand-in for the game's pMediumDamageData, written from ForgeCore's callers.

/// <summary>A damage message as it comes over the network.</summary>
public struct pMediumDamageData
{
    public UFloat16 damage;

    public Agents.pAgent source;
}
