// Stand-in for the game's pES_HitreactData, written from ForgeCore's callers.
using CharacterDestruction;
using UnityEngine;

namespace Enemies;

/// <summary>A hit reaction, as the master sends it.</summary>
public struct pES_HitreactData
{
    public Vector3 StartPosition;

    public Vector3 RotationDir;

    public ES_HitreactType ReactionType;

    public ImpactDirection ReactionDirection;

    public byte AnimationIndex;

    public float DeathDelay;

    public bool Propagated;

    public Vector3 DamagePos;
}
