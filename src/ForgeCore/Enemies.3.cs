using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using GTFO.API;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeCore;

/// Tracks the live enemies and answers spatial queries about them; also holds the slows put on their animators.
public static class Enemies
{
    private const int InitialCapacity = 256;
    private static Il2CppReferenceArray<Collider> _overlap = new(256);
    private static EnemyAgent[] _found = new EnemyAgent[256];
    private static float[] _distances = new float[256];
    private static readonly HashSet<IntPtr> FoundPointers = new(256);
    private static readonly Dictionary<int, (Collider Collider, EnemyAgent Agent)> Owners = new(256);
    private static readonly List<int> InvalidOwners = new(256);

    /// <summary>
    /// Slots left by unregistered enemies read null until reused, so callers must skip nulls. The
    /// first read seeds the set from enemies already in the scene, after hooking the life events so
    /// later spawns are caught.
    /// </summary>
    public static ReadOnlySpan<EnemyAgent> Live
    {
        get
        {
            EnemyLifeHooks.Ensure();
            if (!_seeded)
            {
                _seeded = true;
                foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAgent>())
                    if (enemy != null && enemy.Alive)
                        Register(enemy);
            }
            // The span covers every slot ever used, live or vacant, not just LiveCount entries.
            return _live.AsSpan(0, _slotCount);
        }
    }

    /// How many enemies are live right now. Maintained as they are registered and forgotten.
    public static int LiveCount => _liveCount;

    /// Climbs by one each time the set of live enemies changes. Keyed caches compare it instead of walking the enemies.
    public static int Version => _liveVersion;

    /// How many times a slot of <see cref="Live" />'s backing array has been filled or emptied.
    /// Keyed caches compare it instead of holding a reference to the enemy.
    public static int Generation(int slot)
    {
        // The unsigned cast folds negative slots into the out-of-range test, so both give 0.
        if ((uint)slot >= (uint)_slotCount) return 0;
        return _generations[slot];
    }

    /// <summary>
    /// The span is over a shared buffer that the next Near, NearVisible or Nearest call overwrites;
    /// copy it to keep it. Each enemy appears once even when several of its colliders are hit.
    /// </summary>
    public static ReadOnlySpan<EnemyAgent> Near(Vector3 position, float radius)
    {
        EnemyLifeHooks.Ensure();
        var found = Physics.OverlapSphereNonAlloc(position, radius, _overlap, LayerManager.MASK_ENEMY_DAMAGABLE, QueryTriggerInteraction.Collide);
        // A full buffer may mean hits were cut off, so the buffer doubles and the query reruns
        // until it comes back with room to spare.
        while (found == _overlap.Length)
        {
            _overlap = new Il2CppReferenceArray<Collider>(checked(_overlap.Length * 2));
            found = Physics.OverlapSphereNonAlloc(position, radius, _overlap, LayerManager.MASK_ENEMY_DAMAGABLE, QueryTriggerInteraction.Collide);
        }
        // Found is at most the overlap length, so this growth covers every collider even if each
        // maps to a different enemy.
        if (_found.Length < found) Array.Resize(ref _found, found);

        var count = 0;
        FoundPointers.Clear();
        for (var i = 0; i < found; i++)
        {
            var collider = _overlap[i];
            if (collider == null) continue;
            var id = collider.GetInstanceID();
            EnemyAgent? enemy;
            if (Owners.TryGetValue(id, out var known)
                && known.Collider == collider
                && known.Agent != null
                && !known.Agent.WasCollected
                && collider.transform.IsChildOf(known.Agent.transform))
            {
                enemy = known.Agent;
            }
            else
            {
                // An id may be reused once Unity destroys the old object, so every hit revalidates the
                // collider recorded for that id and its place under the enemy.
                Owners.Remove(id);
                enemy = collider.GetComponentInParent<IDamageable>()?.GetBaseAgent()?.TryCast<EnemyAgent>();
                if (enemy != null) Owners[id] = (collider, enemy);
            }
            if (enemy == null || !enemy.Alive) continue;
            // Enemies with several hit colliders are kept only at their first hit.
            if (!FoundPointers.Add(enemy.Pointer)) continue;
            _found[count++] = enemy;
        }
        return _found.AsSpan(0, count);
    }

    /// <summary>
    /// Falls back to one unit above the enemy's position when it has no aim target.
    /// </summary>
    public static Vector3 AimPoint(EnemyAgent enemy)
    {
        var aim = enemy.AimTarget;
        return aim != null ? aim.position : enemy.Position + Vec.Up;
    }

    /// <summary>
    /// Shares Near's buffer, so the result replaces any span Near returned earlier.
    /// </summary>
    public static ReadOnlySpan<EnemyAgent> NearVisible(Vector3 position, float radius)
    {
        var inRange = Near(position, radius).Length;
        var count = 0;
        // In place, over the array Near filled.
        for (var i = 0; i < inRange; i++)
        {
            var enemy = _found[i];
            if (Level.HasSight(position, AimPoint(enemy))) _found[count++] = enemy;
        }
        return _found.AsSpan(0, count);
    }

    /// <summary>
    /// Returns up to limit enemies in range, closest first; a limit of 0 gives an empty span.
    /// </summary>
    public static ReadOnlySpan<EnemyAgent> Nearest(Vector3 position, float radius, int limit)
    {
        if (limit < 0) throw new ArgumentOutOfRangeException(nameof(limit));
        var inRange = Near(position, radius).Length;
        var keep = Math.Min(limit, inRange);
        // Insertion into a sorted prefix of `keep` elements, with their distances kept alongside in _distances.
        if (_distances.Length < inRange) Array.Resize(ref _distances, Math.Max(inRange, _distances.Length * 2));
        var kept = 0;
        for (var i = 0; i < inRange; i++)
        {
            var enemy = _found[i];
            var distance = Vec.SqrLength(enemy.Position - position);
            // Once the prefix is full, an enemy no closer than the farthest kept one is dropped;
            // ties keep the earlier hit.
            if (kept == keep && (keep == 0 || distance >= _distances[keep - 1])) continue;
            // While filling, the new enemy starts at the end of the prefix; once full, it replaces
            // the farthest and sifts down.
            var slot = kept < keep ? kept++ : keep - 1;
            while (slot > 0 && _distances[slot - 1] > distance)
            {
                _found[slot] = _found[slot - 1];
                _distances[slot] = _distances[slot - 1];
                slot--;
            }
            _found[slot] = enemy;
            _distances[slot] = distance;
        }
        return _found.AsSpan(0, keep);
    }

    /// The living enemy behind a collider, if any.
    public static EnemyAgent? FromCollider(Collider? collider)
    {
        // Dead enemies read as none, as does a null collider.
        var enemy = collider == null ? null : collider.GetComponentInParent<IDamageable>()?.GetBaseAgent()?.TryCast<EnemyAgent>();
        return enemy != null && enemy.Alive ? enemy : null;
    }

    /// Like the one above, keeping only enemies in the same dimension as the context agent.
    public static EnemyAgent? FromCollider(Collider? collider, Agent context)
    {
        var enemy = FromCollider(collider);
        return enemy != null && enemy.DimensionIndex == context.DimensionIndex ? enemy : null;
    }

    /// Slows an enemy's animator to the lowest factor among the slows it holds, until the lease ends.
    /// The enemy's animator can be destroyed while a caller is still holding its lease.
    public static SlowLease Slow(EnemyAgent agent, float factor, string owner)
    {
        // A lease is always returned; when there is no animator it keeps Id 0 and every later call
        // on it does nothing.
        var lease = new SlowLease(agent, owner);
        var anim = agent == null || agent.WasCollected ? null : agent.Anim;
        if (anim == null || anim.WasCollected) return lease;
        EnemyLifeHooks.Ensure();
        var want = Slows.Add(agent.Pointer, anim.speed, factor, out var id);
        lease.Id = id;
        WriteSpeed(lease, anim, want);
        return lease;
    }

    /// Whether the lease's slow is still in the set.
    internal static bool SlowHeld(SlowLease lease) =>
        lease.Id != 0 && !lease.Enemy.WasCollected && Slows.Has(lease.Enemy.Pointer, lease.Id);

    /// Puts the animator back at the speed the set asks for, if something else changed it.
    internal static void SlowRefresh(SlowLease lease)
    {
        var anim = lease.Enemy.WasCollected ? null : lease.Enemy.Anim;
        if (anim == null || anim.WasCollected || lease.Id == 0) return;
        if (!Slows.Refresh(lease.Enemy.Pointer, lease.Id, anim.speed, out var want)) return;
        // Rewrites only when something else moved the speed more than the tolerance, sparing a
        // redundant write each pass.
        if (Math.Abs(anim.speed - want) > 1e-3f) WriteSpeed(lease, anim, want);
    }

    /// Takes a slow back off: the animator goes to the lowest factor still standing, or back where it was.
    /// Drops all of the enemy's slows when its animator is gone.
    internal static void SlowEnd(SlowLease lease)
    {
        // With the animator gone there is no speed to restore, so the enemy's whole set of slows
        // is dropped at once.
        if (lease.Id == 0 || lease.Enemy.WasCollected) return;
        var anim = lease.Enemy.Anim;
        if (anim == null || anim.WasCollected)
        {
            Slows.RemoveAll(lease.Enemy.Pointer, 0, out _);
            return;
        }
        if (Slows.Remove(lease.Enemy.Pointer, lease.Id, anim.speed, out var to)) anim.speed = to;
    }

    /// Writes a slow's speed and checks it took; `ReadBack` records whether it did.
    private static void WriteSpeed(SlowLease lease, Animator anim, float want)
    {
        anim.speed = want;
        // Some animators reject a speed; ReadBack lets zones count those enemies as mismatches
        // instead of slowed.
        lease.ReadBack = Math.Abs(anim.speed - want) <= 1e-3f;
        if (!lease.ReadBack)
            Plugin.Logger.ErrorOnce("core-set-enemys-animator-speed-but-read", $"{lease.Owner} set an enemy's animator speed to {want} but read {anim.speed} back; that enemy is not slowed.");
    }

    /// Slows every enemy inside a sphere that the given filter admits, for so many seconds.
    public static SlowZoneLease SlowZone(Vector3 centre, float radius, float factor, float seconds, string owner, Func<EnemyAgent, bool>? admit = null)
    {
        // The negated tests also reject NaN. A factor of 0 is allowed and freezes the animator.
        if (!(radius > 0)) throw new ArgumentOutOfRangeException(nameof(radius));
        if (!(seconds > 0)) throw new ArgumentOutOfRangeException(nameof(seconds));
        if (!(factor >= 0)) throw new ArgumentOutOfRangeException(nameof(factor));
        var zone = new SlowZoneLease(centre, radius, factor, Time.time + seconds, owner, admit);
        Zones.Add(zone);
        // The next tick applies the new zone at once.
        _nextZonePass = 0;
        return zone;
    }

    /// <summary>
    /// Runs at most once per ZonePassSeconds (0.1s) unless a new zone resets the timer. Expired
    /// zones end first, walking backwards because ZoneEnd removes from the list.
    /// </summary>
    internal static void TickZones(float now)
    {
        if (Zones.Count == 0 || now < _nextZonePass) return;
        _nextZonePass = now + ZonePassSeconds;
        for (var i = Zones.Count - 1; i >= 0; i--)
            if (now >= Zones[i].Ends) ZoneEnd(Zones[i]);
        foreach (var zone in Zones)
        {
            zone.Pass++;
            foreach (var enemy in Near(zone.Centre, zone.Radius))
            {
                var anim = enemy.Anim;
                if (anim == null || anim.WasCollected) continue;
                var locomotion = enemy.Locomotion;
                // Hibernating enemies are skipped, so any slow they held ends with the pass sweep
                // below.
                if (locomotion != null && locomotion.CurrentStateEnum == ES_StateEnum.Hibernate) continue;
                if (zone.Admit != null && !zone.Admit(enemy)) continue;
                var pointer = enemy.Pointer;
                if (zone.Leases.TryGetValue(pointer, out var held))
                {
                    // A lease that lapsed while the enemy stayed inside is replaced with a fresh
                    // slow.
                    if (held.Lease.Active) held.Lease.Refresh();
                    else held.Lease = Slow(enemy, zone.Factor, zone.Owner);
                }
                else zone.Leases[pointer] = held = new SlowZoneLease.Held { Lease = Slow(enemy, zone.Factor, zone.Owner) };
                // Stamping the pass marks the enemy as still inside; unstamped leases are swept
                // below.
                held.Pass = zone.Pass;
                if (held.Lease.Active && held.Lease.ReadBack) zone.SlowedSet.Add(pointer);
                else if (!held.Lease.ReadBack) zone.Mismatches++;
            }
            // Enemies this pass did not find have left the zone; their slows end.
            ZoneGone.Clear();
            // Keys are gathered first because the dictionary cannot be changed while it is
            // enumerated.
            foreach (var pair in zone.Leases)
                if (pair.Value.Pass != zone.Pass) ZoneGone.Add(pair.Key);
            foreach (var pointer in ZoneGone)
            {
                zone.Leases.Remove(pointer, out var gone);
                gone.Lease.Dispose();
            }
            ZoneGone.Clear();
        }
    }

    internal static void ZoneEnd(SlowZoneLease zone)
    {
        // Guards against ending a zone twice, which would dispose its leases again.
        if (!zone.Active) return;
        zone.Active = false;
        Zones.Remove(zone);
        foreach (var held in zone.Leases.Values) held.Lease.Dispose();
        zone.Leases.Clear();
    }

    /// How alert an enemy is right now.
    public static EnemyAlert Alert(EnemyAgent enemy) => Alert(enemy.Alive, enemy.AI, enemy.Locomotion);

    /// Maps the AI mode to an alert level, settled against the locomotion state.
    public static EnemyAlert Alert(bool alive, EnemyAI? ai, EnemyLocomotion? locomotion)
    {
        if (!alive || ai == null) return EnemyAlert.Off;
        var alert = ai.Mode switch
        {
            AgentMode.Off => EnemyAlert.Off,
            AgentMode.Hibernate => EnemyAlert.Sleeping,
            AgentMode.Agressive => EnemyAlert.Hunting,
            _ => EnemyAlert.Awake
        };
        // Enemies without locomotion settle against state 0.
        return EnemyAlerts.Settle(alert, locomotion != null ? (int)locomotion.CurrentStateEnum : 0);
    }

    /// Tracks the spawn path. Enemies found when the set is first read were already live when this began.
    internal static void Register(EnemyAgent enemy)
    {
        // Already-tracked enemies are ignored, so the seeding pass and the setup hook can both
        // register one.
        if (enemy == null || SlotOf.ContainsKey(enemy.Pointer)) return;
        int slot;
        // A reused slot was already bumped in Unregister, so only fresh slots bump their
        // generation here.
        if (Vacant.Count > 0) slot = Vacant.Pop();
        else
        {
            slot = _slotCount++;
            if (slot >= _live.Length)
            {
                // The generations array grows in step so every slot has a counter.
                Array.Resize(ref _live, _live.Length * 2);
                Array.Resize(ref _generations, _live.Length);
            }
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
        _live[slot] = null;
        _generations[slot]++;
        Vacant.Push(slot);
        _liveCount--;
        _liveVersion++;
    }

    private static readonly Dictionary<IntPtr, int> SlotOf = new(256);
    private static readonly Stack<int> Vacant = new();
    private static EnemyAgent[] _live = new EnemyAgent[256];
    private static int[] _generations = new int[256];
    private static int _slotCount;
    private static int _liveCount;
    private static int _liveVersion;
    private static bool _seeded;

    /// The slows each enemy holds, keyed by its pointer, with the animator speed to restore once the last one ends.
    private static readonly SlowBook<IntPtr> Slows = new();

    private static readonly List<SlowZoneLease> Zones = new();
    private static readonly List<IntPtr> ZoneGone = new();
    private const float ZonePassSeconds = 0.1f;
    private static float _nextZonePass;

    /// Drops an enemy's slows, restoring its animator, and the colliders cached for it.
    /// Runs when an enemy is set up again, dies, despawns or is destroyed.
    internal static void Forget(EnemyAgent enemy)
    {
        // Slows are checked only when some exist. When the animator is gone, the slows are dropped
        // with nothing to restore.
        if (Slows.Count > 0)
        {
            var anim = enemy.WasCollected ? null : enemy.Anim;
            var hasAnimator = anim != null && !anim.WasCollected;
            if (Slows.RemoveAll(enemy.Pointer, hasAnimator ? anim!.speed : 0, out var to) && hasAnimator) anim!.speed = to;
        }
        // Cached owners that are gone or belong to this enemy leave the cache.
        InvalidOwners.Clear();
        // The owners are collected first and removed after, since the dictionary cannot change
        // during enumeration.
        foreach (var pair in Owners)
            if (pair.Value.Agent == null || pair.Value.Collider == null || pair.Value.Agent.Pointer == enemy.Pointer)
                InvalidOwners.Add(pair.Key);
        for (var i = 0; i < InvalidOwners.Count; i++) Owners.Remove(InvalidOwners[i]);
        InvalidOwners.Clear();
    }

    /// <summary>
    /// Resets all tracking. Zones are marked inactive without disposing their leases, since the
    /// slow book is emptied outright. Version still climbs so keyed caches notice.
    /// </summary>
    internal static void Clear()
    {
        foreach (var zone in Zones)
        {
            zone.Active = false;
            zone.Leases.Clear();
        }
        Zones.Clear();
        _nextZonePass = 0;
        Slows.Clear();
        // The buffers are cleared so they hold no references to old enemies.
        Array.Clear(_found, 0, _found.Length);
        Array.Clear(_live, 0, _live.Length);
        _slotCount = _liveCount = 0;
        _liveVersion++;
        _seeded = false;
        SlotOf.Clear();
        Vacant.Clear();
        FoundPointers.Clear();
        Owners.Clear();
        InvalidOwners.Clear();
    }
}

