// Stand-in for the game's EnemyDetection, written from ForgeCore's callers.
using Agents;

namespace Enemies;

/// <summary>How an enemy senses its targets.</summary>
public class EnemyDetection : UnityEngine.MonoBehaviour
{
    public EnemyDetection(nint pointer) : base(pointer)
    {
    }

    public EnemyDetection() : base(0)
    {
    }

    /// <summary>Works out direction and distance to a target while the enemy sleeps (patched by PlayerNoise).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateDirectionDistanceToTarget_Hibernate(AgentTarget agentTarget)
    {
        if (agentTarget?.m_agent == null) return;
        agentTarget.m_distance = UnityEngine.Vector3.Distance(transform.position, agentTarget.m_agent.Position);
    }
}
