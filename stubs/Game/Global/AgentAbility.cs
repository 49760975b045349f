// Stand-in for the game's AgentAbility, written from ForgeCore's callers.

public enum AgentAbility : byte
{
}
