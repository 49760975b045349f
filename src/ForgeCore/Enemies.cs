using System;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Agents;
using Enemies;

namespace ForgeCore
{
    /// <summary>
    /// One collider belonging to an <see cref="EnemyAgent"/>'s damageable tree: the
    /// collider itself plus the agent that owns it.
    /// </summary>
    /// <param name="Collider">The physics collider on the limb.</param>
    /// <param name="Enemy">The agent that owns this limb.</param>
    public readonly record struct EnemyLimb(Collider Collider, EnemyAgent Enemy);

    /// <summary>
    /// Overlap queries resolved to enemy agents rather than raw colliders, deduplicated per
    /// call: an enemy's limbs appear as many colliders and must count once. No linq, no
    /// per-call heap growth.
    /// </summary>
    public static class Enemies
    {
        /// <summary>
        /// Every buffer and cache below starts at this size and grows on demand, so 256 is a
        /// starting size, not a cap.
        /// </summary>
        private const int InitialCapacity = 256;
        // Collect()'s overlap/output buffers, reused so queries do not allocate. Results read
        // from them are valid until the next query.
        private static Il2CppReferenceArray<Collider> _overlap = new Il2CppReferenceArray<Collider>(InitialCapacity);
        /// <summary>
        /// Near, NearVisible and Nearest all return slices of this array, so each call overwrites
        /// the span the previous one returned.
        /// </summary>
        private static EnemyAgent[] _found = new EnemyAgent[InitialCapacity];
        private static EnemyLimb[] _limbs = new EnemyLimb[InitialCapacity];
        // Squared distances beside _found for Nearest's insertion sort.
        private static float[] _distances = new float[InitialCapacity];

        // Enemy pointer to whether it is alive, per Collect call, so the flag is read once per agent
        // rather than once per limb collider.
        private static readonly System.Collections.Generic.Dictionary<nint, bool> Seen = new System.Collections.Generic.Dictionary<nint, bool>(InitialCapacity);
        // Per limb collider pointer, the collider and its owning agent, so a collider is resolved
        // through its damageable tree only once.
        private static readonly System.Collections.Generic.Dictionary<nint, (Collider hit, EnemyAgent agent)> Owners = new System.Collections.Generic.Dictionary<nint, (Collider, EnemyAgent)>(InitialCapacity);
        // Per agent pointer, the limb collider pointers cached in Owners, so they can be dropped
        // when the agent is forgotten.
        private static readonly System.Collections.Generic.Dictionary<nint, System.Collections.Generic.List<nint>> LimbKeys = new System.Collections.Generic.Dictionary<nint, System.Collections.Generic.List<nint>>(InitialCapacity);
        /// <summary>All computed limbs in spans; valid only until the next call.</summary>
        public static ReadOnlySpan<EnemyLimb> Limbs(Vector3 position, float radius, QueryTriggerInteraction triggers)
        {
            // Collect may replace _limbs, so the array is read only after it returns.
            var count = Collect(position, radius, triggers);
            return _limbs.AsSpan(0, count);
        }
        // ---- live population ------------------------------------------------------------------
        // Membership is maintained by the spawn and death hooks rather than scanned per query, so a
        // query is one span slice.
        private static readonly System.Collections.Generic.Dictionary<nint, int> SlotOf = new System.Collections.Generic.Dictionary<nint, int>(InitialCapacity);
        /// <summary>
        /// Holds slots freed by Unregister, which are reused before _slotCount grows, so the table
        /// grows only when no freed slot is waiting.
        /// </summary>
        private static readonly System.Collections.Generic.Stack<int> Vacant = new System.Collections.Generic.Stack<int>();
        private static EnemyAgent[] _live = new EnemyAgent[InitialCapacity];
        /// <summary>
        /// Kept the same length as _live. Clear never resets it, so a (slot, generation) pair
        /// stored before a level change still reads as dead once slots are handed out again.
        /// </summary>
        private static int[] _generations = new int[InitialCapacity];
        /// <summary>
        /// Slow records keyed by agent pointer. Forget and SlowEnd write back the speed it returns.
        /// </summary>
        private static readonly SlowBook<nint> Slows = new SlowBook<nint>();
        private static int _foundCount;
        private static int _slotCount;
        private static int _liveCount;
        private static int _liveVersion;
        /// <summary>
        /// Clear resets this, so the next Live read scans the new scene.
        /// </summary>
        private static bool _seeded;
        /// <summary>
        /// Every enemy alive right now, seeded from the scene on first use and kept by the life
        /// hooks afterwards. The span is valid until the next call; a slot is freed and reused as
        /// an enemy dies (freed slots read as null), so key your own state by
        /// <see cref="Generation"/> (or pointer) rather than holding indices.
        /// </summary>
        public static ReadOnlySpan<EnemyAgent> Live
        {
            get
            {
                // The hooks go in before the scan, so an enemy set up after the scan is still
                // registered. Register skips an enemy the scan already added, so no enemy is
                // counted twice.
                EnemyLifeHooks.Ensure();
                if (!_seeded)
                {
                    _seeded = true;
                    foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAgent>())
                    {
                        if (enemy != null && enemy.Alive) Register(enemy);
                    }
                }
                // The span covers every slot handed out, vacant ones included, and vacant slots
                // read null. Three registered and one dead gives a length of 3 with LiveCount 2.
                return _live.AsSpan(0, _slotCount);
            }
        }

