// Stand-in for the game's pAgent, written from ForgeCore's callers.

namespace Agents;

/// <summary>A replicated reference to an agent.</summary>
public struct pAgent
{
    public ushort pAgentID;

    public bool TryGet(out Agent agent)
    {
        agent = null;
        foreach (var candidate in UnityEngine.Object.FindObjectsOfType<Agent>())
        {
            if (candidate.GlobalID == pAgentID)
            {
                agent = candidate;
                return true;
            }
        }

        return false;
    }

    public void Set(Agent agent) => pAgentID = (ushort)(agent == null ? 0 : agent.GlobalID);
}
