/*
 * Wraps the game's bullet, explosion, noise and damage calls for the plugin. Shot keeps one
 * reusable WeaponHitData and a 64-entry ray buffer: a Trace or ResolveHit call fills the hit data
 * and sets Start, End and HasHit, and a later Apply submits it through BulletWeapon.BulletHit
 * unless the collider is missing or belongs to the shooter. Ray casts skip the shooter's own
 * colliders and compare receivers by ReceiverIdentity, the pointer of the base damageable or of
 * the receiver itself. Each damage wrapper reads Health before and after the game call and returns
 * both in a DamageSettlement. The Killed event installs a host-side hook on its first
 * subscription.
 */
using AIGraph;
using Agents;
using Enemies;
using Gear;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using System;
using UnityEngine;
using static NoiseManager;
using static Weapon;

namespace ForgeCore;

#pragma warning disable CA1720 // Identifier contains type name

public static class Combat
{
    /// <summary>
    /// Prepare copies Damage, Stagger and Precision into the hit data; Range caps every ray and is
    /// also written into both components of the falloff vector.
    /// </summary>
    public readonly record struct BulletProfile(float Damage, float Stagger, float Precision, float Range);

    /// <summary>
    /// Shot is stateful: each Trace, ResolveHit and Cast overwrites the shared _hit, so Apply
    /// submits whatever the latest call left there, and interleaving two traces on one instance
    /// mixes their data.
    /// </summary>
    public class Shot
    {
        /// <summary>
        /// Capacity of _rays; when a cast fills all 64 slots, ReceiverRay throws because some hits
        /// may have been left out.
        /// </summary>
        private const int RayBuffer = 64;

        public Vector3 Start { get; private set; }
        public Vector3 End { get; private set; }
        public bool HasHit { get; private set; }
        /// <summary>
        /// Resolves the receiver upward from the stored hit collider; null after a miss or once
        /// that collider is gone.
        /// </summary>
        public IDamageable? Receiver =>
            HasHit && _hit.rayHit.collider != null
                ? _hit.rayHit.collider.GetComponentInParent<IDamageable>()
                : null;

        /// <summary>
        /// Fires straight along the owner's look camera and throws when the holder has no camera.
        /// </summary>
        public void Trace(BulletWeapon weapon, in BulletProfile profile)
        {
            var camera = weapon.Owner.FPItemHolder.m_LookCamera;
            if (camera == null)
                throw new InvalidOperationException("The held gun has no camera.");
            var look = camera.transform;
            Trace(weapon, in profile, look.position, look.forward);
        }

        /// <summary>
        /// Two-stage trace: the look ray from origin finds where the aim lands, then a second ray
        /// from the shown muzzle toward that point decides what is actually hit, so geometry
        /// between muzzle and aim point can block the shot.
        /// </summary>
        public void Trace(BulletWeapon weapon, in BulletProfile profile, Vector3 origin, Vector3 direction)
        {
            var owner = weapon.Owner;
            var holder = owner.FPItemHolder;
            var camera = holder.m_LookCamera;
            var muzzle = weapon.MuzzleAlign;
            if (camera == null || muzzle == null)
                throw new InvalidOperationException("The held gun has no camera or muzzle.");
            direction.Normalize();

            // Cast stores the look ray's hit in _hit.rayHit, but only the muzzle ray below sets
            // HasHit.
            Prepare(owner, in profile, origin, direction, profile.Range);
            var hasLookHit = Cast(origin, direction, profile.Range, owner, out var lookHit);
            var lookEnd = hasLookHit
                ? lookHit.point
                : origin + direction * profile.Range;

            var shownMuzzle = ShownMuzzle(holder, camera, muzzle, origin);
            var toEnd = lookEnd - shownMuzzle;
            Start = shownMuzzle;
            var sqrMagnitude = toEnd.x * toEnd.x + toEnd.y * toEnd.y + toEnd.z * toEnd.z;
            // When the shown muzzle is within 0.01 units of the aim point there is no usable
            // direction, so the shot ends at the muzzle as a miss.
            if (sqrMagnitude < 0.0001f)
            {
                End = shownMuzzle;
                HasHit = false;
                return;
            }

            var magnitude = MathF.Sqrt(sqrMagnitude);
            var shownDir = toEnd / magnitude;
            // Reach just past the aim point, capped at the profile range; a muzzle 12 units from
            // the aim point with range 50 gives 12.025, so the surface the look ray found can
            // still be struck.
            var shownRange = MathF.Min(profile.Range, magnitude + 0.025f);
            // Prepare again so fireAtPos, fireDir and maxRayDist describe the muzzle ray that gets
            // submitted, not the look ray.
            Prepare(owner, in profile, shownMuzzle, shownDir, shownRange);
            HasHit = Cast(shownMuzzle, shownDir, shownRange, owner, out var shownHit);
            End = HasHit ? shownHit.point : shownMuzzle + shownDir * shownRange;
        }

