// Stand-in for the game's pEnemySpawnData, written from ForgeCore's callers.
namespace Enemies;

/// <summary>The synced data an enemy spawns with.</summary>
public struct pEnemySpawnData
{
}
