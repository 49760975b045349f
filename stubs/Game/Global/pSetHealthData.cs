// Stand-in for the game's pSetHealthData, written from ForgeCore's callers.

/// <summary>A synced health value.</summary>
public struct pSetHealthData
{
    public UFloat16 health;
}