        /// <summary>Enemies alive right now.</summary>
        public static int LiveCount => _liveCount;

        /// <summary>Bumped on every membership change; cache your span, then re-cache while this differs.</summary>
        public static int Version => _liveVersion;

        /// <summary>
        /// How many times <paramref name="slot"/> has changed hands. A stored <c>(slot, generation)</c>
        /// is alive while this still equals the generation it saw then, and dead the moment it
        /// differs. Out-of-range slots read as 0, so a caller's array can grow ahead of the table.
        /// </summary>
        public static int Generation(int slot)
            => (uint)slot < (uint)_slotCount ? _generations[slot] : 0;
        /// <summary>Enemies with a live agent within the radius of the position.</summary>
        public static ReadOnlySpan<EnemyAgent> Near(Vector3 position, float radius)
        {
            // Collide also reports trigger colliders on the damageable layer.
            Collect(position, radius, QueryTriggerInteraction.Collide);
            return _found.AsSpan(0, _foundCount);
        }
        // Overlaps the enemy damageable layer and yields the limb collider -> live agent pairs in
        // _limbs and the distinct live agents in _found; both are valid until the next call.
        private static int Collect(Vector3 position, float radius, QueryTriggerInteraction triggers)
        {
            EnemyLifeHooks.Ensure();
            var count = Physics.OverlapSphereNonAlloc(position, radius, _overlap, LayerManager.MASK_ENEMY_DAMAGABLE, triggers);
            // A count equal to the buffer length may be a truncated result, so the query reruns
            // with a doubled buffer until there is room to spare. For example, 256 hits reruns at
            // 512. The larger buffer is kept for later calls.
            while (count == _overlap.Length)
            {
                _overlap = new Il2CppReferenceArray<Collider>(_overlap.Length * 2);
                count = Physics.OverlapSphereNonAlloc(position, radius, _overlap, LayerManager.MASK_ENEMY_DAMAGABLE, triggers);
            }
            // At most one agent per collider, so the output buffers can never fill.
            if (_found.Length < count) Array.Resize(ref _found, count);
            if (_limbs.Length < count) _limbs = new EnemyLimb[count];
            // Cleared per call, so each enemy enters _found once per query however many of its
            // limbs were hit.
            Seen.Clear();
            _foundCount = 0;
            var limbs = 0;
            for (var i = 0; i < count; i++)
            {
                var hit = _overlap[i];
                if (hit == null) continue;
                var enemy = Owner(hit);
                if (enemy == null) continue;
                // An agent's first limb decides for all of them. Alive is read once, a dead
                // agent's later limbs are skipped too, and _found keeps first-hit order.
                if (!Seen.TryGetValue(enemy.Pointer, out var alive))
                {
                    alive = enemy.Alive;
                    Seen.Add(enemy.Pointer, alive);
                    if (alive) _found[_foundCount++] = enemy;
                }
                if (alive)
                {
                    _limbs[limbs++] = new EnemyLimb(hit, enemy);
                }
            }
            // This is the limb count, not the agent count. Near takes the agent count from
            // _foundCount.
            return limbs;
        }

