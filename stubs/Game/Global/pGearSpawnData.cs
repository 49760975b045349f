// Stand-in for the game's pGearSpawnData, written from ForgeCore's callers.

/// <summary>The synced data a gear item spawns with.</summary>
public struct pGearSpawnData
{
    public SNetwork.pPlayer owner;

    public pGearIDRange gearIDRange;
}
