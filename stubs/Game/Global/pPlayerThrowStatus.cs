// Stand-in for the game's pPlayerThrowStatus, written from ForgeCore's callers.

/// <summary>A throw's progress.</summary>
public struct pPlayerThrowStatus
{
    public StatusEnum status;

    public enum StatusEnum
    {
    }
}
