// Stand-in for the game's pES_EnemyAttackData, written from ForgeCore's callers.
using UnityEngine;

namespace Enemies;

/// <summary>An attack's start, as the master sends it.</summary>
public struct pES_EnemyAttackData
{
    public Vector3 Position;

    public Vector3 TargetPosition;

    public byte AnimIndex;

    public float Duration;

    public Agents.pAgent TargetAgent;

    public AgentAbility AbilityType;

    public byte AbilityIndex;
}
