// Stand-in for the game's pPlayerClimbLadder, written from ForgeCore's callers.

namespace Player;

/// <summary>A climb onto a ladder, as synced.</summary>
public struct pPlayerClimbLadder
{
    public ushort LadderID;
}
