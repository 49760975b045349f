// Stand-in for the game's AgentMode, written from ForgeCore's callers.

namespace Agents;

public enum AgentMode
{
    Off,
    Agressive,
    Hibernate,
}