        /// <summary>
        /// Where a shot should go to hit the middle of an enemy: its aim target,
        /// falling back to one unit above its position.
        /// </summary>
        public static Vector3 AimPoint(EnemyAgent enemy)
        {
            var aim = enemy.AimTarget;
            return aim != null ? aim.position : enemy.Position + Vec.Up;
        }

        /// <summary>The live enemies within <paramref name="radius"/> of the position whose aim point can be seen from it.</summary>
        public static ReadOnlySpan<EnemyAgent> NearVisible(Vector3 position, float radius)
        {
            var near = Near(position, radius);
            var kept = 0;
            for (var i = 0; i < near.Length; i++)
            {
                // Filters _found in place. kept never passes i, so each entry is read before it
                // can be overwritten.
                var enemy = _found[i];
                if (!Level.HasSight(position, AimPoint(enemy))) continue;
                _found[kept++] = enemy;
            }
            return _found.AsSpan(0, kept);
        }

        /// <summary>The closest <paramref name="limit"/> of the enemies within <paramref name="radius"/> of the position, closest first; fewer when fewer are there. No linq.</summary>
        public static ReadOnlySpan<EnemyAgent> Nearest(Vector3 position, float radius, int limit)
        {
            // A limit of 0 is allowed and returns an empty span.
            if (limit < 0) throw new ArgumentOutOfRangeException(nameof(limit));
            var near = Near(position, radius);
            var wanted = Math.Min(limit, near.Length);
            // Grows to at least the hit count, doubling when that is larger, so repeated small
            // growth does not resize on every call.
            if (_distances.Length < near.Length) Array.Resize(ref _distances, Math.Max(near.Length, _distances.Length * 2));
            // Insertion sort into the front of _found, keeping only the closest `wanted`.
            var kept = 0;
            for (var i = 0; i < near.Length; i++)
            {
                var enemy = _found[i];
                // Squared distance sorts in the same order as distance and needs no square root.
                var distanceSqr = Vec.SqrLength(enemy.Position - position);
                // Once the front holds wanted entries, a candidate no closer than the last one is
                // skipped. Ties keep the enemy found first.
                if (kept == wanted && (wanted == 0 || distanceSqr >= _distances[wanted - 1])) continue;
                // While filling, the candidate starts at the next free slot. Once full, it
                // replaces the farthest entry and shifts toward the front.
                var slot = kept < wanted ? kept++ : wanted - 1;
                // For wanted 2 and distances 9, 4, 1 in found order, the front goes [9], then [4,
                // 9], then 1 replaces 9 and shifts to give [1, 4].
                while (slot > 0 && _distances[slot - 1] > distanceSqr)
                {
                    _found[slot] = _found[slot - 1];
                    _distances[slot] = _distances[slot - 1];
                    slot--;
                }
                _found[slot] = enemy;
                _distances[slot] = distanceSqr;
            }
            return _found.AsSpan(0, wanted);
        }

        /// <summary>
        /// The live enemy a limb collider belongs to, or null for anything that is not one.
        /// </summary>
        public static EnemyAgent? FromCollider(Collider collider)
        {
            // A null collider returns before the hooks are installed.
            if (collider == null) return null;
            EnemyLifeHooks.Ensure();
            // The cached owner may have died since, so Alive is checked on every call.
            var enemy = Owner(collider);
            return enemy != null && enemy.Alive ? enemy : null;
        }

