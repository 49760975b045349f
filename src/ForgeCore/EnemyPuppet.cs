using System;
using Agents;
using CharacterDestruction;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using Player;
using UnityEngine;
using UnityEngine.AI;
namespace ForgeCore;

/// <summary>An enemy of the level that Forge is holding still, and moving. We don't build the enemies
/// Forge sends - we find the ones already standing in the level and take them over, and give each one
/// back when we are done.</summary>
public sealed class EnemyPuppet : IDisposable
{
    private readonly string _owner;
    private readonly AgentMode _mode;
    private readonly bool _rootMotion;
    private readonly bool _immortal;
    private readonly bool _noCulling;
    private readonly bool _keepState;
    private readonly float _speed;
    private readonly NavMeshAgent _nav;
    private readonly bool _navEnabled;
    /// <summary>
    /// The pointer is kept apart from Agent so Dispose and Die can still take it out of the held
    /// set after the native enemy is gone.
    /// </summary>
    private readonly nint _pointer;
    private bool _disposed;
    private float _actionEnds;
    private bool _acting;
    private EnemyPose _pose;
    private bool _detecting;
    /// <summary>
    /// Starts at infinity on x so the first Drive always counts as a move and writes Agent.Position
    /// and the culler room.
    /// </summary>
    private Vector3 _placed = new Vector3(float.PositiveInfinity, 0f, 0f);
    private ES_StateEnum _walkState = ES_StateEnum.Locomotion;

    /// <param name="enemy">The enemy the level put here, and the one we hand back when we finish.</param>
    internal EnemyPuppet(EnemyAgent enemy, string owner)
    {
        Agent = enemy;
        _owner = owner;
        // Everything Hold and Rate change is read here first, before Hold runs, so Dispose can
        // restore it exactly.
        _mode = enemy.AI.Mode;
        _rootMotion = enemy.Anim.applyRootMotion;
        _immortal = enemy.Damage.IsImortal;
        _noCulling = enemy.ForceNoAnimationCulling;
        _speed = enemy.Anim.speed;
        _keepState = enemy.Anim.keepAnimatorControllerStateOnDisable;
        _nav = enemy.GetComponent<NavMeshAgent>();
        _navEnabled = _nav != null && _nav.enabled;
        // Kept on so that switching the animator off with a zero Rate leaves the clip's state
        // where it stopped; Dispose puts the enemy's own setting back.
        enemy.Anim.keepAnimatorControllerStateOnDisable = true;
        Patches.Ensure("Puppets.AttackHold", typeof(PuppetAttackHook));
        _pointer = enemy.Pointer;
        // While its pointer is in this set the attack hook treats the enemy as ours; Die and
        // Dispose are the only places that take it out.
        PuppetAttackHook.Held.Add(_pointer);
        // An enemy placed asleep is moved into Locomotion first; a failure is only logged, and the
        // enemy is still held.
        try
        { enemy.Locomotion.ChangeState(ES_StateEnum.Locomotion); }
        catch (Exception e) { Log.For(owner).ErrorOnce("core-puppet-enemy-could-not-leave-hibernation",
            "A puppet enemy could not leave its hibernation state: " + e); }
        Hold();
    }

    /// <summary>The enemy the level put here.</summary>
    public EnemyAgent Agent { get; }

    /// <summary>How fast we play its animation - 1 is normal, and 0 stops the clip on its current frame. Only
    /// while we are holding the enemy.</summary>
    /// <remarks>A stopped animator is switched off entirely.</remarks>
    public float Rate
    {
        set
        {
            if (!Held) return;
            var animator = Agent.Anim;
            animator.speed = value;
            bool on = value != 0f;
            if (animator.enabled != on) animator.enabled = on;
        }
    }

    /// <summary>How many times the level took the enemy back while we had it held.</summary>
    public int Retaken { get; private set; }

    /// <summary>True for as long as the enemy is ours to drive - until we let it go, or it dies.</summary>
    public bool Held => !_disposed && !NativeObjects.Gone(Agent) && Agent.Alive;

    /// <summary>Take the enemy: switch off its AI mode, its nav agent and its root motion, keep its
    /// animation from being culled, and make it immortal.</summary>
    private void Hold()
    {
        var enemy = Agent;
        enemy.AI.Mode = AgentMode.Off;
        enemy.AI.SetNavMeshAgent(false);
        if (_nav != null) _nav.enabled = false;
        enemy.Anim.applyRootMotion = false;
        enemy.Damage.IsImortal = true;
        enemy.ForceNoAnimationCulling = true;
    }