        /// <summary>
        /// Single-ray trace from an arbitrary start, with no muzzle correction.
        /// </summary>
        public void Trace(PlayerAgent owner, in BulletProfile profile, Vector3 start, Vector3 direction)
        {
            direction.Normalize();
            Prepare(owner, in profile, start, direction, profile.Range);
            HasHit = Cast(start, direction, profile.Range, owner, out var hit);
            Start = start;
            End = HasHit ? hit.point : start + direction * profile.Range;
        }

        /// <summary>
        /// Writes _hit.rayHit only on success; a miss leaves the previous ray hit in place, which
        /// is why Receiver and Apply go by HasHit.
        /// </summary>
        private bool Cast(Vector3 start, Vector3 direction, float range, PlayerAgent owner, out RaycastHit hit)
        {
            if (!ShooterRay(owner, start, direction, range, out hit))
                return false;
            _hit.rayHit = hit;
            return true;
        }

        /// <summary>
        /// Line-of-sight test to a point on target: true only when the first non-shooter surface
        /// along the way resolves to the same receiver as target. Cast also leaves that contact in
        /// _hit.rayHit.
        /// </summary>
        public bool VisibleTarget(PlayerAgent owner, Vector3 start, Vector3 point, Collider target, out RaycastHit hit)
        {
            var direction = point - start;
            // Start and point coincide, so there is no direction to cast; RayTarget covers this
            // case, including origins inside the target.
            if (Vec.SqrLength(direction) < 1e-6f)
                return RayTarget(start, point, target, out hit);

            hit = default;
            // The extra 0.025 lets a ray aimed exactly at a surface point still reach it.
            if (!Cast(start, direction.normalized, Vec.Length(direction) + 0.025f, owner, out var contact))
                return false;

            var contactReceiver = contact.collider.GetComponentInParent<IDamageable>();
            var targetReceiver = target.GetComponentInParent<IDamageable>();
            if (contactReceiver is null || targetReceiver is null ||
                ReceiverIdentity(contactReceiver) != ReceiverIdentity(targetReceiver))
                return false;

            hit = contact;
            return true;
        }

        /// <summary>
        /// Finds where a ray from origin toward point meets target's receiver, counting every
        /// collider whose ReceiverIdentity matches.
        /// </summary>
        public bool RayTarget(Vector3 origin, Vector3 point, Collider target, out RaycastHit hit)
        {
            var toPoint = point - origin;
            // A point on top of the origin gives no direction, so the bounds centre is aimed at
            // instead; if that also coincides, the ray goes straight up.
            if (Vec.SqrLength(toPoint) < 1e-6f)
                toPoint = target.bounds.center - origin;
            var direction = Vec.SqrLength(toPoint) > 1e-6f ? toPoint.normalized : Vec.Up;

            // ClosestPoint returns the query point itself when it lies inside the collider, so a
            // non-zero gap means origin is outside and one forward ray is enough.
            if (Vec.SqrLength(target.ClosestPoint(origin) - origin) >= 1e-8f)
                return ReceiverRay(origin, direction, Vec.Length(toPoint) + 0.025f, target, out hit);

            // Origin is inside: one ray goes forward across the whole receiver to the next
            // surface, and one comes back from beyond it to find where the enclosing collider is
            // left; the nearer result wins.
            var bounds = ReceiverBounds(target, origin, out _);
            var span = bounds.size.magnitude + 0.05f;
            var firstFound = ReceiverRay(origin, direction, span, target, out hit);
            // The reverse ray's far end is origin again, so exitsContainingColliders keeps only
            // colliders that enclose origin and measures each distance from origin.
            var lastFound = ReceiverRay(origin + direction * span, -direction, span, target, out var exit, exitsContainingColliders: true);
            if (lastFound && (!firstFound || exit.distance < hit.distance))
                hit = exit;

            // Distance is reported as zero because the origin already overlaps the receiver.
            if (firstFound || lastFound)
                hit.distance = 0f;
            return firstFound || lastFound;
        }