        // Resolves a collider to its owning agent through its damageable tree, cached per collider.
        private static EnemyAgent? Owner(Collider collider)
        {
            var colliderPointer = collider.Pointer;
            // A cached owner is returned without an Alive check. The public callers make that
            // check.
            if (Owners.TryGetValue(colliderPointer, out var known)) return known.agent;
            var damageable = collider.GetComponentInParent<IDamageable>();
            // Colliders that resolve to no enemy are not cached, so they are looked up again on
            // every call.
            if (damageable == null) return null;
            var baseAgent = damageable.GetBaseAgent();
            var agent = baseAgent?.TryCast<EnemyAgent>();
            if (agent == null) return null;
            // Stays cached until Forget or Clear drops the agent's entries.
            Owners.Add(colliderPointer, (collider, agent));
            if (!LimbKeys.TryGetValue(agent.Pointer, out var keys))
                LimbKeys.Add(agent.Pointer, keys = new System.Collections.Generic.List<nint>());
            keys.Add(colliderPointer);
            return agent;
        }

        /// <summary>
        /// The collider's live owner only when it shares the asking agent's dimension; a hit in
        /// another dimension yields null.
        /// </summary>
        public static EnemyAgent? FromCollider(Collider collider, Agents.Agent context)
        {
            var enemy = FromCollider(collider);
            // context is read only when the collider resolves to a live enemy.
            return enemy != null && enemy.DimensionIndex == context.DimensionIndex ? enemy : null;
        }

        /// <summary>
        /// Slow an enemy's animator by <paramref name="factor"/> until the returned lease is
        /// disposed. Several leases on one enemy are tracked together; a speed that does not read
        /// back as written is logged once.
        /// </summary>
        public static SlowLease Slow(EnemyAgent agent, float factor, string owner)
        {
            var lease = new SlowLease(agent, owner);
            // With no animator, the lease is returned with Id 0. SlowHeld then reads false, and
            // refresh and end do nothing.
            var anim = agent == null || agent.WasCollected ? null : agent.Anim;
            if (anim == null || anim.WasCollected) return lease;
            // The hooks go in before the slow is recorded, so the enemy's death, despawn or
            // destroy hook can release it.
            EnemyLifeHooks.Ensure();
            // Passes the animator's current speed along with the factor. The speed written is the
            // one the book returns.
            var want = Slows.Add(agent.Pointer, anim.speed, factor, out var id);
            lease.Id = id;
            WriteSpeed(lease, anim, want);
            return lease;
        }

        /// <summary>Whether this slow is still recorded against its enemy.</summary>
        internal static bool SlowHeld(SlowLease lease)
            => lease.Id != 0
               && !lease.Enemy.WasCollected
               && Slows.Has(lease.Enemy.Pointer, lease.Id);

        /// <summary>
        /// Rewrites the recorded speed when the animator's speed has moved away from it. Does
        /// nothing for an unrecorded lease or a missing animator.
        /// </summary>
        internal static void SlowRefresh(SlowLease lease)
        {
            var anim = lease.Enemy.WasCollected ? null : lease.Enemy.Anim;
            if (anim == null || anim.WasCollected || lease.Id == 0
                || !Slows.Refresh(lease.Enemy.Pointer, lease.Id, anim.speed, out var want)) return;
            // Rewrite only when the speed has drifted from the wanted one.
            if (Math.Abs(anim.speed - want) > 0.001f) WriteSpeed(lease, anim, want);
        }

        /// <summary>
        /// Releases one lease. A collected enemy is left untouched. With its animator gone, every
        /// slow on the enemy is dropped, since there is no speed to write back.
        /// </summary>
        internal static void SlowEnd(SlowLease lease)
        {
            if (lease.Id == 0 || lease.Enemy.WasCollected) return;
            var anim = lease.Enemy.Anim;
            if (anim == null || anim.WasCollected) { Slows.RemoveAll(lease.Enemy.Pointer, 0, out _); return; }
            // Writes the returned speed only when Remove reports that this lease was recorded.
            if (Slows.Remove(lease.Enemy.Pointer, lease.Id, anim.speed, out var want))
                anim.speed = want;
        }

