/*
 * Hooks around every enemy damage call and compares health before and after. Each hit heard by a
 * player is merged into one pending hit per player and enemy until late update, and Flush settles
 * it then, or at once on a kill or the 255th hit. The local player's hits settle in place through
 * Combat; remote players get a reliable Settled event. Health changes are also queued and
 * broadcast to clients at most 30 times a second, and a newly synced player gets one reliable
 * batch of every hurt enemy. Open sets up the channel, Watch registers the hooks once, and a world
 * change clears all collected state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Agents;
using UnityEngine;

namespace ForgeCore;

// Hits on enemies across the session. The host settles each player's hits and
// tells that player how they came out. It also tells every client the health of
// the enemies it is hurting.
internal static partial class OwnHits
{
    internal const string Channel = "EvtaNix.ForgeCore.Combat";

    // The host tells every client the health of the enemies it is hurting,
    // at most this many times a second.
    private const float HealthReportsPerSecond = 30f;

    /// <summary>
    /// Every health row on the wire is this many handle bytes, then four bytes of health, then four
    /// bytes of hit counts.
    /// </summary>
    private static readonly int HandleBytes = Unsafe.SizeOf<pAgent>();

    private static NetEvent<Settled> _send;

    private static NetBytes _health;

    private static NetBytes _healthAll;

    private static NetChannel _channel;

    /// <summary>
    /// Set once by Watch so the hooks are registered only once; HealthTold ignores reports until it
    /// is set.
    /// </summary>
    private static bool _watching;

    private static bool _silentLogged;

    /// <summary>
    /// One counter shared by health reports and settled hits; as a ushort it wraps after 65535.
    /// </summary>
    private static ushort _stamp;

    /// <summary>
    /// Unscaled time before which Flush holds health reports back; zero lets the next Flush report
    /// at once.
    /// </summary>
    private static float _nextReport;

    /// <summary>
    /// Enemies whose health changed since the last report, one row each, matched by damage-base
    /// pointer.
    /// </summary>
    private static readonly List<Told> Changed = new(32);

    /// <summary>
    /// Per damage-base pointer, four byte counters packed into a uint, one for each player slot;
    /// the whole word goes out as the hit-count bytes of each health row.
    /// </summary>
    private static readonly Dictionary<nint, uint> Counts = new(64);

    // Per enemy, one byte of hit count for each of the first `CountedSlots`
    // player slots; a slot out of range counts nothing and returns 0.
    private const int CountedSlots = 4;

    /// <summary>
    /// Slot s owns bits 8s to 8s+7. For slot 2, word 0x00030000 reads 3; adding writes 0x00040000
    /// and returns 4. A counter at 255 wraps to 0.
    /// </summary>
    private static byte Counted(nint receiver, int slot, bool add)
    {
        if (slot < 0 || slot >= CountedSlots) return 0;
        Counts.TryGetValue(receiver, out var word);
        var at = slot * 8;
        var count = (byte)(word >> at);
        if (!add) return count;
        count = (byte)(count + 1);
        Counts[receiver] = (word & ~(0xFFu << at)) | ((uint)count << at);
        return count;
    }

    /// <summary>
    /// Hits gathered this frame, one for each pair of hearer and enemy; Flush settles and clears
    /// them.
    /// </summary>
    private static readonly List<Pending> Waiting = new(8);

    // The slot of whoever dealt it, resolved once per distinct source per
    // frame.
    private static readonly Dictionary<nint, (ulong To, int Slot)> Hearers = new(4);

    /// <summary>
    /// Starts at -1 so the first Hearer call always clears the cache.
    /// </summary>
    private static int _hearersFrame = -1;

    /// <summary>
    /// Health is reported only by the host, only while the message is open and at least one peer is
    /// on the channel.
    /// </summary>
    private static bool Reporting => _health != null && Session.IsHost && _channel.AnyPeer;

    internal static bool HostAnswers => _channel != null && _channel.HostPeer != 0;

    internal static float Health(Dam_EnemyDamageBase receiver)
    {
        return receiver.Health;
    }

    internal static uint TypeOf(Dam_EnemyDamageBase receiver)
    {
        var data = receiver.Owner?.EnemyData;
        return data == null ? 0 : data.persistentID;
    }

    /// <summary>
    /// Returns false and leaves the handle default when the damage base has no owning enemy.
    /// </summary>
    internal static bool Handle(Dam_EnemyDamageBase receiver, out pAgent handle)
    {
        handle = default;
        var enemy = receiver.Owner;
        if (enemy == null) return false;
        handle.Set(enemy);
        return true;
    }

    // The enemy's key: the handle's bytes, zero-padded into a long, or an FNV
    // hash of them when they do not fit.
    internal static long Key(pAgent handle)
    {
        var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref handle, 1));
        // Handles longer than eight bytes are hashed, so two such handles can share a key.
        if (bytes.Length > 8) return (long)Fnv.Hash64(bytes);
        var key = 0L;
        // A shorter handle fills the first bytes of the long; the rest stay zero.
        bytes.CopyTo(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref key, 1)));
        return key;
    }

    internal static void Open()
    {
        try
        {
            _channel = Net.Open(Channel);
            _send = _channel.Event<Settled>("own-hit", Receive, NetDelivery.Reliable);
            // Both health messages decode through HealthTold: the unreliable one carries the
            // throttled broadcasts, and the reliable one carries the catch-up batch for a newly
            // synced player.
            _health = _channel.Bytes("health", 2, HealthTold);
            _healthAll = _channel.Bytes("health-all", 2, HealthTold, NetDelivery.Reliable);
            _channel.PeerSynced += player =>
            {
                // A newly synced player hears the health of every enemy
                // already hurt.
                if (Session.IsHost) { Watch(); ReportAll(player); }
            };
            _channel.PeerSilent += HostSilent;
            // A refusal counts as silence, so either one can trigger the single host-silent log.
            _channel.Refused += (player, _) => HostSilent(player);
        }
        catch (Exception e)
        {
            // Without the channel no hit is sent or waited on, and the loss is
            // reported instead of thrown.
            _send = null;
            _healthAll = null;
            _health = null;
            Plugin.Logger.Error("core-own-hits-off",
                "Hits of clients are not reported to them (Combat.OwnHitSettled hears only the host's own) and no enemy health is told: ForgeCore's combat channel could not open: " + e);
        }
    }

    internal static void Watch()
    {
        if (_watching) return;
        _watching = true;
        // Before captures health ahead of the damage call, and After receives that tuple to
        // measure the change.
        GameHooks.EnemyDamageReceived.Around(Before, After);
        GameHooks.EnemyHitSent.Before(Sent);
        GameHooks.EnemyDead.Before(Gone);
        GameHooks.EnemyDespawned.Before(Gone);
        Net.WorldChanged += _ =>
        {
            // Every row, count, pending hit and cached hearer is dropped, so nothing from the
            // previous world carries over.
            Changed.Clear(); Counts.Clear(); Waiting.Clear(); Hearers.Clear(); _nextReport = 0;
            Combat.ClearPredictions();
        };
        Frame.OnLateUpdate("EvtaNix.ForgeCore", Flush);
    }

    /// <summary>
    /// Pending hits reaching this point are settled as not killed, because kills are settled in
    /// After as they happen.
    /// </summary>
    private static void Flush()
    {
        for (var i = 0; i < Waiting.Count; i++)
        {
            var hit = Waiting[i];
            Settle(hit, false, 0);
        }

        Waiting.Clear();
        Combat.ExpirePredictions();
        if (Changed.Count == 0 || Frame.UnscaledTime < _nextReport) return;
        // At 30 reports a second the gap is about 0.033 seconds of unscaled time.
        _nextReport = Frame.UnscaledTime + 1f / HealthReportsPerSecond;
        if (Reporting) Report(_health, 0, Changed);
        // Changed is cleared even when nobody is reporting, so it cannot grow without bound.
        Changed.Clear();
    }

    // Chunked so each message stays within 1024 bytes.
    private static void Report(NetBytes message, ulong to, List<Told> rows)
    {
        // Rows per chunk after the 2-byte stamp. With a 12-byte handle this would be 1022 / 20 =
        // 51 rows, so a chunk of 2 + 51 * 20 = 1022 bytes.
        var per = (1024 - 2) / (HandleBytes + 4 + 4);
        for (var at = 0; at < rows.Count; at += per)
        {
            var count = Math.Min(per, rows.Count - at);
            var data = new byte[2 + count * (HandleBytes + 4 + 4)];
            // Each chunk gets its own stamp from the shared counter.
            _stamp++;
            MemoryMarshal.Write(data, in _stamp);
            for (var i = 0; i < count; i++)
            {
                // Every row carries the enemy's hit counts alongside its health.
                var row = rows[at + i];
                var offset = 2 + i * (HandleBytes + 4 + 4);
                MemoryMarshal.Write(data.AsSpan(offset), in row.Enemy);
                MemoryMarshal.Write(data.AsSpan(offset + HandleBytes), in row.Health);
                // An enemy with no recorded hits sends a zero word, meaning zero for every slot.
                Counts.TryGetValue(row.Receiver, out var n);
                MemoryMarshal.Write(data.AsSpan(offset + HandleBytes + 4), in n);
            }

            // A target of zero means broadcast to everyone; any other value is the single player's
            // lookup.
            if (to == 0) message.Broadcast(data);
            else message.To(to, data);
        }
    }

    // Every live enemy the host has hurt, each one once.
    private static void ReportAll(ulong player)
    {
        if (_healthAll == null) return;
        try
        {
            var rows = new List<Told>();
            foreach (var enemy in Enemies.Live)
            {
                var damage = enemy == null ? null : enemy.Damage;
                if (damage == null) continue;
                var health = Health(damage);
                // Dead and full-health enemies are skipped, so only enemies that are hurt but
                // alive are sent.
                if (health <= 0f || health >= damage.HealthMax) continue;
                var told = new Told { Receiver = damage.Pointer, Health = health };
                told.Enemy.Set(enemy);
                rows.Add(told);
            }

            Report(_healthAll, player, rows);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("core-enemy-health-report-failed",
                "Telling player " + player + " the health of the enemies already hurt failed; that player's bars and kill predictions start from full health for them: " + e);
        }
    }

    private static void HealthTold(ulong sender, byte[] body)
    {
        // Only the host may send health; other senders are dropped and noted once for each reason.
        if (!_channel.FromHost(sender)) { if (Net.FirstDrop(Channel, "net-not-host")) Net.NoteDrop(Channel, "net-not-host", "enemy health from player " + sender + ", who is not the host"); return; }
        var bytes = HandleBytes + 4 + 4;
        // The length must be the 2-byte stamp plus a whole number of rows.
        if (body.Length < 2 || (body.Length - 2) % bytes != 0) { if (Net.FirstDrop(Channel, "net-body-malformed")) Net.NoteDrop(Channel, "net-body-malformed", "enemy health of " + body.Length + " bytes"); return; }
        if (!_watching) return;
        var stamp = MemoryMarshal.Read<ushort>(body);
        var localAgent = Players.Local;
        var localSlot = localAgent == null ? -1 : localAgent.PlayerSlotIndex;
        // Offset of the local slot's count byte within a row; for slot 1 that is HandleBytes + 5.
        // A missing player or slot 4 and above passes a count of 0.
        var me = localSlot >= 0 && localSlot < CountedSlots ? HandleBytes + 4 + localSlot : -1;
        for (var offset = 2; offset < body.Length; offset += bytes)
        {
            var enemy = MemoryMarshal.Read<pAgent>(body.AsSpan(offset));
            var health = MemoryMarshal.Read<float>(body.AsSpan(offset + HandleBytes));
            Combat.EnemyHealthTold(Key(enemy), health, stamp, me < 0 ? (byte)0 : body[offset + me]);
        }
    }

    /// <summary>
    /// Enemy type is passed as 0 unless the hit killed the enemy.
    /// </summary>
    private static void Settle(Pending hit, bool killed, uint type)
    {
        // A target of zero is the local player, settled in place with the hit position.
        if (hit.To == 0)
        {
            var local = new OwnHit(hit.Receiver, hit.Damage, hit.Health,
                hit.HealthMax, killed, type, 0, 0, 0, false, 0);
            Combat.SettleHere(in local, Key(hit.Enemy), hit.At);
            return;
        }
        // Each settled hit takes a fresh stamp from the same counter as the health reports.
        _send.To(hit.To, new Settled
        {
            Damage = hit.Damage,
            Health = hit.Health,
            HealthMax = hit.HealthMax,
            EnemyType = type,
            Enemy = hit.Enemy,
            Killed = killed ? (byte)1 : (byte)0,
            Hits = hit.Hits,
            Stamp = ++_stamp,
            Count = hit.Count,
        });
    }

    // On a client that hears settled hits, the local player's own hit is
    // predicted until the host settles it.
    private static void Sent((Dam_EnemyDamageBase Receiver, Agents.Agent Source, Vector3 Position, float Amount) call)
    {
        // Only non-host clients that listen for settled hits predict, and only for hits whose
        // source is the local player.
        if (call.Source == null || Session.IsHost || !Combat.OwnHitHeard) return;
        try
        {
            var local = Players.Local;
            if (local != null && local.Pointer == call.Source.Pointer)
                Combat.Predict(call.Receiver, call.Position, call.Amount);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("core-own-hit-prediction-failed",
                "Predicting the local player's hit failed; it shows when the host settles it: " + e);
        }
    }

    private static void Gone(global::Enemies.EnemyAgent enemy)
    {
        try
        {
            pAgent handle = default;
            handle.Set(enemy);
            Combat.ForgetEnemy(Key(handle));
            // Hit counts are dropped for an enemy that died or despawned, so a reused pointer
            // starts at zero.
            if (Counts.Count > 0 && enemy.Damage is { } died) Counts.Remove(died.Pointer);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("core-own-hit-prediction-failed",
                "Forgetting an enemy's reported health failed: " + e);
        }
    }

    /// <summary>
    /// A default tuple has health 0, which makes After return at once; that happens when the
    /// receiver is not an enemy damage base or when nobody hears the hit and health is not being
    /// reported.
    /// </summary>
    private static System.ValueTuple<float, ulong, bool, int> Before(EnemyDamageCall call)
    {
        if (!NativeObjects.Is<Dam_EnemyDamageBase>(call.Receiver)) return default;
        var heard = Hearer(call.Source, out var to, out var slot);
        if (!heard && !Reporting) return default;
        return (Health(call.Receiver), to, heard, slot);
    }

    private static bool Hearer(Agents.Agent source, out ulong to, out int slot)
    {
        to = 0;
        slot = -1;
        if (source == null || !NativeObjects.Is<Player.PlayerAgent>(source)) return false;
        // The cache holds for a single frame, so a player's lookup and slot are read at most once
        // per frame.
        if (_hearersFrame != Frame.Count) { Hearers.Clear(); _hearersFrame = Frame.Count; }
        if (!Hearers.TryGetValue(source.Pointer, out var who))
        {
            var player = source.TryCast<Player.PlayerAgent>()?.Owner;
            if (player == null) return false;
            Hearers[source.Pointer] = who = (player.Lookup, player.PlayerSlotIndex());
        }

        slot = who.Slot;
        // The local player maps to target 0.
        to = who.To == Session.LocalLookup ? 0 : who.To;
        // A remote hearer needs this machine to be host with the event open; the local player
        // needs Combat.OwnHitHeard.
        return to != 0 ? _send != null && Session.IsHost : Combat.OwnHitHeard;
    }

    private static void After(EnemyDamageCall call, (float Health, ulong To, bool Heard, int Slot) before, bool ran)
    {
        // Also skips receivers already at zero health before the call.
        if (before.Health <= 0f) return;
        var receiver = call.Receiver;
        var health = Math.Max(0f, Health(receiver));
        if (health != before.Health && Reporting) Note(receiver, health);
        if (!before.Heard) return;
        // Healing or no change counts as zero damage.
        var amount = Math.Max(0f, before.Health - health);
        var at = -1;
        for (var i = 0; i < Waiting.Count; i++)
            if (Waiting[i].To == before.To && Waiting[i].Receiver.Pointer == receiver.Pointer)
            {
                at = i;
                break;
            }

        var hit = at >= 0 ? Waiting[at] : new Pending { To = before.To, Receiver = receiver, Damage = 0, Health = health, HealthMax = receiver.HealthMax };
        // The handle is filled only for a new entry; a merged entry keeps the one it already has.
        if (at < 0) Handle(receiver, out hit.Enemy);
        hit.Damage += amount;
        hit.Health = health;
        hit.Hits++;
        // Slot counts are kept only for remote hearers, whose settled event carries the count.
        if (before.To != 0) hit.Count = Counted(receiver.Pointer, before.Slot, true);
        hit.At = call.Position;
        // The hit stays pending while the enemy lives and fewer than 255 hits are merged, the most
        // a Hits byte can hold; a kill or the 255th hit settles at once.
        if (health > 0f && hit.Hits < 255)
        {
            if (at >= 0) Waiting[at] = hit;
            else Waiting.Add(hit);
            return;
        }
        if (at >= 0) Waiting.RemoveAt(at);
        Settle(hit, health <= 0f, health <= 0f ? TypeOf(receiver) : 0);
    }

    // Queues an enemy's new health for the next report. An enemy already queued keeps its one row,
    // which takes the latest health.
    private static void Note(Dam_EnemyDamageBase receiver, float health)
    {
        // Linear search; the list holds at most one row for each enemy hurt since the last report.
        for (var i = 0; i < Changed.Count; i++)
            if (Changed[i].Receiver == receiver.Pointer)
            {
                var row = Changed[i];
                row.Health = health;
                Changed[i] = row;
                return;
            }

        var told = new Told { Receiver = receiver.Pointer, Health = health };
        // An enemy with no owner gets no row, since it has no handle to send.
        if (!Handle(receiver, out told.Enemy)) return;
        Changed.Add(told);
    }

    private static void Receive(ulong sender, Settled message)
    {
        if (!_channel.FromHost(sender)) { if (Net.FirstDrop(Channel, "net-not-host")) Net.NoteDrop(Channel, "net-not-host", "a settled hit from player " + sender + ", who is not the host"); return; }

        // The damage base is null when the handle no longer resolves; the hit is still settled
        // under its key.
        var enemy = message.Enemy.TryGet(out var handle)
            ? handle.TryCast<global::Enemies.EnemyAgent>()?.Damage : null;
        var settled = new OwnHit(enemy, message.Damage, message.Health,
            message.HealthMax, message.Killed != 0, message.EnemyType, 0, 0, 0, false, 0);
        Combat.Settle(in settled, Key(message.Enemy), message.Hits, message.Stamp, message.Count);
    }

    // One note per run, when the host answers no settled hits: without it
    // nothing fails, but every Combat.OwnHitSettled subscriber is silent for
    // the whole run.
    private static void HostSilent(ulong player)
    {
        // Logs once, only on a listening client, and only when the silent or refusing player is
        // the master.
        if (_silentLogged || !Combat.OwnHitHeard || Session.IsHost || player != GameEvents.Master)
            return;

        _silentLogged = true;
        Plugin.Logger.Error("core-own-hits-host-silent",
            "The host (player " + player + ") runs no ForgeCore that reports settled hits: this player's hits and kills on enemies are not heard here (Combat.OwnHitSettled stays silent and Combat.OwnHitPredicted is never confirmed; skins count no kills).");
    }

    private struct Told
    {
        public nint Receiver;
        public pAgent Enemy;
        public float Health;
    }

    // Sent by the host to the player whose hit it settled.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Settled
    {
        public float Damage;
        public float Health;
        public float HealthMax;
        public uint EnemyType;
        public pAgent Enemy;
        /// <summary>
        /// 1 when the hit killed the enemy, 0 otherwise.
        /// </summary>
        public byte Killed;
        public byte Hits;
        /// <summary>
        /// Lets the receiver order settled hits against health reports, which share the same
        /// counter.
        /// </summary>
        public ushort Stamp;
        public byte Count;
    }

    /// <summary>
    /// Damage is summed across merged hits, while Health and At take the latest hit's values.
    /// </summary>
    private struct Pending
    {
        public ulong To; public Dam_EnemyDamageBase Receiver; public pAgent Enemy;
        public float Damage, Health, HealthMax; public byte Hits, Count; public Vector3 At;
    }
}