    /// <summary>Whether the level has taken the enemy back from us.</summary>
    private bool Free(EnemyAI ai, Animator anim, Dam_EnemyDamageBase damage) =>
        ai.Mode != AgentMode.Off
        || (!_acting && anim.applyRootMotion)
        || !damage.IsImortal
        || (_nav != null && _nav.enabled);

    // --- every frame ------------------------------------------------------

    /// <summary>Move it where the puppet is, and play it the way it is going.</summary>
    public void Drive(Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        if (!Held) return;
        var agent = Agent;
        var ai = agent.AI;
        var anim = agent.Anim;
        var damage = agent.Damage;

        // An action of ours ended on its own: the enemy is back in its walk state.
        if (_acting && agent.Locomotion.CurrentStateEnum == _walkState)
        {
            _acting = false;
            Rehold(keepRootMotion: false);
        }
        // Waking and acting run locomotion states that can switch the AI mode back on, so it is
        // forced off each frame before the retake check, which would otherwise count it.
        if (_acting || _pose == EnemyPose.Wake)
        {
            if (ai.Mode != AgentMode.Off) ai.Mode = AgentMode.Off;
        }
        if (Free(ai, anim, damage))
        {
            Retaken++;
            Hold();
        }
        EndAction();
        // Acting keeps the clip's own travel; walking reads the clip for its feet, while this moves it.
        if (!_acting) anim.applyRootMotion = false;
        // Something woke it from the sleep it is posed in: put it back.
        if (_pose == EnemyPose.Sleep && !_acting && agent.Locomotion.CurrentStateEnum != ES_StateEnum.Hibernate)
        {
            Retaken++;
            Sleep();
        }
        agent.transform.SetPositionAndRotation(position, rotation);
        // 0.0001 is a squared length, so a move under 0.01 units skips the position and culler
        // writes.
        if (Vec.SqrLength(position - _placed) > 0.0001f)
        {
            _placed = position;
            agent.Position = position;
            // Keep the room it is culled in up to date with where it now stands.
            agent.MovingCuller?.UpdatePosition(agent.DimensionIndex, position);
        }
        // Sleep, wake, climb and leap return here with the transform placed but no movement
        // parameters set.
        if (_pose != EnemyPose.Walk && !_acting) return;  // a pose doesn't follow a velocity - the clip does that

        var forward = rotation * Vec.Forward;
        // The world velocity is split along and across the facing; for example, facing +z with
        // velocity (0, 0, 2) gives 2 along and 0 across.
        PuppetMotion.Local(velocity.x, velocity.z, forward.x, forward.z, out float along, out float across);
        anim.SetBool(EnemyLocomotion.s_hashMoveOnGround, true);
        anim.SetFloat(EnemyLocomotion.s_hashForward, along);
        anim.SetFloat(EnemyLocomotion.s_hashRight, across);
    }

    /// <summary>Whether an action of ours is being played right now.</summary>
    public bool Acting => _acting;

