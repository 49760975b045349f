// Stand-in for Unity's AI.NavMeshAgent, written from ForgeCore's callers.
namespace UnityEngine.AI;

public class NavMeshAgent : Behaviour
{
    public NavMeshAgent(nint pointer) : base(pointer)
    {
    }

    public NavMeshAgent() : base(0)
    {
    }
}