        /// <summary>
        /// Turns a sweep or overlap contact into a real ray hit on the same collider's receiver,
        /// keeping the contact's distance.
        /// </summary>
        public bool ContactTarget(Vector3 origin, Vector3 direction, RaycastHit contact, out RaycastHit hit)
        {
            var collider = contact.collider;
            if (collider == null)
            {
                hit = default;
                return false;
            }

            direction = direction.normalized;
            // A zero distance marks an overlap, as OverlapContact builds, so the point is taken as
            // the collider's closest point to origin.
            var contactPoint = contact.distance > 0f ? contact.point : collider.ClosestPoint(origin);
            // entry is how far along direction the contact lies, and nominal is the contact moved
            // back by that much; origin (0,0,0), direction +z and contact (1,0,5) give entry 5 and
            // nominal (1,0,0).
            var entry = Vector3.Dot(contactPoint - origin, direction);
            var nominal = contactPoint - direction * entry;
            var bounds = ReceiverBounds(collider, nominal, out var inside);
            // If nominal already lies inside the receiver, the ray starts a full bounds diagonal
            // behind it so it enters from outside and reports a surface.
            var span = inside ? Vec.Length(bounds.size) + 0.05f : 0f;
            var found = ReceiverRay(nominal - direction * span, direction,
                MathF.Max(0f, entry) + span + 0.025f, collider, out hit);

            // The re-cast starts at nominal or behind it, so its own distance is replaced by the
            // contact's.
            if (found)
                hit.distance = contact.distance;
            return found;
        }

        /// <summary>
        /// Grows the collider's bounds over every enabled, active limb collider of an enemy
        /// receiver; inside is set when point lies in the collider or any such limb. Other
        /// receivers get the collider's own bounds.
        /// </summary>
        private static Bounds ReceiverBounds(Collider collider, Vector3 point, out bool inside)
        {
            var bounds = collider.bounds;
            inside = Vec.SqrLength(collider.ClosestPoint(point) - point) < 1e-8f;

            var receiver = collider.GetComponentInParent<IDamageable>()
                ?.GetBaseDamagable()?.TryCast<Dam_EnemyDamageBase>();
            var limbs = receiver?.DamageLimbs;
            if (limbs == null)
                return bounds;

            for (var i = 0; i < limbs.Length; i++)
            {
                var limbCollider = limbs[i]?.GetComponent<Collider>();
                if (limbCollider is null || !limbCollider.enabled || !limbCollider.gameObject.activeInHierarchy)
                    continue;

                bounds.Encapsulate(limbCollider.bounds);
                inside |= Vec.SqrLength(limbCollider.ClosestPoint(point) - point) < 1e-8f;
            }

            return bounds;
        }

