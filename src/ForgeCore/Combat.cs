/*
 * Wraps the game's damage, explosion, noise and bullet-ray calls, and tracks the local player's
 * own hits on enemies. Most damage helpers read the receiver's health, call one native damage
 * method, then return a DamageSettlement of the health before and after. Bullet tracing goes
 * through ShooterRay, which casts again past the shooter's own colliders; the nested Shot fills
 * one reusable hit record and submits it through Bullet. Kill marks its receiver in _killing while
 * the host processes it, so TakeKill can claim that first damage call. Own-hit predictions open
 * entries in the shared PredictionBook; Settle, ExpirePredictions and ClearPredictions close them
 * and raise corrections.
 */
using System;
using AIGraph;
using Enemies;
using Agents;
using Gear;
using Player;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeCore;

public static class Combat
{
    /// <summary>
    /// Upper bound on the casts ShooterRay makes while stepping past the shooter's own colliders;
    /// using them all throws instead of reporting a miss.
    /// </summary>
    private const int ShooterRaySteps = 32;
    /// <summary>
    /// Native pointer of the receiver whose kill Kill is processing on the host, zero otherwise;
    /// Kill sets and clears it around the native call, and TakeKill clears it at its first match.
    /// </summary>
    private static nint _killing;
    private static Action<EnemyAgent, Agent>? _killed;
    /// <summary>
    /// Set once the bullet hook behind Killed is installed, so later subscriptions don't install it
    /// again; removing every handler leaves the hook in place.
    /// </summary>
    private static bool _watching;
    /// <summary>
    /// These delegate fields back the public own-hit, prediction and correction events and the
    /// internal readers that take full records; any non-null one makes OwnHitHeard true.
    /// </summary>
    private static Action<float, bool, uint>? _ownHit;
    private static Action<OwnHit>? _ownHitOnEnemy;
    private static Action<OwnHitPrediction>? _predicted;
    private static Action<OwnPrediction>? _predictedOnEnemy;
    private static Action<OwnHitCorrection>? _corrected;
    private static Action<OwnCorrection>? _correctedOnEnemy;

    public static void Explode(Vector3 position, float radius, float damage, float force)
    {
        // Damage of zero or less makes no explosion at all; force is applied only when positive,
        // so a force of 0 passes false for applying it.
        if (damage <= 0f) return;
        DamageUtil.DoExplosionDamage(position, radius, damage, LayerManager.MASK_EXPLOSION_TARGETS, LayerManager.MASK_EXPLOSION_BLOCKERS, force > 0f, force);
    }

    /// <summary>
    /// Unlike the first overload, this runs for any damage value, takes the caller's target mask
    /// and force switch, and passes the explosion type and source id through.
    /// </summary>
    public static void Explode(Vector3 position, float radius, float damage, float force, int targetMask, bool applyForce, DamageUtil.ExplosionDamageType type, uint sourceId)
        => DamageUtil.DoExplosionDamage_Capsule(position, Vec.Zero, radius, 0f, radius, 0f, damage, targetMask, LayerManager.MASK_EXPLOSION_BLOCKERS, applyForce, force, null, type, sourceId);

    /// <summary>
    /// A detectable noise spreading from radius 0 to the given radius, with vertical scale 1,
    /// reaching neighbouring areas and with no raycast on the first node.
    /// </summary>
    public static bool Noise(Vector3 position, float radius, AIG_CourseNode? node)
        => Noise(position, 0f, radius, 1f, node, NM_NoiseType.Detectable, true, false);

    /// <summary>
    /// Returns false without making noise when the radius isn't positive or no course node is found
    /// at the position; the preferred dimension goes to the lookup unchanged.
    /// </summary>
    public static bool Noise(Vector3 position, float radius, int preferredDimension = -1)
        => radius > 0f && Level.CourseNodeAt(position, 1f, out var node, out _, preferredDimension) && Noise(position, radius, node);

    public static bool Noise(Vector3 position, float radiusMin, float radiusMax, float verticalScale, AIG_CourseNode? node, NM_NoiseType type, bool includeNeighbours, bool raycastFirstNode, PlayerAgent? maker = null)
    {
        // A node whose native object was collected is refused, as is a non-positive maximum
        // radius, and the false return tells the caller nothing was sent.
        if (radiusMax <= 0f || node is null || node.WasCollected) return false;
        // The maker is wrapped by its native pointer as a noise maker; with no maker the noise is
        // sent without one.
        NoiseManager.MakeNoise(new NM_NoiseData
        {
            noiseMaker = maker == null ? null : new INM_NoiseMaker(maker.Pointer),
            node = node,
            position = position,
            radiusMin = radiusMin,
            radiusMax = radiusMax,
            yScale = verticalScale,
            type = type,
            includeToNeightbourAreas = includeNeighbours,
            raycastFirstNode = raycastFirstNode
        });
        // True only means the noise was handed to the noise manager.
        return true;
    }