/// Keeps the enemies' index in step with the level through the game's setup, death, despawn and destroy hooks.
internal static class EnemyLifeHooks
{
    private static bool _on;

    /// <summary>
    /// Subscribes only on the first call; later calls return at once.
    /// </summary>
    internal static void Ensure()
    {
        if (_on) return;
        _on = true;
        // A reused enemy drops slows and cached colliders from its previous life before it is
        // registered again.
        GameHooks.EnemySetup.Before(enemy =>
        {
            try { Enemies.Forget(enemy); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("core-forgetting-reused-enemys-limbs-failed", $"Forgetting a reused enemy's limbs failed: {ex}"); }
        });
        GameHooks.EnemySetup.After((enemy, _) =>
        {
            try { Enemies.Register(enemy); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("core-registering-spawned-enemy-failed", $"Registering a spawned enemy failed: {ex}"); }
        });
        GameHooks.EnemyDead.Before(Gone);
        GameHooks.EnemyDespawned.Before(Gone);
        GameHooks.EnemyDestroyed.Before(Gone);
    }

    /// <summary>
    /// Slows and colliders are forgotten before the slot is freed; errors are logged once rather
    /// than thrown into the game's hook.
    /// </summary>
    private static void Gone(EnemyAgent enemy)
    {
        try
        {
            Enemies.Forget(enemy);
            Enemies.Unregister(enemy);
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("core-forgetting-enemy-that-left-level-failed", $"Forgetting an enemy that left the level failed: {ex}"); }
    }
}