        /// <summary>
        /// Casts against the bullet mask and keeps the nearest hit whose collider resolves to
        /// target's receiver; other bodies on the line are ignored, so the receiver is found even
        /// behind them.
        /// </summary>
        private bool ReceiverRay(Vector3 origin, Vector3 direction, float distance, Collider target,
            out RaycastHit hit, bool exitsContainingColliders = false)
        {
            hit = default;
            var receiver = target.GetComponentInParent<IDamageable>();
            if (receiver is null)
                return false;

            var identity = ReceiverIdentity(receiver);
            var count = Physics.RaycastNonAlloc(origin, direction, _rays, distance,
                LayerManager.MASK_BULLETWEAPON_RAY, QueryTriggerInteraction.UseGlobal);
            // The call throws rather than pick a nearest hit from a possibly partial set.
            if (count == _rays.Length)
                throw new InvalidOperationException("The limb ray buffer is full; a truncated hit is refused.");

            var closest = float.PositiveInfinity;
            for (var i = 0; i < count; i++)
            {
                var candidate = _rays[i];
                var collider = candidate.collider;
                var candidateReceiver = collider?.GetComponentInParent<IDamageable>();
                if (collider == null || candidateReceiver is null || ReceiverIdentity(candidateReceiver) != identity)
                    continue;

                // Reverse mode: only colliders that contain the ray's far end count, and each
                // distance becomes the gap from that far end back to the hit.
                if (exitsContainingColliders)
                {
                    var farEnd = origin + direction * distance;
                    if (Vec.SqrLength(collider.ClosestPoint(farEnd) - farEnd) >= 1e-8f)
                        continue;

                    candidate.distance = distance - candidate.distance;
                }

                if (candidate.distance >= closest)
                    continue;

                closest = candidate.distance;
                hit = candidate;
            }

            // closest stays infinite when no candidate matched.
            return float.IsFinite(closest);
        }

        /// <summary>
        /// Rewrites every listed field each time because _hit is reused, so offsets, spread, effect
        /// and gear category from an earlier shot do not carry over.
        /// </summary>
        private void Prepare(PlayerAgent owner, in BulletProfile profile, Vector3 origin, Vector3 direction, float range)
        {
            _hit.owner = owner;
            _hit.fireAtPos = origin;
            _hit.fireDir = direction;
            _hit.hasFireDir = true;
            _hit.angOffsetX = 0f;
            _hit.angOffsetY = 0f;
            _hit.randomSpread = 0f;
            _hit.maxRayDist = range;
            _hit.damage = profile.Damage;
            _hit.staggerMulti = profile.Stagger;
            _hit.precisionMulti = profile.Precision;
            _hit.damageFalloff = new Vector2(profile.Range, profile.Range);
            _hit.vfxBulletHit = null;
            _hit.gearCategoryId = 0u;
        }

        /// <summary>
        /// Builds a hit from a contact found elsewhere, without casting; direction must be finite
        /// and non-zero because its normalised form becomes fireDir.
        /// </summary>
        public void ResolveHit(PlayerAgent owner, in BulletProfile profile, Vector3 start, Vector3 direction, RaycastHit hit)
        {
            if (!float.IsFinite(Vec.SqrLength(direction)) || Vec.SqrLength(direction) < 1e-8f)
                throw new InvalidOperationException("The hit has no travel direction.");

            Prepare(owner, in profile, start, direction.normalized, profile.Range);
            _hit.rayHit = hit;
            Start = start;
            End = hit.point;
            HasHit = true;
        }

        /// <summary>
        /// Does nothing after a miss, so Apply can follow any trace.
        /// </summary>
        public void Apply()
        {
            if (HasHit)
                Submit(_hit);
        }

        /// <summary>
        /// Overrides the damage and stagger Prepare wrote, then submits; precision and range stay
        /// as traced.
        /// </summary>
        public void Apply(float damage, float stagger)
        {
            _hit.damage = damage;
            _hit.staggerMulti = stagger;
            Apply();
        }

        /// <summary>
        /// Requires a shooter and drops a hit on a missing collider or on one of the shooter's own
        /// colliders; derived shots can override it.
        /// </summary>
        protected virtual void Submit(WeaponHitData hit)
        {
            var owner = hit.owner ?? throw new InvalidOperationException("A hit requires its shooter.");
            var collider = hit.rayHit.collider;
            if (collider == null || IsPartOf(collider, owner))
                return;

            Bullet(hit);
        }

        /// <summary>
        /// Synthetic hit for a collider the ray starts inside: distance 0 marks it as an overlap
        /// for ContactTarget, and the normal faces back along the travel direction.
        /// </summary>
        public static RaycastHit OverlapContact(Collider collider, Vector3 origin, Vector3 direction) =>
            new() { m_Collider = collider.GetInstanceID(), point = collider.ClosestPoint(origin),
                normal = -direction, distance = 0f };

        private readonly Il2CppStructArray<RaycastHit> _rays = new(RayBuffer);

        private readonly WeaponHitData _hit = new();
    }

