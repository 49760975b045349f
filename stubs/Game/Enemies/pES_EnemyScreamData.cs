// Stand-in for the game's pES_EnemyScreamData, written from ForgeCore's callers.
namespace Enemies;

/// <summary>The synced data of a scream.</summary>
public struct pES_EnemyScreamData
{
    public byte AnimIndex;
}
