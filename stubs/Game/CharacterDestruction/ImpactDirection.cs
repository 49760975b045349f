// Stand-in for the game's ImpactDirection, written from ForgeCore's callers.
namespace CharacterDestruction;

public enum ImpactDirection
{
}
