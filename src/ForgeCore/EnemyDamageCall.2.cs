/*
 * Bundles one hit on an enemy: the receiving damage base, the amount, the source, where and which
 * way it struck, the hit reaction, the limb, the stagger multiplier, the noise level and the gear
 * category. Every value but Damage is fixed when the object is built, and Applied has an internal
 * setter.
 */
using System.Runtime.CompilerServices;
using Agents;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace ForgeCore;

/// Describes damage landing on an enemy. Handlers may change <c>Damage</c>.
public sealed class EnemyDamageCall
{
    /// <summary>
    /// Stores each argument as given, with no checks, so a null receiver or a negative damage
    /// passes through unchanged.
    /// </summary>
    public EnemyDamageCall(Dam_EnemyDamageBase receiver, float damage, Agent? source, Vector3 position,
        Vector3 direction, ES_HitreactType hitreact, bool tryForceHitreact, int limbId,
        float staggerDamageMulti, DamageNoiseLevel noiseLevel, uint gearCategoryId)
    {
        Receiver = receiver;
        Damage = damage;
        Source = source;
        Position = position;
        Direction = direction;
        Hitreact = hitreact;
        TryForceHitreact = tryForceHitreact;
        LimbId = limbId;
        StaggerDamageMulti = staggerDamageMulti;
        NoiseLevel = noiseLevel;
        GearCategoryId = gearCategoryId;
    }

    public Dam_EnemyDamageBase Receiver { get; }
    /// Settable.
    public float Damage { get; set; }
    /// May be null.
    public Agent? Source { get; }
    public Vector3 Position { get; }
    public Vector3 Direction { get; }
    public ES_HitreactType Hitreact { get; }
    public bool TryForceHitreact { get; }
    public int LimbId { get; }
    public float StaggerDamageMulti { get; }
    public DamageNoiseLevel NoiseLevel { get; }
    public uint GearCategoryId { get; }
    /// Whether the damage has been applied.
    public bool Applied { get; internal set; }
}
