// Stand-in for the game's pActiveExpedition, written from ForgeCore's callers.
/// <summary>The active expedition, as the session syncs it.</summary>
public struct pActiveExpedition
{
    public eRundownKey rundownType;
    public eRundownTier tier;
    public int expeditionIndex;

    public int hostIDSeed;
    public int sessionSeed;
}