    /// <summary>Put the enemy into one of its poses: asleep, waking, climbing, leaping, or walking. A pose it
    /// already holds is left alone. <paramref name="variant"/> picks the wake-up clip, and
    /// <paramref name="turn"/> picks a turning one.</summary>
    public void Stance(ES_StateEnum state, int variant, bool turn = false)
    {
        // Poses are refused mid-action; the action has to end or Settle first.
        if (!Held || _acting) return;
        var pose = state switch
        {
            ES_StateEnum.Hibernate => EnemyPose.Sleep,
            ES_StateEnum.HibernateWakeUp => EnemyPose.Wake,
            ES_StateEnum.ClimbLadder => EnemyPose.Climb,
            ES_StateEnum.Jump or ES_StateEnum.JumpDissolve => EnemyPose.Leap,
            _ => EnemyPose.Walk,
        };
        // Only PathMove replaces the walk state; any other state keeps the last one, so a later
        // plain walk still uses PathMove.
        var walk = state == ES_StateEnum.PathMove ? ES_StateEnum.PathMove : _walkState;
        // Asking for the pose and walk state it already has changes nothing, so the clip isn't
        // restarted.
        if (pose == _pose && walk == _walkState) return;
        var was = _pose;
        _pose = pose;
        _walkState = walk;
        try
        {
            var anim = Agent.Anim;
            if (pose == EnemyPose.Sleep) Sleep();
            else
            {
                // Standing, or rising from sleep, restarts the walk state.
                if (pose == EnemyPose.Walk || was == EnemyPose.Sleep) Agent.Locomotion.ChangeState(walk);
                // Sleep is handled by Sleep above, so only wake, climb and leap reach this branch.
                if (pose != EnemyPose.Walk)
                {
                    anim.SetBool(EnemyLocomotion.s_hashMoveOnGround, false);
                    var wakeups = turn ? EnemyLocomotion.s_hashHibernationWakeupTurns : EnemyLocomotion.s_hashHibernationWakeups;
                    int hash = pose switch
                    {
                        EnemyPose.Leap => EnemyLocomotion.s_hashJumpStart,
                        EnemyPose.Climb => EnemyLocomotion.s_hashClimbLadder,
                        _ => wakeups == null || wakeups.Length == 0
                            ? 0 : wakeups[Math.Abs(variant) % wakeups.Length],
                    };
                    if (hash != 0) anim.CrossFadeInFixedTime(hash, 0.2f);
                }
                Rehold(keepRootMotion: false);
            }
            // A stopped animator gets one update, so the new pose shows.
            if (anim.speed == 0f)
            {
                anim.enabled = true;
                anim.speed = 1f;
                anim.Update(3f);
                anim.speed = 0f;
                anim.enabled = false;
            }
        }
        catch (Exception e)
        { Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-take-pose",
            $"A puppet enemy could not take the pose of {state}: {e}"); }
    }

    /// <summary>Lie it down in its own sleep and keep it still.</summary>
    private void Sleep()
    {
        Agent.Locomotion.ChangeState(ES_StateEnum.Hibernate);
        // A fresh sleep shows no detection, so the next Detecting(true) is not skipped as
        // unchanged.
        _detecting = false;
        Rehold(keepRootMotion: false);
    }

    /// <summary>Beat the heart of an enemy that is lying asleep.</summary>
    public void Heartbeat(float strength, Vector3 sensed)
    {
        if (!Held || _pose != EnemyPose.Sleep || _acting) return;
        try { Agent.Locomotion.Hibernate?.DoHeartbeat(strength, sensed); }
        catch (Exception e)
        { Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-play-heartbeat",
            $"A puppet enemy could not play a heartbeat: {e}"); }
    }

    /// <summary>Start, or end, the detection an enemy lying asleep shows. Only when it has changed.</summary>
    public void Detecting(bool on)
    {
        // Asking for the detection state it already shows does nothing, so start and end always
        // pair up.
        if (!Held || _pose != EnemyPose.Sleep || _acting || on == _detecting) return;
        _detecting = on;
        try
        {
            var hibernate = Agent.Locomotion.Hibernate;
            if (hibernate == null) return;
            if (on) hibernate.DoStartDetection();
            else hibernate.DoEndDetection();
        }
        catch (Exception e)
        { Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-show-light",
            $"A puppet enemy could not show its light sleep: {e}"); }
    }

    /// <summary>Begin an action the enemy plays out, until <paramref name="seconds"/> are up (clamped to
    /// between 0.3 and 6).</summary>
    private bool Begin(ES_StateEnum state, float seconds)
    {
        try
        {
            Agent.Locomotion.ChangeState(state);
            _acting = true;
            _pose = EnemyPose.Walk;
            // The clamp limits how long an action can hold; for example, 10 seconds becomes 6, and
            // 0 becomes 0.3.
            _actionEnds = Time.time + Mathf.Clamp(seconds, 0.3f, 6f);
            return true;
        }
        catch (Exception e)
        {
            Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-enter",
                $"A puppet enemy could not enter {state}: {e}");
            return false;
        }
    }

    /// <summary>Start playing one of the enemy's attacks.</summary>
    /// <param name="aim">Where it is attacking at.</param>
    /// <param name="target">Who it is attacking, if anyone.</param>
    public void Attack(ES_StateEnum state, Vector3 aim, int animIndex, float seconds, PlayerAgent target)
    {
        // An attack whose ability can't be found never starts, so no action state is entered.
        if (!Held || !AbilityReady(state, out var ability) || !Begin(state, seconds)) return;
        try
        {
            var locomotion = Agent.Locomotion;
            ES_EnemyAttackBase attack = state switch
            {
                ES_StateEnum.CrowdStrikerAttack => locomotion.StrikerAttack,
                ES_StateEnum.BossTankAttack => locomotion.TankAttack,
                ES_StateEnum.BossTankMultiTargetAttack => locomotion.TankMultiTargetAttack,
                ES_StateEnum.CrowdShooterAttack => locomotion.ShooterAttack,
                _ => null,
            };
            // An attack state with no matching component still returns with the enemy held.
            if (attack == null) { Rehold(keepRootMotion: true); return; }
            var data = new pES_EnemyAttackData
            {
                Position = Agent.Position,
                TargetPosition = aim,
                AnimIndex = (byte)animIndex,
                Duration = seconds,
            };
            if (target != null) data.TargetAgent.Set(target);
            // The index is cut to a byte, as the attack data carries it.
            if (ability != null) { data.AbilityType = ability.m_abilityType; data.AbilityIndex = (byte)ability.AbilityIndex; }
            attack.RecieveAttackStart(data);
        }
        catch (Exception e)
        {
            Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-start-attack",
                $"A puppet enemy could not start its {state} attack: {e}");
        }
        // Rehold keeps the root motion the attack clip set, so the attack moves the enemy by its
        // own travel.
        Rehold(keepRootMotion: true);
    }

    /// <summary>Whether the enemy is carrying the ability its attack uses. A missing one is looked up among
    /// the enemy's children and fitted to the attack first.</summary>
    private bool AbilityReady(ES_StateEnum state, out EnemyAbility ability)
    {
        var locomotion = Agent.Locomotion;
        ability = null;
        // A missing ability is found among the children, including inactive ones, and kept on the
        // attack so the lookup runs once.
        if (state == ES_StateEnum.CrowdStrikerAttack
            && locomotion.StrikerAttack?.TryCast<ES_StrikerAttack>() is { } striker)
        {
            if (striker.m_tentacleAbility == null)
                striker.m_tentacleAbility = Agent.GetComponentInChildren<EAB_MovingEnemeyTentacle>(true);
            ability = striker.m_tentacleAbility;
            return ability != null;
        }
        if (state == ES_StateEnum.CrowdShooterAttack
            && locomotion.ShooterAttack?.TryCast<ES_ShooterAttack>() is { } shooter)
        {
            if (shooter.m_projectileAbility == null)
                shooter.m_projectileAbility = Agent.GetComponentInChildren<EAB_ProjectileShooter>(true);
            ability = shooter.m_projectileAbility;
            return ability != null;
        }
        // Attacks other than striker and shooter need no ability, and report ready.
        return true;
    }

    /// <summary>Play a hit reaction. <paramref name="animIndex"/> is the hit-reaction clip it flinches
    /// with.</summary>
    public void Hitreact(ES_HitreactType type, ImpactDirection direction, int animIndex)
    {
        if (!Held || !Begin(ES_StateEnum.Hitreact, 1f)) return;
        try
        {
            if (Agent.Locomotion.Hitreact?.TryCast<ES_Hitreact>() is not { } hitreact) return;
            // The enemy's forward is used as the rotation direction, and the damage point is one
            // unit in front of it.
            var forward = Agent.transform.forward;
            hitreact.RecieveStateData(new pES_HitreactData
            {
                StartPosition = Agent.Position,
                RotationDir = forward,
                ReactionType = type,
                ReactionDirection = direction,
                AnimationIndex = (byte)animIndex,
                DeathDelay = 0,
                Propagated = false,
                DamagePos = Agent.Position + forward,
            });
        }
        catch (Exception e)
        {
            Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-play-hit",
                $"A puppet enemy could not play a hit reaction: {e}");
        }
        Rehold(keepRootMotion: true);
    }

    /// <summary>Play a scream. No attack follows it.</summary>
    public void Scream(int animIndex, float seconds)
    {
        if (!Held || !Begin(ES_StateEnum.Scream, seconds)) return;
        try
        {
            Agent.Locomotion.Scream?.TryCast<ES_Scream>()?.OnStateShouldBeActivated(
                new pES_EnemyScreamData { AnimIndex = (byte)animIndex });
        }
        catch (Exception e)
        { Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-scream",
            $"A puppet enemy could not scream: {e}"); }
        Rehold(keepRootMotion: true);
    }

    /// <summary>Spread, collapse, or wipe away the feelers a scout shows.</summary>
    public void Feelers(bool spread, bool remove = false)
    {
        if (!Held) return;
        try
        {
            var detection = Agent.Locomotion.ScoutDetection;
            if (detection == null) return;
            var antenna = detection.m_antennaDetection;
            // Spreading clears any old feelers before spawning new ones, so the enemy never has
            // two.
            if (remove || spread)
            {
                if (antenna != null) antenna.Despawn();
            }
            else if (antenna != null && antenna.State == eDetectionState.Tracking)
            {
                // Collapsing only steps tracking feelers down to suspect; feelers in any other
                // state are left as they are.
                antenna.SetState(eDetectionState.Suspect, false);
            }
            if (remove || !spread) return;
            detection.SpawnAntennaDetection();
            // No targets, so the feelers pick nobody up.
            detection.m_antennaDetection?.SetTargets(new Il2CppSystem.Collections.Generic.List<AgentTarget>());
        }
        catch (Exception e)
        { Log.For(_owner).ErrorOnce("core-puppet-scout-could-not-show-feelers",
            $"A puppet scout could not show its feelers: {e}"); }
    }

    /// <summary>Destroy one of the enemy's limbs. With <paramref name="instant"/>, a custom limb's
    /// destruction effect is left out while it is destroyed. Returns true when the limb is off.</summary>
    public bool DestroyLimb(int limbId, bool instant)
    {
        if (!Held) return false;
        try
        {
            var limbs = Agent.Damage.DamageLimbs;
            // An id outside the array, or an empty slot, reports false and destroys nothing.
            if (limbs == null || limbId < 0 || limbId >= limbs.Length || limbs[limbId] is not { } limb) return false;
            // An already destroyed limb counts as off and is not destroyed twice.
            if (limb.IsDestroyed) return true;
            var custom = instant ? limb.TryCast<Dam_EnemyDamageLimb_Custom>() : null;
            var effect = custom?.m_effectOnDestroy;
            // The effect is cleared only for the destroy call, and finally puts it back even if
            // the call throws.
            if (effect != null) custom.m_effectOnDestroy = null;
            try { limb.DestroyLimb(default); }
            finally { if (effect != null) custom.m_effectOnDestroy = effect; }
            return true;
        }
        catch (Exception e)
        { Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-show-limb",
            $"A puppet enemy could not show limb {limbId} destroyed: {e}"); return false; }
    }

    private void EndAction()
    {
        if (_acting && Time.time >= _actionEnds) Settle();
    }

    /// <summary>Hold the enemy again.</summary>
    /// <remarks><c>Hold()</c> also switches off root motion; with <paramref name="keepRootMotion"/> the root motion
    /// it had is kept.</remarks>
    private void Rehold(bool keepRootMotion)
    {
        if (!Held) return;
        // Hold clears root motion, so the value is read first for the keep-root-motion case.
        bool rootMotion = Agent.Anim.applyRootMotion;
        Hold();
        if (keepRootMotion) Agent.Anim.applyRootMotion = rootMotion;
    }

    /// <summary>Back to walking, after an action has played out.</summary>
    public void Settle()
    {
        if (!Held || !_acting) return;
        _acting = false;
        try { Agent.Locomotion.ChangeState(_walkState); }
        catch (Exception e)
        { Log.For(_owner).ErrorOnce("core-puppet-enemy-could-not-go-back",
            $"A puppet enemy could not go back to walking: {e}"); }
        Rehold(keepRootMotion: false);
    }

    /// <summary>Kill it. Returns true when it is dead.</summary>
    public bool Die()
    {
        if (!Held) return false;
        // Taken out of the held set before killing, so the attack hook no longer treats a dying
        // enemy as ours.
        PuppetAttackHook.Held.Remove(_pointer);
        Agent.Anim.enabled = true;
        Agent.Damage.IsImortal = false;
        // Health is set to a sliver once immortality is off, so the instant death goes through.
        Agent.Damage.Health = 0.01f;
        Agent.Damage.InstantDead(true);
        // After Die the enemy's prior setup is not restored; Dispose becomes a no-op.
        _disposed = true;
        return !Agent.Alive;
    }

    /// <summary>Give the enemy back to the level, set up as it was before we took it.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Marked first, so Held is false from here and a second Dispose returns at once.
        _disposed = true;
        PuppetAttackHook.Held.Remove(_pointer);
        // A gone or dead enemy is only taken out of the set; there is nothing left to restore.
        if (NativeObjects.Gone(Agent) || !Agent.Alive) return;
        Agent.Damage.IsImortal = _immortal;
        Agent.Anim.enabled = true;
        Agent.Anim.keepAnimatorControllerStateOnDisable = _keepState;
        Agent.Anim.applyRootMotion = _rootMotion;
        Agent.Anim.speed = _speed;
        Agent.ForceNoAnimationCulling = _noCulling;
        if (_nav != null) _nav.enabled = _navEnabled;
        // The AI mode is restored last, after the animator and nav agent are back as they were.
        Agent.AI.Mode = _mode;
    }

    /// <summary>The pose the enemy was put into.</summary>
    private enum EnemyPose : byte { Walk, Sleep, Wake, Climb, Leap }
}