        /// <summary>
        /// Uses the same 0.001 tolerance as SlowRefresh's drift check. ErrorOnce logs only the
        /// first mismatch under its key.
        /// </summary>
        private static void WriteSpeed(SlowLease lease, Animator anim, float want)
        {
            anim.speed = want;
            // TickZones reads ReadBack to count a zone's mismatches.
            lease.ReadBack = Math.Abs(anim.speed - want) <= 0.001f;
            if (!lease.ReadBack) Plugin.Logger.ErrorOnce("core-set-enemys-animator-speed-but-read", $"{lease.Owner} set an enemy's animator speed to {want} but read {anim.speed} back; that enemy is not slowed.");
        }

        private static readonly System.Collections.Generic.List<SlowZoneLease> Zones = new();
        private static readonly System.Collections.Generic.List<nint> ZoneGone = new();
        /// <summary>
        /// Passes run 0.1 s apart, so a 3 s zone gets about 30 passes.
        /// </summary>
        private const float ZonePassSeconds = 0.1f;
        private static float _nextZonePass;

        /// <summary>
        /// A ground field: every live enemy within <paramref name="radius"/> of the centre is slowed
        /// by <paramref name="factor"/> for <paramref name="seconds"/>, re-checked on a fixed 0.1 s
        /// cadence while the field is alive. <paramref name="admit"/> decides per enemy. Enemies
        /// that leave the field are released; dispose the returned handle to end it early.
        /// </summary>
        public static SlowZoneLease SlowZone(Vector3 centre, float radius, float factor, float seconds,
                                             string owner, System.Func<EnemyAgent, bool>? admit = null)
        {
            // Written as !(x > 0) so that NaN fails too. A factor of 0 is accepted.
            if (!(radius > 0)) throw new ArgumentOutOfRangeException(nameof(radius));
            if (!(seconds > 0)) throw new ArgumentOutOfRangeException(nameof(seconds));
            if (!(factor >= 0)) throw new ArgumentOutOfRangeException(nameof(factor));
            // Ends is on the Time.time clock, so TickZones must be given a time from that clock.
            var zone = new SlowZoneLease(centre, radius, factor, UnityEngine.Time.time + seconds, owner, admit);
            Zones.Add(zone);
            // Zeroed so the next tick runs a pass at once rather than waiting out the current
            // interval.
            _nextZonePass = 0f;
            return zone;
        }

        internal static void TickZones(float now)
        {
            if (Zones.Count == 0 || now < _nextZonePass) return;
            // Scheduled from now rather than from the previous due time, so a late tick does not
            // cause catch-up passes.
            _nextZonePass = now + ZonePassSeconds;
            // Walked backwards because ZoneEnd removes from Zones. This runs before the foreach,
            // which a removal would break.
            for (var i = Zones.Count - 1; i >= 0; i--)
                if (now >= Zones[i].Ends) ZoneEnd(Zones[i]);
            foreach (var zone in Zones)
            {
                // Each enemy still in the field is stamped with this pass. Leases left unstamped
                // are released below.
                zone.Pass++;
                foreach (var enemy in Near(zone.Centre, zone.Radius))
                {
                    var anim = enemy.Anim;
                    // Enemies with no animator, stunned enemies and enemies refused by Admit get
                    // no stamp, so any lease they hold is released this pass.
                    if (anim == null || anim.WasCollected) continue;
                    var loco = enemy.Locomotion;
                    if (loco != null && loco.CurrentStateEnum == ES_StateEnum.Stunned) continue;
                    if (zone.Admit != null && !zone.Admit(enemy)) continue;
                    var key = enemy.Pointer;
                    if (zone.Leases.TryGetValue(key, out var held))
                    {
                        // A lease that is no longer active is replaced by a fresh Slow on the same
                        // enemy.
                        if (held.Lease.Active) held.Lease.Refresh();
                        else held.Lease = Slow(enemy, zone.Factor, zone.Owner);
                    }
                    else zone.Leases[key] = held = new SlowZoneLease.Held { Lease = Slow(enemy, zone.Factor, zone.Owner) };
                    held.Pass = zone.Pass;
                    // Count leases whose speed did not read back rather than hiding them.
                    if (held.Lease.Active && held.Lease.ReadBack) zone.SlowedSet.Add(key);
                    else if (!held.Lease.ReadBack) zone.Mismatches++;
                }
                // Keys are gathered first and removed afterwards, so zone.Leases is not changed
                // while it is enumerated.
                ZoneGone.Clear();
                foreach (var held in zone.Leases)
                    if (held.Value.Pass != zone.Pass) ZoneGone.Add(held.Key);
                foreach (var key in ZoneGone)
                {
                    zone.Leases.Remove(key, out var held);
                    held.Lease.Dispose();
                }
                ZoneGone.Clear();
            }
        }