    /// <summary>
    /// Zero or negative damage does nothing; force is applied only when positive.
    /// </summary>
    public static void Explode(Vector3 position, float radius, float damage, float force)
    {
        if (damage <= 0f)
            return;

        DamageUtil.DoExplosionDamage(position, radius, damage,
            LayerManager.MASK_EXPLOSION_TARGETS, LayerManager.MASK_EXPLOSION_BLOCKERS,
            force > 0f, force);
    }

    /// <summary>
    /// Lets the caller choose target mask, force flag, damage type and source id, while blockers
    /// stay the explosion blocker mask; this overload does not skip zero damage.
    /// </summary>
    public static void Explode(Vector3 position, float radius, float damage, float force,
        int targetMask, bool applyForce, DamageUtil.ExplosionDamageType type, uint sourceId) =>
        DamageUtil.DoExplosionDamage_Capsule(position, Vec.Zero, radius, 0f, radius, 0f,
            damage, targetMask, LayerManager.MASK_EXPLOSION_BLOCKERS, applyForce, force,
            null, type, sourceId);

    /// <summary>
    /// Default noise over a known node: minimum radius 0, vertical scale 1, spread to neighbouring
    /// areas, no first-node raycast.
    /// </summary>
    public static bool Noise(Vector3 position, float radius, AIG_CourseNode node) =>
        Noise(position, 0f, radius, 1f, node, NM_NoiseType.Default, true, false);

    /// <summary>
    /// Looks up the course node at position first; returns false without noise when radius is not
    /// positive or no node is found.
    /// </summary>
    public static bool Noise(Vector3 position, float radius, int preferredDimension = -1) =>
        radius > 0f && Level.CourseNodeAt(position, 1f, out var node, out _, preferredDimension) &&
        Noise(position, radius, node);

    public static bool Noise(Vector3 position, float radiusMin, float radiusMax, float verticalScale,
        AIG_CourseNode node, NM_NoiseType type, bool includeNeighbours, bool raycastFirstNode)
    {
        // Refuses a non-positive radius and a missing or collected node, so true means MakeNoise
        // was called.
        if (radiusMax <= 0f || node == null || node.WasCollected)
            return false;

        MakeNoise(new NM_NoiseData
        {
            noiseMaker = null!,
            node = node,
            position = position,
            radiusMin = radiusMin,
            radiusMax = radiusMax,
            yScale = verticalScale,
            type = type,
            includeToNeightbourAreas = includeNeighbours,
            raycastFirstNode = raycastFirstNode,
        });
        return true;
    }

