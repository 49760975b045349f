// Stand-in for the game's pSetDeadData, written from ForgeCore's callers.

/// <summary>The master's word that a player died.</summary>
public struct pSetDeadData
{
}
