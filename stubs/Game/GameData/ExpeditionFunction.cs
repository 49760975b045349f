// Stand-in for the game's ExpeditionFunction, written from ForgeCore's callers.
namespace GameData;

/// <summary>What a level marker holds.</summary>
public enum ExpeditionFunction
{
}
