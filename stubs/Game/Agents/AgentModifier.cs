// Stand-in for the game's AgentModifier, written from ForgeCore's callers.

namespace Agents;

public enum AgentModifier
{
}