    public static DamageSettlement Fire(Dam_SyncedDamageBase receiver, float damage, Agent? source)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        // Health is read on both sides of the native call, so the settlement holds the change
        // visible here right after it; the damage helpers below all use this pattern.
        var before = receiver.Health;
        receiver.FireDamage(damage, source);
        return new DamageSettlement(before, receiver.Health);
    }

    public static DamageSettlement Push(Dam_SyncedDamageBase receiver, float strength, Agent? source, Vector3 position, Vector3 direction)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        receiver.PushDamage(strength, source, position, direction);
        return new DamageSettlement(before, receiver.Health);
    }

    public static DamageSettlement Melee(Dam_EnemyDamageBase receiver, float damage, Agent? source, Vector3 position, Vector3 direction, float staggerMultiplier)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        // Uses limb 0 and 1 for the following multipliers, keeping only the caller's stagger
        // multiplier.
        receiver.MeleeDamage(damage, source, position, direction, 0, staggerMultiplier, 1f, 1f, 1f, false, DamageNoiseLevel.Normal, 0);
        return new DamageSettlement(before, receiver.Health);
    }

    public static DamageSettlement ExplosionDamage(Dam_SyncedDamageBase receiver, float damage, Vector3 position, Vector3 force)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        receiver.ExplosionDamage(damage, position, force, 0u);
        return new DamageSettlement(before, receiver.Health);
    }

    public static DamageSettlement BulletDamage(Dam_SyncedDamageBase receiver, float damage, Agent? source, Vector3 position, Vector3 direction, Vector3 normal)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        receiver.BulletDamage(damage, source, position, direction, normal, false, 1, 1, 0u);
        return new DamageSettlement(before, receiver.Health);
    }

    /// <summary>
    /// Sends only a push from the origin; no health is read and no settlement is returned.
    /// </summary>
    public static void Force(Dam_EnemyDamageBase receiver, Vector3 origin, float magnitude)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        receiver.SendExplosionForce(origin, magnitude);
    }

    /// <summary>Submits a prepared hit to the bullet weapon's native path.</summary>
    public static bool Bullet(Weapon.WeaponHitData hit) => BulletWeapon.BulletHit(hit, true, 0f, 0u, true);

    /// <summary>Casts the bullet ray, stepping past the shooter's own colliders.</summary>
    public static bool ShooterRay(Agent shooter, Vector3 start, Vector3 direction, float range, out RaycastHit hit)
    {
        if (shooter == null) throw new ArgumentNullException(nameof(shooter));
        // The distance already used along the ray; each new cast starts that far from start and
        // covers only the rest of the range.
        var advanced = 0f;
        for (var step = 0; step < ShooterRaySteps; step++)
        {
            // No hit in the remaining range: the out value is reset to default and the ray counts
            // as a miss.
            if (!Physics.Raycast(start + direction * advanced, direction, out hit, range - advanced, LayerManager.MASK_BULLETWEAPON_RAY))
            {
                hit = default;
                return false;
            }
            var collider = hit.collider;
            var travelled = hit.distance;
            // A hit whose collider is null is treated like the shooter's own and stepped past.
            if (collider != null && !IsPartOf(collider, shooter))
            {
                // The reported distance is measured from the original start: after stepping 0.51
                // past an arm, a wall 3 further on is reported at 3.51.
                hit.distance = travelled + advanced;
                return true;
            }
            // Stepping 0.01 beyond the hit keeps the next cast from starting on the same surface
            // and striking it again; running past the range ends as a miss.
            advanced += travelled + 0.01f;
            if (advanced >= range)
            {
                hit = default;
                return false;
            }
        }
        hit = default;
        // Thirty-two consecutive hits on the shooter's own colliders inside the range end in an
        // exception rather than a false miss.
        throw new InvalidOperationException("A ray crossed too many shooter colliders; no hit found.");
    }

    /// <summary>Any limb's collider below this receiver names it (bosses with several colliders).</summary>
    public static long ReceiverIdentity(IDamageable receiver)
        => ((Il2CppObjectBase?)receiver.GetBaseDamagable() ?? receiver).Pointer.ToInt64();

    /// <summary>True for any collider of the agent's own body, however deeply nested, without choosing one limb.</summary>
    public static bool IsPartOf(Collider collider, Agent agent)
    {
        // The receiver's base agent covers limbs with a damage receiver, and the Agent lookup
        // covers colliders without one; native pointers are compared so two wrappers of one object
        // match.
        var damageable = collider.GetComponentInParent<IDamageable>();
        return damageable?.GetBaseAgent()?.Pointer == agent.Pointer || collider.GetComponentInParent<Agent>()?.Pointer == agent.Pointer;
    }

    /// <summary>False for a collider of the context's own body, one without a damage receiver, or one of a dead
    /// agent or an agent in another dimension; otherwise names the receiver.</summary>
    public static bool DirectReceiver(Agent context, Collider collider, out long identity)
    {
        // Identity stays 0 on every false return.
        identity = 0;
        if (IsPartOf(collider, context)) return false;
        var receiver = collider.GetComponentInParent<IDamageable>();
        if (receiver is null) return false;
        var agent = receiver.GetBaseAgent();
        // A receiver with no base agent is not filtered by life or dimension.
        if (agent != null && (!agent.Alive || agent.DimensionIndex != context.DimensionIndex)) return false;
        // Any limb of a multi-collider enemy yields the same identity, so callers can group hits
        // per receiver.
        identity = ReceiverIdentity(receiver);
        return true;
    }

    /// <summary>Deals blast damage to the struck enemy and to every live enemy in the radius with a clear line:
    /// full damage at the centre, falling to the edge share of it at the rim.</summary>
    public static void AreaDamage(Vector3 centre, float radius, float damage, float edgeShare, float force, BlastLine line, AIG_CourseNode? room = null, EnemyAgent? struck = null)
    {
        // Non-positive radius or damage, and edge shares outside 0 to 1, are rejected by throwing
        // before any damage.
        if (radius <= 0f || damage <= 0f || edgeShare < 0f || edgeShare > 1f)
            throw new ArgumentOutOfRangeException(nameof(radius));
        // The struck enemy takes full damage whatever its distance, room or line of sight, and is
        // skipped in the loop so it is never hit twice.
        if (struck != null && struck.Alive) HurtByBlast(struck, damage, centre, force);
        foreach (var candidate in Enemies.Near(centre, radius))
        {
            if (candidate == null || !candidate.Alive || candidate == struck) continue;
            // With a room given, only enemies whose course node is that same native node are hurt.
            if (room is not null && !NativeObjects.Same(candidate.CourseNode, room)) continue;
            var point = Enemies.AimPoint(candidate);
            // FromFloor needs level sight from the centre. Otherwise any world geometry on the
            // line shields the enemy.
            if (line == BlastLine.FromFloor ? !Level.HasSight(centre, point) : Physics.Linecast(centre, point, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore)) continue;
            // Damage falls linearly from full at the centre to the edge share at the rim: 100
            // damage with edge share 0.25 at half the radius gives 100 × (1 − 0.75 × 0.5) = 62.5,
            // and from the rim outward 25.
            HurtByBlast(candidate, damage * (1f + (edgeShare - 1f) * Mathf.Clamp01((point - centre).magnitude / radius)), centre, force);
        }
    }

    private static void HurtByBlast(EnemyAgent enemy, float damage, Vector3 centre, float force)
    {
        // The push points from the centre to the enemy's aim point and is scaled by force; an aim
        // point within 0.01 of the centre is pushed straight up instead.
        var offset = Enemies.AimPoint(enemy) - centre;
        var range = offset.magnitude;
        var result = ExplosionDamage(enemy.Damage, damage, centre, (range > 0.01f ? offset / range : Vec.Up) * force);
        // Logged once when an enemy is still alive with unchanged health after a blast.
        if (enemy.Alive && result.HealthAfter == result.HealthBefore)
            Plugin.Logger.ErrorOnce("core-area-damage-no-damage", $"a {damage} area blast left a {enemy.EnemyData?.name} at {result.HealthBefore} health.");
    }

    /// <summary>Rolls one bullet hit onto an enemy's main damage instance, after naming the limb that received it.</summary>
    public static DamageSettlement BulletDamage(Dam_EnemyDamageBase receiver, float damage, Agent? source, Vector3 position, Vector3 direction, Vector3 normal, bool directionalBonus, int limbIndex, float staggerMultiplier, float precisionMultiplier)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        // The limb index names the limb, but the hit lands on the main damage instance, so the
        // settlement reads its health.
        receiver.BulletDamage(damage, source, position, direction, normal, directionalBonus, limbIndex, staggerMultiplier, precisionMultiplier, 0u);
        return new DamageSettlement(before, receiver.Health);
    }

    /// <summary>Rolls one hit on a named limb's own damage instance.</summary>
    public static void BulletDamage(Dam_EnemyDamageLimb limb, float damage, Agent? source, Vector3 position, Vector3 direction, Vector3 normal, bool directionalBonus, float staggerMultiplier, float precisionMultiplier)
    {
        if (limb == null) throw new ArgumentNullException(nameof(limb));
        // Nothing is returned here, since the limb's health is not read.
        limb.BulletDamage(damage, source, position, direction, normal, directionalBonus, staggerMultiplier, precisionMultiplier, 0u);
    }

    /// <summary>Rolls one melee hit onto an enemy's main damage instance.</summary>
    public static DamageSettlement Melee(Dam_EnemyDamageBase receiver, float damage, Agent? source, Vector3 position, Vector3 direction, int limbIndex, float staggerMultiplier, float precisionMultiplier)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        receiver.MeleeDamage(damage, source, position, direction, limbIndex, staggerMultiplier, precisionMultiplier, 1f, 1f, false, DamageNoiseLevel.Normal, 0);
        return new DamageSettlement(before, receiver.Health);
    }

    /// <summary>Kills a live enemy with its maximum damage: the host processes it directly, a client sends it as a melee hit.</summary>
    public static void Kill(Dam_EnemyDamageBase receiver)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        // A receiver with no owner or a dead owner is left alone.
        if (receiver.Owner == null || !receiver.Owner.Alive) return;
        var point = receiver.transform.position;
        // A client cannot process the kill itself: it sends a melee hit of the maximum damage with
        // no source, upward, at limb 0 with multipliers of 1, and discards the settlement.
        if (!Session.IsHost)
        {
            Melee(receiver, receiver.DamageMax, null, point, Vector3.up, 0, 1, 1);
            return;
        }
        // The mark is set before processing so a hook seeing this receiver can claim the call
        // through TakeKill, and the finally block clears it even when processing throws.
        _killing = receiver.Pointer;
        try { receiver.ProcessReceivedDamage(receiver.DamageMax, null, point, Vector3.up, ES_HitreactType.ToDeath, true, -1, 1, DamageNoiseLevel.Normal, 0); }
        finally { _killing = IntPtr.Zero; }
    }

    /// <summary>
    /// True once, for the receiver whose kill Kill is processing now; taking it clears the mark, so
    /// only the first damage call of that kill is the framework's own.
    /// </summary>
    internal static bool TakeKill(Dam_EnemyDamageBase receiver)
    {
        // False for a null receiver, when no kill is running, or for any other receiver; clearing
        // the mark means a second damage call within the same kill gets false.
        if (_killing == IntPtr.Zero || receiver == null || receiver.Pointer != _killing) return false;
        _killing = IntPtr.Zero;
        return true;
    }

    public static DamageSettlement ExplosionDamage(Dam_EnemyDamageBase receiver, float damage, Vector3 position, Vector3 force, int limbIndex)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        // The limb index is passed through and the source id is 0.
        receiver.ExplosionDamage(damage, position, force, limbIndex, 0);
        return new DamageSettlement(before, receiver.Health);
    }

    public static DamageSettlement Melee(Dam_PlayerDamageBase receiver, float damage, Agent? source, Vector3 position, Vector3 direction)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        // All multipliers are 1, so only the damage, source, position and direction shape the hit.
        receiver.MeleeDamage(damage, source, position, direction, 1f, 1f, 1f, 1f, 1f, false, DamageNoiseLevel.Normal, 0);
        return new DamageSettlement(before, receiver.Health);
    }

    public static DamageSettlement Tentacle(Dam_PlayerDamageBase receiver, float damage, Agent? source, Vector3 position)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        receiver.TentacleAttackDamage(damage, source, position);
        return new DamageSettlement(before, receiver.Health);
    }

    public static DamageSettlement Projectile(Dam_PlayerDamageBase receiver, float damage, Vector3 position)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        receiver.ShooterProjectileDamage(damage, position);
        return new DamageSettlement(before, receiver.Health);
    }

    public static DamageSettlement Fall(Dam_PlayerDamageBase receiver, float damage)
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        var before = receiver.Health;
        receiver.FallDamage(damage);
        return new DamageSettlement(before, receiver.Health);
    }

    /// <summary>True while the held gun sits at the relaxed transform.</summary>
    public static bool GunLowered(PlayerAgent owner) => HolderLowered(owner.FPItemHolder);

    /// <summary>
    /// A null holder counts as not lowered; otherwise either the relaxed trigger flag or a current
    /// state that casts to the relaxed state counts.
    /// </summary>
    private static bool HolderLowered(FirstPersonItemHolder? holder)
        => holder != null && (holder.ItemRelaxedTrigger || holder.CurrentItemState?.TryCast<FirstPersonItem.FPIS_Relaxed>() is not null);

    /// <summary>Where the gun's barrel is seen right now, so a shot visibly leaves it.</summary>
    public static Vector3 ShownMuzzle(BulletWeapon weapon, Vector3 eye)
    {
        var holder = weapon.Owner.FPItemHolder;
        var camera = holder.m_LookCamera;
        var muzzle = weapon.MuzzleAlign;
        // Both the look camera and the muzzle transform must exist; a missing one throws instead
        // of guessing a start point.
        if (camera == null || muzzle == null) throw new InvalidOperationException("The held gun has no camera or muzzle.");
        return ShownMuzzle(holder, camera, muzzle, eye);
    }

    internal static Vector3 ShownMuzzle(FirstPersonItemHolder holder, Camera camera, Transform muzzle, Vector3 eye)
    {
        var gunCamera = holder.m_ItemLayerCamera;
        // Lowered gun: the raised muzzle pose from the look camera's axes. With no item-layer
        // camera: the muzzle's world position. Otherwise the muzzle's viewport point under the
        // item-layer camera is placed into the world through the look camera, where the gun is
        // drawn.
        var shown = HolderLowered(holder)
            ? GunPose.RaisedMuzzle(camera.transform.position, camera.transform.right, camera.transform.up, camera.transform.forward)
            : gunCamera == null ? muzzle.position : camera.ViewportToWorldPoint(gunCamera.WorldToViewportPoint(muzzle.position));
        var offset = shown - eye;
        var offsetLengthSquared = offset.x * offset.x + offset.y * offset.y + offset.z * offset.z;
        // A point within 0.01 of the eye (squared length 0.0001) is returned without the wall
        // check.
        if (offsetLengthSquared <= 0.0001f) return shown;
        var offsetLength = MathF.Sqrt(offsetLengthSquared);
        var direction = offset / offsetLength;
        // World geometry between eye and shown point pulls the start back 0.025 in front of the
        // blocking point: eye to muzzle 0.6 with a wall at 0.4 starts the shot at 0.375.
        if (Physics.Raycast(eye, direction, out var blockage, offsetLength, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore)) shown = blockage.point - direction * 0.025f;
        return shown;
    }

    /// <summary>Asks the player's held item not to stay relaxed.</summary>
    public static void RaiseGun(PlayerAgent owner) => owner.FPItemHolder?.DontRelax();

    /// <summary>The health one packed step covers: the packed value runs 0..65535 over twice the maximum.</summary>
    public static double HealthPacketStep(double maximum) => 2.0 * maximum / ushort.MaxValue;

    public static event Action<EnemyAgent, Agent> Killed
    {
        add
        {
            if (!_watching)
            {
                // The hook's condition holds only on the host for a receiver with a live owner,
                // and BulletSettled runs after each hooked bullet call.
                GameHooks.EnemyBulletReceived.Around<bool>(call => Session.IsHost && call.Item1.Owner is { } enemy && enemy.Alive, BulletSettled, null);
                _watching = true;
            }
            // The hook is installed only once, but every subscription adds its handler.
            _killed += value;
        }
        remove => _killed -= value;
    }

    private static void BulletSettled((Dam_EnemyDamageBase, pBulletDamageData) call, bool wasAlive, bool ran)
    {
        var enemy = call.Item1.Owner;
        // Killed is raised only when the enemy was alive before the bullet and is dead after it;
        // shots on living or already dead enemies raise nothing.
        if (!wasAlive || enemy == null || enemy.Alive) return;
        Agent? source = null;
        // The source stays null when the bullet data's source agent can't be resolved, so handlers
        // may receive null.
        if (call.Item2.source.TryGet(out var sourceAgent)) source = sourceAgent;
        Plugin.Logger.RaiseEach<EnemyAgent, Agent>(_killed, enemy, source, "core-combat-killed-handler-failed", "Combat.Killed");
    }

    public static event Action<OwnHitPrediction> OwnHitPredicted
    {
        add
        {
            // Every subscription calls OwnHits.Watch before its handler is added; the two
            // correction and prediction events and the internal readers below do the same.
            OwnHits.Watch();
            _predicted += value;
        }
        remove => _predicted -= value;
    }

    public static event Action<OwnHitCorrection> OwnHitCorrected
    {
        add
        {
            OwnHits.Watch();
            _corrected += value;
        }
        remove => _corrected -= value;
    }

    internal static void HearOwnPredictions(Action<OwnPrediction> reader)
    {
        OwnHits.Watch();
        _predictedOnEnemy += reader;
    }

    internal static void HearOwnCorrections(Action<OwnCorrection> reader)
    {
        OwnHits.Watch();
        _correctedOnEnemy += reader;
    }

    internal static void Predict(Dam_EnemyDamageBase receiver, Vector3 at, float damage)
    {
        // Immortal enemies and receivers with no own-hit handle are not predicted.
        if (receiver.IsImortal || !OwnHits.Handle(receiver, out var handle)) return;
        var health = OwnHits.Health(receiver);
        var key = OwnHits.Key(handle);
        // Without a host answer the prediction is raised at once, clamped between 0 and remaining
        // health, kept out of the book and marked not confirmable: 30 damage on 20 health predicts
        // 20, negative damage predicts 0.
        if (!OwnHits.HostAnswers)
        {
            RaisePrediction(new OwnPrediction(receiver, key, at, Math.Min(Math.Max(0f, damage), Math.Max(0f, health)), health, false, 0u, false));
            return;
        }
        // Otherwise the book records the request and returns health before, the predicted amount
        // and whether it kills; a refusal means its capacity is full and the hit appears only when
        // settled.
        if (!Book.Predict(key, damage, health, Frame.UnscaledTime, out var before, out var amount, out var kill))
        {
            Plugin.Logger.ErrorOnce("core-prediction-capacity", "More than 256 hit requests (or 128 enemies) of this player wait for the host's settlement: the hits past that are not predicted and show when the host settles them.");
            return;
        }
        // The enemy type is filled only for a predicted kill and is 0 otherwise.
        RaisePrediction(new OwnPrediction(receiver, key, at, amount, before, kill, kill ? OwnHits.TypeOf(receiver) : 0u, true));
    }

    private static void RaisePrediction(in OwnPrediction hit)
    {
        // Internal readers get the full record first, then public handlers get its damage, kill,
        // type and confirmable flag.
        Plugin.Logger.RaiseEach<OwnPrediction>(_predictedOnEnemy, hit, "core-own-hit-handler-failed", "Combat.HearOwnPredictions");
        Plugin.Logger.RaiseEach<OwnHitPrediction>(_predicted, new OwnHitPrediction(hit.Damage, hit.Kill, hit.EnemyType, hit.Confirmable), "core-own-hit-handler-failed", "Combat.OwnHitPredicted");
    }

    private static void RaiseCorrection(in OwnHitCorrection change)
        => Plugin.Logger.RaiseEach<OwnHitCorrection>(_corrected, change, "core-own-hit-handler-failed", "Combat.OwnHitCorrected");

    private static void TakeBack(long key, in PredictionClosure closure)
    {
        // An unchanged closure raises nothing; otherwise both correction forms go out, the public
        // one with no kill display, type 0 and the unmatched flag false.
        if (!closure.Changed) return;
        Plugin.Logger.RaiseEach<OwnCorrection>(_correctedOnEnemy, new OwnCorrection(key, closure.AmountDelta, closure.KillDelta), "core-own-hit-handler-failed", "Combat.HearOwnCorrections");
        RaiseCorrection(new OwnHitCorrection(closure.AmountDelta, closure.KillDelta, false, 0u, false));
    }

    internal static void Settle(in OwnHit hit, long key, int hits, ushort stamp, byte count)
    {
        // The book compares the host's result with what was predicted for this key and returns the
        // amount and kill differences.
        var closure = Book.Settle(key, hits, hit.Damage, hit.Killed, hit.Health, stamp, Frame.UnscaledTime, count);
        if (closure.Changed)
            RaiseCorrection(new OwnHitCorrection(closure.AmountDelta, closure.KillDelta, closure.ShowKill, hit.EnemyType, closure.Unmatched > 0 && closure.AmountDelta > 0f));
        // The settled hit is always raised, carrying the key and the closure's deltas even when
        // nothing changed.
        var settled = hit with { Key = key, DamageDelta = closure.AmountDelta, KillDelta = closure.KillDelta, ShowKill = closure.ShowKill, Unmatched = closure.Unmatched };
        RaiseOwnHit(settled);
    }

    internal static void SettleHere(in OwnHit hit, long key, Vector3 at)
    {
        // Settled here, there is no book entry: the prediction is raised as already confirmed,
        // with health before rebuilt as after plus damage, so 40 after a 25 hit gives 65; a null
        // enemy skips it.
        if (hit.Enemy != null)
            RaisePrediction(new OwnPrediction(hit.Enemy, key, at, hit.Damage, hit.Health + hit.Damage, hit.Killed, hit.EnemyType, true));
        var settled = hit with { Key = key };
        RaiseOwnHit(settled);
    }

    internal static void ExpirePredictions()
    {
        // Returns at once while the book has no open entries.
        if (Book.Open == 0) return;
        var now = Frame.UnscaledTime;
        // Each expired entry yields a closure whose changes are reported as corrections.
        while (Book.Expire(now, out var key, out var closure))
            TakeBack(key, closure);
    }

    /// <summary>
    /// Clearing closes every open entry in one closure, reported under key 0.
    /// </summary>
    internal static void ClearPredictions() => TakeBack(0L, Book.Clear());

    internal static void ForgetEnemy(long key) => Book.Forget(key);

    internal static void EnemyHealthTold(long key, float health, ushort stamp, byte count)
        => Book.Known(key, health, stamp, Frame.UnscaledTime, count);

    /// <summary>
    /// 0 when the enemy has no own-hit handle.
    /// </summary>
    internal static long EnemyKey(Dam_EnemyDamageBase enemy)
        => OwnHits.Handle(enemy, out var handle) ? OwnHits.Key(handle) : 0L;

    internal static float EnemyHealth(long key, Dam_EnemyDamageBase enemy)
        => Session.IsHost || !Book.Remaining(key, out var remaining) ? OwnHits.Health(enemy) : remaining;

    public static event Action<float, bool, uint> OwnHitSettled
    {
        add
        {
            OwnHits.Watch();
            _ownHit += value;
        }
        remove => _ownHit -= value;
    }

    internal static void HearOwnHits(Action<OwnHit> reader)
    {
        OwnHits.Watch();
        _ownHitOnEnemy += reader;
    }

    internal static void RaiseOwnHit(in OwnHit hit)
    {
        // Public handlers get damage, kill and enemy type; internal readers then get the full hit.
        Plugin.Logger.RaiseEach<float, bool, uint>(_ownHit, hit.Damage, hit.Killed, hit.EnemyType, "core-own-hit-handler-failed", "Combat.OwnHitSettled");
        Plugin.Logger.RaiseEach<OwnHit>(_ownHitOnEnemy, hit, "core-own-hit-handler-failed", "Combat.HearOwnHits");
    }

    internal static bool OwnHitHeard
        => _ownHit != null || _ownHitOnEnemy != null || _predicted != null || _predictedOnEnemy != null || _corrected != null || _correctedOnEnemy != null;

    /// <summary>
    /// One book serves every enemy and every prediction of this player.
    /// </summary>
    private static readonly PredictionBook Book = new();

    /// <summary>
    /// Range is used by Shot both as the ray length and as both damage falloff values.
    /// </summary>
    public readonly record struct BulletProfile(float Damage, float Stagger, float Precision, float Range);

    /// <summary>Traces one bullet from a shooter and submits its hit.</summary>
    public class Shot
    {
        /// <summary>
        /// Size of the reusable ray buffer; ReceiverRay refuses any query that fills it.
        /// </summary>
        private const int RayBuffer = 64;
        /// <summary>
        /// One hit record reused for every trace; each trace or resolve overwrites it through
        /// Prepare, so Apply submits the most recent one.
        /// </summary>
        private readonly Weapon.WeaponHitData _hit = new();

        /// <summary>Where the shot starts.</summary>
        public Vector3 Start { get; private set; }

        /// <summary>Where the shot travels to: what it hit, or its range.</summary>
        public Vector3 End { get; private set; }

        /// <summary>False when nothing stood in the way at all.</summary>
        public bool HasHit { get; private set; }
        private readonly Il2CppStructArray<RaycastHit> _rays = new(RayBuffer);

        public IDamageable? Receiver
        {
            get
            {
                // Reads the collider of the last recorded ray hit; null when the last trace struck
                // nothing.
                var collider = HasHit ? _hit.rayHit.collider : null;
                return collider != null ? collider.GetComponentInParent<IDamageable>() : null;
            }
        }

        /// <summary>Traces along the held gun's look camera.</summary>
        public void Trace(BulletWeapon weapon, in BulletProfile profile)
        {
            // Uses the look camera's position and forward as the aim line.
            var camera = weapon.Owner.FPItemHolder.m_LookCamera;
            if (camera == null) throw new InvalidOperationException("The held gun has no camera.");
            var look = camera.transform;
            Trace(weapon, profile, look.position, look.forward);
        }

        /// <summary>Aims from the given origin, then shoots from the shown muzzle towards the aimed point.</summary>
        public void Trace(BulletWeapon weapon, in BulletProfile profile, Vector3 origin, Vector3 direction)
        {
            var owner = weapon.Owner;
            var holder = owner.FPItemHolder;
            var camera = holder.m_LookCamera;
            var muzzle = weapon.MuzzleAlign;
            if (camera == null || muzzle == null) throw new InvalidOperationException("The held gun has no camera or muzzle.");
            direction.Normalize();
            // The first pass aims from the origin, as the eye sees it.
            Prepare(owner, profile, origin, direction, profile.Range);
            // The aim point is the first hit past the shooter, or the end of the range.
            var aim = Cast(origin, direction, profile.Range, owner, out var aimHit) ? aimHit.point : origin + direction * profile.Range;
            // The visible shot then starts at the shown muzzle, not at the eye.
            var start = ShownMuzzle(holder, camera, muzzle, origin);
            var alignment = aim - start;
            Start = start;
            var alignmentLengthSquared = alignment.x * alignment.x + alignment.y * alignment.y + alignment.z * alignment.z;
            // When muzzle and aim point lie within 0.01 of each other there is no line to shoot
            // along, so the trace ends with no hit.
            if (alignmentLengthSquared < 0.0001f)
            {
                End = start;
                HasHit = false;
                return;
            }
            var alignmentLength = MathF.Sqrt(alignmentLengthSquared);
            var shotDirection = alignment / alignmentLength;
            // The second pass reaches just 0.025 past the aim point: aiming at a wall 10 away with
            // range 50 gives 10.025, so the shot can't strike something behind the aimed surface.
            var shotRange = MathF.Min(profile.Range, alignmentLength + 0.025f);
            // The record is prepared again so the submitted origin, direction and range match the
            // muzzle line.
            Prepare(owner, profile, start, shotDirection, shotRange);
            HasHit = Cast(start, shotDirection, shotRange, owner, out var hit);
            End = HasHit ? hit.point : start + shotDirection * shotRange;
        }

        /// <summary>Traces straight from the given start along the given direction.</summary>
        public void Trace(PlayerAgent owner, in BulletProfile profile, Vector3 start, Vector3 direction)
        {
            // The direction is normalized so the range measures world distance.
            direction.Normalize();
            Prepare(owner, profile, start, direction, profile.Range);
            HasHit = Cast(start, direction, profile.Range, owner, out var hit);
            Start = start;
            End = HasHit ? hit.point : start + direction * profile.Range;
        }

        private bool Cast(Vector3 start, Vector3 direction, float range, PlayerAgent owner, out RaycastHit hit)
        {
            // Only a hit updates the record's ray hit; a miss leaves the previous one, which is
            // why HasHit gates Receiver and Apply.
            if (!ShooterRay(owner, start, direction, range, out hit)) return false;
            _hit.rayHit = hit;
            return true;
        }

        /// <summary>Whether the shooter's own ray reaches this exact collider before blocking geometry.</summary>
        public bool VisibleTarget(PlayerAgent owner, Vector3 start, Vector3 point, Collider target, out RaycastHit hit)
        {
            var offset = point - start;
            // A point within 0.001 of the start can't give a direction, so the receiver test is
            // done from the start point.
            if (Vec.SqrLength(offset) < 0.000001f) return RayTarget(start, point, target, out hit);
            hit = default;
            // The cast reaches 0.025 past the point and, as a side effect, writes the first hit
            // into the record.
            if (!Cast(start, offset.normalized, Vec.Length(offset) + 0.025f, owner, out var first)) return false;
            var firstReceiver = first.collider.GetComponentInParent<IDamageable>();
            var receiver = target.GetComponentInParent<IDamageable>();
            // The first hit must share the target's receiver identity, so another limb of the same
            // enemy counts while any other body blocks.
            if (firstReceiver is null || receiver is null || ReceiverIdentity(firstReceiver) != ReceiverIdentity(receiver)) return false;
            hit = first;
            return true;
        }

        /// <summary>Finds a ray hit on the target's own receiver towards the given point; from inside it, both ways.</summary>
        public bool RayTarget(Vector3 origin, Vector3 point, Collider target, out RaycastHit hit)
        {
            var toPoint = point - origin;
            // A point at the origin is replaced by the target's bounds centre; if that is at the
            // origin too, the direction is up.
            if (Vec.SqrLength(toPoint) < 0.000001f) toPoint = target.bounds.center - origin;
            var direction = Vec.SqrLength(toPoint) > 0.000001f ? toPoint.normalized : Vec.Up;
            // From outside the target (closest point more than 0.0001 away) one ray toward the
            // point, 0.025 longer, is enough.
            if (Vec.SqrLength(target.ClosestPoint(origin) - origin) >= 0.00000001f)
                return ReceiverRay(origin, direction, Vec.Length(toPoint) + 0.025f, target, out hit);
            // From inside, a ray does not report the collider containing its origin, so the
            // combined receiver bounds size a margin for two rays.
            var bounds = ReceiverBounds(target, origin, out var inside);
            var margin = bounds.size.magnitude + 0.05f;
            var forward = ReceiverRay(origin, direction, margin, target, out hit);
            // The reverse ray starts past the receiver and comes back toward the origin, entering
            // the containing colliders from outside.
            var reverse = ReceiverRay(origin + direction * margin, -direction, margin, target, out var reverseHit, exitsContainingColliders: true);
            // The nearer of the two hits is kept.
            if (reverse && (!forward || reverseHit.distance < hit.distance)) hit = reverseHit;
            // Distance is zero because the origin already lies within the receiver.
            if (forward || reverse) hit.distance = 0f;
            return forward || reverse;
        }

        /// <summary>Finds the contact collider's own receiver along the direction through the contact point.</summary>
        public bool ContactTarget(Vector3 origin, Vector3 direction, RaycastHit contact, out RaycastHit hit)
        {
            var collider = contact.collider;
            if (collider == null) { hit = default; return false; }
            direction = direction.normalized;
            // A contact with a positive distance uses its own point; a zero-distance overlap
            // contact uses the collider's point closest to the origin.
            var footprintPoint = contact.distance > 0
                ? contact.point
                : collider.ClosestPoint(origin);
            var aligned = Vector3.Dot(footprintPoint - origin, direction);
            // The footprint moves the contact point back along the direction to level with the
            // origin: origin 0, direction +z, point (1,0,5) gives aligned 5 and footprint (1,0,0),
            // so the ray passes the contact point.
            var footprint = footprintPoint - direction * aligned;
            var bounds = ReceiverBounds(collider, footprint, out var inside);
            // When the footprint lies inside the receiver the start is drawn back by its bounds
            // size plus 0.05, so the ray enters it from outside.
            var drawback = inside ? Vec.Length(bounds.size) + 0.05f : 0f;
            // A negative along-distance is clamped to 0, leaving the ray the drawback plus 0.025.
            var found = ReceiverRay(footprint - direction * drawback, direction,
                MathF.Max(0f, aligned) + drawback + 0.025f, collider, out hit);
            // The reported distance is the contact's, not the new ray's.
            if (found) hit.distance = contact.distance;
            return found;
        }

        /// <summary>The bounds of the collider and its enemy's enabled limbs, and whether the point lies inside any of them.</summary>
        private static Bounds ReceiverBounds(Collider collider, Vector3 point, out bool inside)
        {
            var bounds = collider.bounds;
            // Inside means within 0.0001 of the collider or of any counted limb.
            inside = Vec.SqrLength(collider.ClosestPoint(point) - point) < 0.00000001f;
            var limbs = collider.GetComponentInParent<IDamageable>()?.GetBaseDamagable()?.TryCast<Dam_EnemyDamageBase>()?.DamageLimbs;
            if (limbs is not null)
                for (var index = 0; index < limbs.Length; index++)
                {
                    var limb = limbs[index]?.GetComponent<Collider>();
                    // Null, disabled and inactive limbs are left out of the bounds and the inside
                    // test.
                    if (limb is null || !limb.enabled || !limb.gameObject.activeInHierarchy) continue;
                    bounds.Encapsulate(limb.bounds);
                    inside |= Vec.SqrLength(limb.ClosestPoint(point) - point) < 0.00000001f;
                }
            return bounds;
        }

        /// <summary>Whether the line over this distance hits the target's own receiver, and its nearest hit.</summary>
        private bool ReceiverRay(Vector3 origin, Vector3 direction, float distance, Collider target, out RaycastHit hit, bool exitsContainingColliders = false)
        {
            hit = default;
            var targetReceiver = target.GetComponentInParent<IDamageable>();
            // A target without a damage receiver never matches.
            if (targetReceiver is null) return false;
            var targetIdentity = ReceiverIdentity(targetReceiver);
            // Results of this call come in no set order, so the loop picks the nearest match
            // itself.
            var found = Physics.RaycastNonAlloc(origin, direction, _rays, distance, LayerManager.MASK_BULLETWEAPON_RAY, QueryTriggerInteraction.UseGlobal);
            // A full buffer may have dropped hits, so the nearest could be wrong; it throws rather
            // than use it.
            if (found == _rays.Length) throw new InvalidOperationException("The limb ray buffer is full; a truncated hit is refused.");
            var nearest = float.PositiveInfinity;
            for (var index = 0; index < found; index++)
            {
                var candidate = _rays[index];
                var collider = candidate.collider;
                var receiver = collider?.GetComponentInParent<IDamageable>();
                if (collider == null || receiver is null || ReceiverIdentity(receiver) != targetIdentity) continue;
                var distanceFromOrigin = candidate.distance;
                if (exitsContainingColliders)
                {
                    var exitPoint = origin + direction * distance;
                    // In reverse mode only colliders containing the ray's end point, the caller's
                    // origin, count, and the distance is measured back from that end: length 3
                    // with a hit at 2.6 gives 0.4.
                    if (Vec.SqrLength(collider.ClosestPoint(exitPoint) - exitPoint) >= 0.00000001f) continue;
                    distanceFromOrigin = distance - distanceFromOrigin;
                    candidate.distance = distanceFromOrigin;
                }
                if (distanceFromOrigin >= nearest) continue;
                nearest = distanceFromOrigin;
                hit = candidate;
            }
            // Finite only when at least one collider of the target's receiver was hit.
            return float.IsFinite(nearest);
        }

        /// <summary>Points one hit record at its shooter and line, with the profile's own damage and ranges.</summary>
        private void Prepare(PlayerAgent owner, in BulletProfile profile, Vector3 origin, Vector3 direction, float range)
        {
            _hit.owner = owner;
            _hit.fireAtPos = origin;
            _hit.fireDir = direction;
            _hit.hasFireDir = true;
            // Angular offsets and spread are zeroed so the record follows the given line exactly.
            _hit.angOffsetX = 0f;
            _hit.angOffsetY = 0f;
            _hit.randomSpread = 0f;
            _hit.maxRayDist = range;
            _hit.damage = profile.Damage;
            _hit.staggerMulti = profile.Stagger;
            _hit.precisionMulti = profile.Precision;
            // Both falloff values are the profile range; no effect is set and the gear category is
            // 0.
            _hit.damageFalloff = new Vector2(profile.Range, profile.Range);
            _hit.vfxBulletHit = null;
            _hit.gearCategoryId = 0u;
        }

        /// <summary>Adopts a hit that was already traced, along its line and at its point.</summary>
        public void ResolveHit(PlayerAgent owner, in BulletProfile profile, Vector3 start, Vector3 direction, RaycastHit hit)
        {
            // A direction that is not finite or has length under 0.0001 is refused before the
            // record changes.
            if (!float.IsFinite(Vec.SqrLength(direction)) || Vec.SqrLength(direction) < 1e-8f)
                throw new InvalidOperationException("The hit has no travel direction.");
            Prepare(owner, profile, start, direction.normalized, profile.Range);
            // HasHit becomes true even if the adopted hit has no collider; Submit drops such a
            // hit.
            _hit.rayHit = hit;
            Start = start;
            End = hit.point;
            HasHit = true;
        }

        /// <summary>Submits the prepared shot (if any) to the ordinary bullet weapon hit path.</summary>
        public void Apply()
        {
            // Nothing is submitted when the last trace hit nothing.
            if (HasHit) Submit(_hit);
        }

        /// <summary>Overrides the hit's damage and stagger, then submits it.</summary>
        public void Apply(float damage, float stagger)
        {
            // The overrides stay in the record until the next trace prepares it again.
            _hit.damage = damage;
            _hit.staggerMulti = stagger;
            Apply();
        }

        /// <summary>Submits the hit unless it struck nothing or the shooter's own body.</summary>
        protected virtual void Submit(Weapon.WeaponHitData hit)
        {
            // A record without a shooter throws, because the own-body check needs one.
            var owner = hit.owner ?? throw new InvalidOperationException("A hit requires its shooter.");
            var target = hit.rayHit.collider;
            // A hit with no collider or on the shooter's own body is dropped silently; being
            // virtual, a subclass can take over submission.
            if (target == null || IsPartOf(target, owner)) return;
            Bullet(hit);
        }

        /// <summary>A zero-distance hit record at the collider's point closest to the origin.</summary>
        public static RaycastHit OverlapContact(Collider collider, Vector3 origin, Vector3 direction)
            => new() { m_Collider = collider.GetInstanceID(), point = collider.ClosestPoint(origin), normal = -direction, distance = 0 };
    }
}
