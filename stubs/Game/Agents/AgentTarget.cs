// Stand-in for the game's AgentTarget, written from ForgeCore's callers.

namespace Agents;

/// <summary>An enemy's notion of one target: the agent and how far it seems.</summary>
public class AgentTarget : Il2CppSystem.Object
{
    public AgentTarget(nint pointer) : base(pointer)
    {
    }

    public AgentTarget() : base(0)
    {
    }

    public Agent m_agent;

    public float m_distance;
}
