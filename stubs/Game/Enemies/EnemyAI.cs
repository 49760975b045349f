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

    public void SetNavMeshAgent(bool enabled)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ModeChange(Agents.AgentMode mode) => Mode = mode;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InjectPropagatedTarget(Agents.Agent target)
    {
    }
}