    /// <summary>
    /// Every wrapper of this shape throws on a null receiver, reads Health, makes the game's damage
    /// call and returns the before and after values, so a caller can tell whether health changed.
    /// </summary>
    public static DamageSettlement Fire(Dam_SyncedDamageBase receiver, float damage, Agent source)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.FireDamage(damage, source);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement Push(Dam_SyncedDamageBase receiver, float strength, Agent source,
        Vector3 position, Vector3 direction)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.PushDamage(strength, source, position, direction);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement Melee(Dam_EnemyDamageBase receiver, float damage, Agent source,
        Vector3 position, Vector3 direction, float staggerMultiplier)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.MeleeDamage(damage, source, position, direction, staggerMultiplier);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement ExplosionDamage(Dam_SyncedDamageBase receiver, float damage,
        Vector3 position, Vector3 force)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.ExplosionDamage(damage, position, force);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement BulletDamage(Dam_SyncedDamageBase receiver, float damage,
        Agent source, Vector3 position, Vector3 direction, Vector3 normal)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        // No directional bonus, with both multipliers at 1.
        receiver.BulletDamage(damage, source, position, direction, normal, false, 1f, 1f);
        return new DamageSettlement(health, receiver.Health);
    }

    /// <summary>
    /// Only sends the force; no health change is recorded.
    /// </summary>
    public static void Force(Dam_EnemyDamageBase receiver, Vector3 origin, float magnitude)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        receiver.SendExplosionForce(origin, magnitude);
    }

    /// <summary>
    /// Hands the hit to the game's own bullet resolution and returns its result.
    /// </summary>
    public static bool Bullet(WeaponHitData hit) =>
        BulletWeapon.BulletHit(hit);

    /// <summary>
    /// Raycast that passes through the shooter's own colliders, restarting 0.01 past each and
    /// adding the travelled length; a shooter collider at 0.3 and a wall 4.7 beyond the restart
    /// give travelled 0.31 and a hit distance of 5.01.
    /// </summary>
    public static bool ShooterRay(Agent shooter, Vector3 start, Vector3 direction, float range,
        out RaycastHit hit)
    {
        if (shooter == null)
            throw new ArgumentNullException(nameof(shooter));

        // Caps how many shooter colliders can be skipped; running out throws instead of reporting
        // a miss.
        const int ShooterRaySteps = 32;
        var travelled = 0f;
        for (var step = 0; step < ShooterRaySteps; step++)
        {
            if (!Physics.Raycast(start + direction * travelled, direction, out hit, range - travelled,
                    LayerManager.MASK_BULLETWEAPON_RAY, QueryTriggerInteraction.UseGlobal))
            {
                hit = default;
                return false;
            }

            if (hit.collider != null && !IsPartOf(hit.collider, shooter))
            {
                hit.distance += travelled;
                return true;
            }

            // The 0.01 step keeps the next cast from starting on the surface just hit.
            travelled += hit.distance + 0.01f;
            if (travelled >= range)
            {
                hit = default;
                return false;
            }
        }

        hit = default;
        throw new InvalidOperationException("A ray crossed too many shooter colliders; no hit found.");
    }

    /// <summary>
    /// Two colliders count as the same target when their receivers give equal keys.
    /// </summary>
    public static long ReceiverIdentity(IDamageable receiver) =>
        (receiver.GetBaseDamagable() ?? receiver).Pointer.ToInt64();

    /// <summary>
    /// True when the collider's receiver names agent as its base agent, or the nearest Agent up its
    /// parents is agent.
    /// </summary>
    public static bool IsPartOf(Collider collider, Agent agent) =>
        collider.GetComponentInParent<IDamageable>()?.GetBaseAgent()?.Pointer == agent.Pointer ||
        collider.GetComponentInParent<Agent>()?.Pointer == agent.Pointer;

    /// <summary>
    /// Accepts a collider that is not the context agent's own and has a receiver whose agent, if it
    /// has one, is alive in the same dimension; identity is set only on success.
    /// </summary>
    public static bool DirectReceiver(Agent context, Collider collider, out long identity)
    {
        identity = default;
        if (IsPartOf(collider, context))
            return false;

        var receiver = collider.GetComponentInParent<IDamageable>();
        if (receiver is null)
            return false;

        var agent = receiver.GetBaseAgent();
        if (agent != null && (!agent.Alive || agent.DimensionIndex != context.DimensionIndex))
            return false;

        identity = ReceiverIdentity(receiver);
        return true;
    }

    /// <summary>
    /// Blast damage falls linearly from full at the centre to edgeShare times damage at radius;
    /// damage 100, edgeShare 0.25 and an enemy 2 units away in radius 4 give 100 × (1 − 0.75 × 0.5)
    /// = 62.5.
    /// </summary>
    public static void AreaDamage(Vector3 centre, float radius, float damage,
        float edgeShare, float force, BlastLine line, AIG_CourseNode? room = null,
        EnemyAgent? struck = null)
    {
        if (radius <= 0f || damage <= 0f || edgeShare is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(radius));

        // The struck enemy takes full damage with no distance or sight test and is skipped in the
        // loop, so it is not hit twice.
        if (struck != null && struck.Alive)
            HurtByBlast(struck, damage, centre, force);

        foreach (var enemy in Enemies.Near(centre, radius))
        {
            if (enemy == null || !enemy.Alive || enemy == struck)
                continue;
            // With room set, enemies in other course nodes are left out.
            if (room != null && enemy.CourseNode != room)
                continue;

            var aim = Enemies.AimPoint(enemy);
            // NavigationPortals asks the level for sight; otherwise any world geometry on the line
            // from centre to aim point blocks the blast.
            if (line == BlastLine.NavigationPortals ? !Level.HasSight(centre, aim) :
                Physics.Linecast(centre, aim, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
                continue;

            HurtByBlast(enemy, damage * (1f + (edgeShare - 1f) * Mathf.Clamp01((aim - centre).magnitude / radius)),
                centre, force);
        }
    }

    private static void HurtByBlast(EnemyAgent enemy, float damage, Vector3 centre, float force)
    {
        // Pushes the enemy away from the centre, straight up within 0.01 units of it; health is
        // read first so a living enemy left unchanged can be logged once.
        var offset = Enemies.AimPoint(enemy) - centre;
        var magnitude = offset.magnitude;
        var health = enemy.Damage.Health;
        ExplosionDamage(enemy.Damage, damage, centre,
            (magnitude > 0.01f ? offset / magnitude : Vec.Up) * force);

        if (enemy.Alive && enemy.Damage.Health == health)
            Plugin.Logger.ErrorOnce("core-area-damage-no-damage",
                $"a {damage} area blast left a {enemy.EnemyData?.name} at {health} health.");
    }

    public static DamageSettlement BulletDamage(Dam_EnemyDamageBase receiver, float damage, Agent source,
        Vector3 position, Vector3 direction, Vector3 normal, bool directionalBonus, int limbIndex,
        float staggerMultiplier, float precisionMultiplier)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.BulletDamage(damage, source, position, direction, normal,
            directionalBonus, limbIndex, staggerMultiplier, precisionMultiplier);
        return new DamageSettlement(health, receiver.Health);
    }

    public static void BulletDamage(Dam_EnemyDamageLimb limb, float damage, Agent source,
        Vector3 position, Vector3 direction, Vector3 normal, bool directionalBonus,
        float staggerMultiplier, float precisionMultiplier)
    {
        if (limb == null)
            throw new ArgumentNullException(nameof(limb));
        // Limb hits return no settlement; the limb itself receives the damage.
        limb.BulletDamage(damage, source, position, direction, normal, directionalBonus,
            staggerMultiplier, precisionMultiplier);
    }

    public static DamageSettlement Melee(Dam_EnemyDamageBase receiver, float damage, Agent source,
        Vector3 position, Vector3 direction, int limbIndex, float staggerMultiplier, float precisionMultiplier)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.MeleeDamage(damage, source, position, direction, limbIndex,
            staggerMultiplier, precisionMultiplier);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement ExplosionDamage(Dam_EnemyDamageBase receiver, float damage,
        Vector3 position, Vector3 force, int limbIndex)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.ExplosionDamage(damage, position, force, limbIndex);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement Melee(Dam_PlayerDamageBase receiver, float damage, Agent source,
        Vector3 position, Vector3 direction)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.MeleeDamage(damage, source, position, direction);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement Tentacle(Dam_PlayerDamageBase receiver, float damage, Agent source,
        Vector3 position)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.TentacleAttackDamage(damage, source, position);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement Projectile(Dam_PlayerDamageBase receiver, float damage, Vector3 position)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.ShooterProjectileDamage(damage, position);
        return new DamageSettlement(health, receiver.Health);
    }

    public static DamageSettlement Fall(Dam_PlayerDamageBase receiver, float damage)
    {
        if (receiver == null)
            throw new ArgumentNullException(nameof(receiver));
        var health = receiver.Health;
        receiver.FallDamage(damage);
        return new DamageSettlement(health, receiver.Health);
    }

    /// <summary>Tells whether a gun is relaxed.</summary>
    public static bool GunLowered(PlayerAgent owner) =>
        HolderLowered(owner.FPItemHolder);

    /// <summary>The same lowered test over an already-copied holder reference.</summary>
    private static bool HolderLowered(FirstPersonItemHolder holder) =>
        holder != null &&
        (holder.ItemRelaxedTrigger ||
         holder.CurrentItemState?.TryCast<FirstPersonItem.FPIS_Relaxed>() != null);

    /// <summary>Where the shown gun's muzzle is.</summary>
    public static Vector3 ShownMuzzle(BulletWeapon weapon, Vector3 eye)
    {
        // Same camera and muzzle checks as Trace before projecting.
        var holder = weapon.Owner.FPItemHolder;
        var camera = holder.m_LookCamera;
        var muzzle = weapon.MuzzleAlign;
        if (camera == null || muzzle == null)
            throw new InvalidOperationException("The held gun has no camera or muzzle.");
        return ShownMuzzle(holder, camera, muzzle, eye);
    }

    /// <summary>The projection over already-copied handles.</summary>
    internal static Vector3 ShownMuzzle(FirstPersonItemHolder holder, Camera camera, Transform muzzle,
        Vector3 eye)
    {
        var layerCamera = holder.m_ItemLayerCamera;
        // A lowered gun is placed in its raised pose from the camera axes; otherwise the muzzle,
        // drawn by the item layer camera, is carried through viewport coordinates into the look
        // camera's world space, or used as is without that camera.
        var muzzlePoint = HolderLowered(holder)
            ? GunPose.RaisedMuzzle(camera.transform.position, camera.transform.right,
                camera.transform.up, camera.transform.forward)
            : layerCamera != null
                ? camera.ViewportToWorldPoint(layerCamera.WorldToViewportPoint(muzzle.position))
                : muzzle.position;

        var offset = muzzlePoint - eye;
        var sqrMagnitude = offset.x * offset.x + offset.y * offset.y + offset.z * offset.z;
        // A muzzle at the eye gives no direction to test for walls.
        if (sqrMagnitude <= 0.0001f)
            return muzzlePoint;
        var magnitude = MathF.Sqrt(sqrMagnitude);

        const float Standoff = 0.025f;
        // If world geometry lies between eye and muzzle, the muzzle is pulled back to 0.025 units
        // in front of it so the shot starts on the eye's side.
        if (Physics.Raycast(eye, offset / magnitude, out var wall, magnitude,
                LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
            muzzlePoint = wall.point - offset / magnitude * Standoff;
        return muzzlePoint;
    }

    /// <summary>Raises a relaxed gun, so you can shoot it.</summary>
    public static void RaiseGun(PlayerAgent owner) =>
        owner.FPItemHolder?.DontRelax();

    /// <summary>One step of a 16-bit health packet over its maximum.</summary>
    public static double HealthPacketStep(double maximum) => 2.0 * maximum / 65535.0;

    /// <summary>
    /// An enemy shot dead, once per shooting from the moment it falls.
    /// </summary>
    public static event Action<EnemyAgent, Agent?>? Killed
    {
        add
        {
            // The game hook is installed on the first subscription only and never removed;
            // _watching remembers that.
            if (!_watching)
            {
                // Only host-side calls on an enemy whose owner exists and is alive pass this
                // check.
                GameHooks.EnemyBulletReceived.Around<bool>(call =>
                        Session.IsHost && call.Item1.Owner != null && call.Item1.Owner.Alive,
                    BulletSettled);

                _watching = true;
            }

            _killed += value;
        }
        // Removing only detaches the handler; the hook stays and finds fewer handlers.
        remove => _killed -= value;
    }

    /// <summary>
    /// Reports a kill only when wasAlive is set and the owner is dead afterwards, so further shots
    /// at a corpse report nothing; source is null when the damage data names no agent.
    /// </summary>
    private static void BulletSettled((Dam_EnemyDamageBase, pBulletDamageData) call, bool wasAlive, bool ran)
    {
        var enemy = call.Item1.Owner;
        if (!wasAlive || enemy == null || enemy.Alive)
            return;

        Agent? source = null;
        if (call.Item2.source.TryGet(out var agent))
            source = agent;

        // Handlers run one by one, so a failing handler is logged once and the rest still run.
        if (_killed is { } handlers)
            foreach (Action<EnemyAgent, Agent?> handler in handlers.GetInvocationList())
                try
                {
                    handler(enemy, source);
                }
                catch (Exception reason)
                {
                    Plugin.Logger.ErrorOnce("core-combat-killed-handler-failed",
                        $"A Combat.Killed handler failed: {reason}");
                }
    }

    /// <summary>
    /// Multicast list behind Killed.
    /// </summary>
    private static Action<EnemyAgent, Agent?>? _killed;
    /// <summary>
    /// Static, so once set it holds for every later subscription.
    /// </summary>
    private static bool _watching;
}

#pragma warning restore CA1720
