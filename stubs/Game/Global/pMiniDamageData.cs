// Stand-in for the game's pMiniDamageData, written from ForgeCore's callers.

/// <summary>A damage message as it comes over the network.</summary>
public struct pMiniDamageData
{
    public UFloat16 damage;
}
