// Stand-in for the game's pGearIDRange, written from ForgeCore's callers.

/// <summary>A gear definition as it is replicated.</summary>
public struct pGearIDRange
{
    public pName publicName;

    /// <summary>A replicated string.</summary>
    public struct pName
    {
        public string data;
    }
}
