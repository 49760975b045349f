// Stand-in for the game's EnemyAbility, written from ForgeCore's callers.

/// <summary>An enemy's ability (tentacle, projectile ...).</summary>
public class EnemyAbility : UnityEngine.MonoBehaviour
{
    public EnemyAbility(nint pointer) : base(pointer)
    {
    }

    public EnemyAbility() : base(0)
    {
    }

    public AgentAbility m_abilityType;

    public int AbilityIndex { get; set; }

    public Enemies.EnemyAgent m_owner;
}
