// Stand-in for the game's EnemyAgent, written from ForgeCore's callers.
using Agents;
using UnityEngine;

namespace Enemies;

/// <summary>An enemy in the level. OnDead marks it dead.</summary>
public class EnemyAgent : Agent
{
    public EnemyAgent(nint pointer) : base(pointer)
    {
    }

    public EnemyAgent() : base(0)
    {
    }

    public EnemyAI AI { get; set; }

    public EnemyLocomotion Locomotion { get; set; }

    public Dam_EnemyDamageBase Damage { get; set; }

    public Animator Anim { get; set; }

    public Transform AimTarget { get; set; }

    public CullingSystem.C_MovingCuller MovingCuller { get; set; }

    public bool ForceNoAnimationCulling { get; set; }

    /// <summary>The enemy's sound player: its voice and body sounds are posted on it.</summary>
    public CellSoundPlayer Sound { get; set; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Setup()
    {
        Alive = true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDead()
    {
        Alive = false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDeSpawn()
    {
        Alive = false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
    }

    public float SizeMultiplier { get; set; } = 1f;

    public GameData.EnemyDataBlock EnemyData { get; set; }
}