        internal static void ZoneEnd(SlowZoneLease zone)
        {
            // Later calls return here, so a zone ends only once.
            if (!zone.Active) return;
            zone.Active = false;
            Zones.Remove(zone);
            foreach (var held in zone.Leases.Values) held.Lease.Dispose();
            zone.Leases.Clear();
        }

        /// <summary>
        /// How alert this one enemy is, stated by state rather than by number. See
        /// <see cref="EnemyAlert"/>.
        /// </summary>
        public static EnemyAlert Alert(EnemyAgent enemy) => Alert(enemy.Alive, enemy.AI, enemy.Locomotion);

        /// <summary>The same reading from the two reads the agent overload consumes, so it answers with no native enemy.</summary>
        public static EnemyAlert Alert(bool alive, EnemyAI? ai, EnemyLocomotion? locomotion)
        {
            if (!alive || ai is null) return EnemyAlert.Off;
            // A missing locomotion reads as state 0.
            return Alert(ai.Mode, locomotion is null ? 0 : (int)locomotion.CurrentStateEnum);
        }

        /// <summary>
        /// The same reading from the mode and the locomotion state, settled by
        /// <see cref="EnemyAlerts.Settle"/>.
        /// </summary>
        public static EnemyAlert Alert(Agents.AgentMode mode, int locomotionState)
        {
            // Any mode other than these three reads as Awake.
            var alert = mode switch
            {
                Agents.AgentMode.Off => EnemyAlert.Off,
                Agents.AgentMode.Hibernate => EnemyAlert.Sleeping,
                Agents.AgentMode.Agressive => EnemyAlert.Hunting,
                _ => EnemyAlert.Awake,
            };
            return EnemyAlerts.Settle(alert, locomotionState);
        }

        internal static void Register(EnemyAgent enemy)
        {
            // A second registration of the same agent is ignored, so both the hook and the scene
            // scan can call this.
            if (enemy == null || SlotOf.ContainsKey(enemy.Pointer)) return;
            int slot;
            // A reused slot keeps the generation Unregister already bumped, so the new owner's
            // pair differs from the old owner's.
            if (Vacant.Count > 0) slot = Vacant.Pop();
            else
            {
                slot = _slotCount++;
                if (slot >= _live.Length)
                {
                    Array.Resize(ref _live, _live.Length * 2);
                    // Follows _live's new length so the two arrays stay equal.
                    Array.Resize(ref _generations, _live.Length);
                }
                // A fresh slot's generation is at least 1, above the 0 that Generation reports for
                // out-of-range slots.
                _generations[slot]++;
            }
            _live[slot] = enemy;
            SlotOf.Add(enemy.Pointer, slot);
            _liveCount++;
            _liveVersion++;
        }

        internal static void Unregister(EnemyAgent enemy)
        {
            if (enemy == null || !SlotOf.Remove(enemy.Pointer, out var slot)) return;
            // The slot is left null rather than compacted, so other live enemies keep their slots.
            _live[slot] = null!;
            // Bumped here so a pair stored for the dead enemy reads as dead at once.
            _generations[slot]++;
            Vacant.Push(slot);
            _liveCount--;
            _liveVersion++;
        }

