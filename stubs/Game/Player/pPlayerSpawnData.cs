// Stand-in for the game's pPlayerSpawnData, written from ForgeCore's callers.
namespace Player;

/// <summary>The synced data a player agent spawns with.</summary>
public struct pPlayerSpawnData
{
}
