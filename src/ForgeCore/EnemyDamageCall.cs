using Enemies;
using GameData;
using UnityEngine;

namespace ForgeCore
{
    /// <summary>
    /// A point of damage on an enemy, built once and passed through every receiver's
    /// before-hooks. Holders may change <see cref="Damage"/>; every other field is read-only.
    /// The holder that wrote the outcome declares it <see cref="Applied"/>.
    /// </summary>
    public sealed class EnemyDamageCall
    {
        /// <param name="receiver">The damage receiver.</param>
        /// <param name="damage">Amount dealt.</param>
        /// <param name="source">Responsible agent, null where the game passed none.</param>
        /// <param name="position">Hit position.</param>
        /// <param name="direction">Attack direction.</param>
        /// <param name="hitreact">Reaction to play.</param>
        /// <param name="tryForceHitreact">Whether reaction may preempt others.</param>
        /// <param name="limbId">Which limb was hit.</param>
        /// <param name="staggerDamageMulti">Stagger conversion.</param>
        /// <param name="noiseLevel">Sound attracted.</param>
        /// <param name="gearCategoryId">Weapon category.</param>
        public EnemyDamageCall(
            Dam_EnemyDamageBase receiver,
            float damage,
            Agents.Agent source,
            Vector3 position,
            Vector3 direction,
            ES_HitreactType hitreact,
            bool tryForceHitreact,
            int limbId,
            float staggerDamageMulti,
            DamageNoiseLevel noiseLevel,
            uint gearCategoryId)
        {
            // Every field except Damage is fixed here. Applied starts false and can be set only
            // within this assembly.
            Receiver = receiver;
            // Starts as the caller's amount. Each holder sees the value the previous holder left.
            Damage = damage;
            // Stored as passed, which can be null even though the type is not marked nullable.
            Source = source;
            Position = position;
            Direction = direction;
            Hitreact = hitreact;
            TryForceHitreact = tryForceHitreact;
            LimbId = limbId;
            StaggerDamageMulti = staggerDamageMulti;
            NoiseLevel = noiseLevel;
            GearCategoryId = gearCategoryId;
            // Asked once here. Unruled keeps that answer even if later holders change Damage or
            // the receiver's state.
            Unruled = Combat.TakeKill(receiver);
        }

        /// <summary>
        /// The damage receiver.
        /// </summary>
        public Dam_EnemyDamageBase Receiver { get; }

        /// <summary>
        /// Amount dealt, settable so a later holder works on what an earlier one produced rather than the caller's number again.
        /// </summary>
        public float Damage { get; set; }

        /// <summary>
        /// Responsible agent, null where the game passed none.
        /// </summary>
        public Agents.Agent Source { get; }

        /// <summary>
        /// Hit position.
        /// </summary>
        public Vector3 Position { get; }

        /// <summary>
        /// Attack direction.
        /// </summary>
        public Vector3 Direction { get; }

        /// <summary>
        /// Reaction to play.
        /// </summary>
        public ES_HitreactType Hitreact { get; }

        /// <summary>
        /// Whether reaction may preempt others.
        /// </summary>
        public bool TryForceHitreact { get; }

        /// <summary>
        /// Which limb was hit.
        /// </summary>
        public int LimbId { get; }

        /// <summary>
        /// Stagger conversion.
        /// </summary>
        public float StaggerDamageMulti { get; }

        /// <summary>
        /// Sound attracted.
        /// </summary>
        public DamageNoiseLevel NoiseLevel { get; }

        /// <summary>
        /// Weapon category.
        /// </summary>
        public uint GearCategoryId { get; }

        /// <summary>
        /// What <c>Combat.TakeKill</c> answered for the receiver when this call was built.
        /// </summary>
        public bool Unruled { get; }

        /// <summary>
        /// Declared by the holder that wrote the outcome; nobody else touches it.
        /// </summary>
        public bool Applied { get; internal set; }
    }
}