        /// <summary>
        /// Releases the enemy's slows and cached limbs but leaves its slot. Gone unregisters it
        /// separately.
        /// </summary>
        internal static void Forget(EnemyAgent enemy)
        {
            // Release any slows on this enemy, restoring the animator's speed while it still exists,
            // then drop its cached limb colliders.
            if (Slows.Count > 0)
            {
                // With the animator gone, 0 stands in for its speed and nothing is written back.
                var anim = enemy.WasCollected ? null : enemy.Anim;
                var live = anim != null && !anim.WasCollected;
                if (Slows.RemoveAll(enemy.Pointer, live ? anim.speed : 0, out var baseSpeed) && live)
                    anim.speed = baseSpeed;
            }
            // An agent whose colliders were never resolved has no entry, so there is nothing to
            // drop.
            if (!LimbKeys.Remove(enemy.Pointer, out var keys)) return;
            foreach (var key in keys) Owners.Remove(key);
        }

        /// <summary>Level entry; the resolved limbs do not survive it.</summary>
        internal static void Clear()
        {
            // Abandon every zone without touching its leases' enemies: those die with the level.
            foreach (var zone in Zones) { zone.Active = false; zone.Leases.Clear(); }
            Zones.Clear();
            _nextZonePass = 0f;
            // Slows are dropped without writing any speed back.
            Slows.Clear();
            Array.Clear(_found, 0, _found.Length);
            Array.Clear(_limbs, 0, _limbs.Length);
            Array.Clear(_live, 0, _live.Length);
            _slotCount = _liveCount = 0;
            _liveVersion++;
            // The next read of Live seeds the population again.
            _seeded = false;
            SlotOf.Clear();
            Vacant.Clear();
            Seen.Clear();
            _foundCount = 0;
            Owners.Clear();
            LimbKeys.Clear();
        }
    }

    /// <summary>
    /// The enemy life hooks shared by the live population and the limb cache: an enemy is
    /// forgotten when it is set up again and registered after setup, and forgotten and
    /// unregistered when it dies, despawns or is destroyed.
    /// </summary>
    internal static class EnemyLifeHooks
    {
        private static bool _on;

        internal static void Ensure()
        {
            if (_on) return;
            // Set before installing, so the hooks go in at most once even if an install throws.
            _on = true;
            // Runs before setup and drops limbs and slows left from the agent's earlier life. Its
            // slot is kept, and Register after setup leaves an already registered enemy as it is.
            GameHooks.EnemySetup.Before(enemy =>
            {
                try { Enemies.Forget(enemy); }
                catch (Exception error) { Plugin.Logger.ErrorOnce("core-forgetting-reused-enemys-limbs-failed", "Forgetting a reused enemy's limbs failed: " + error); }
            });
            // After setup, so a registered enemy is fully set up.
            GameHooks.EnemySetup.After((enemy, _) =>
            {
                try { Enemies.Register(enemy); }
                catch (Exception error) { Plugin.Logger.ErrorOnce("core-registering-spawned-enemy-failed", "Registering a spawned enemy failed: " + error); }
            });
            // Death, despawn and destroy share one handler. Unregister ignores an enemy already
            // removed, so a repeat call does not free its slot twice.
            GameHooks.EnemyDead.Before(enemy => Gone(enemy));
            GameHooks.EnemyDespawned.Before(enemy => Gone(enemy));
            GameHooks.EnemyDestroyed.Before(enemy => Gone(enemy));
        }

        private static void Gone(EnemyAgent enemy)
        {
            // Forget runs first. If it throws, Unregister is skipped for that enemy.
            try { Enemies.Forget(enemy); Enemies.Unregister(enemy); }
            catch (Exception error) { Plugin.Logger.ErrorOnce("core-forgetting-enemy-that-left-level-failed", "Forgetting an enemy that left the level failed: " + error); }
        }
    }
}
