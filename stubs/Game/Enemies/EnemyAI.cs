// Stand-in for the game's EnemyAI, written from ForgeCore's callers.

namespace Enemies;

/// <summary>An enemy's mind: its mode and its navigation.</summary>
public class EnemyAI : UnityEngine.MonoBehaviour
{
    public EnemyAI(nint pointer) : base(pointer)
    {
    }

    public EnemyAI() : base(0)
    {
    }

    public Agents.AgentMode Mode { get; set; }

    public bool NavMeshAgentEnabled { get; set; } = true;

    public void SetNavMeshAgent(bool enabled) => NavMeshAgentEnabled = enabled;

    /// <summary>The target the enemy was last told of by a neighbour.</summary>
    public Agents.Agent PropagatedTarget { get; set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ModeChange(Agents.AgentMode mode) => Mode = mode;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InjectPropagatedTarget(Agents.Agent target) => PropagatedTarget = target;
}
