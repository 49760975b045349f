using System;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelAPI = GTFO.API.LevelAPI;
using SNet = SNetwork.SNet;
using SNet_Replication = SNetwork.SNet_Replication;

namespace ForgeCore;

/// <summary>
/// Diagnostics for replication packets that name a replicator key no replicator holds. For each
/// such key it writes the first miss, classed by the game's key ranges. It also writes the
/// replicator table at each build and a summary at each level cleanup. It stays off unless its
/// setting is on.
/// </summary>
internal static class ReplicationMisses {
    /// <summary>
    /// Caps how many in-level key assignments a level keeps for its summary, so a long level cannot
    /// grow the list without bound.
    /// </summary>
    const int MaximumAssignmentsWritten = 512;

    /// <summary>
    /// Count of packets per unknown key in the current level; any count past one only suppresses
    /// further lines.
    /// </summary>
    readonly static Dictionary<ushort, int> Misses = new();
    /// <summary>
    /// How often each key was assigned since the last cleanup, so a miss can show whether this
    /// client ever held the key.
    /// </summary>
    readonly static Dictionary<ushort, int> Assigned = new();
    readonly static List<string> InPlay = new();
    static Action<string> _write = _ => {};

    /// <summary>
    /// Does nothing unless the setting is on, so the hooks are patched and the level events
    /// subscribed only when diagnostics are wanted.
    /// </summary>
    internal static void Start (Action<string> write)
    {
        if (!Settings.Bind("EvtaNix.ForgeCore", "Diagnostics", "ReplicationMisses", false,
            "Writes which replicator key each of the game's Bad packet lines named. " +
            "For a multiplayer investigation; leave off otherwise.")
            .Value)
        {
            return;
        }

        _write = write;
        Patches.Ensure("Net.ReplicationMisses", typeof(ReplicationMissHook));
        LevelAPI.OnBuildDone += WriteFingerprint;
        LevelAPI.OnLevelCleanup += Flush;
    }

    /// <summary>
    /// Classes a key by the game's index starts: below the self-managed start is a manager key,
    /// below the dynamic start a self-managed one, the rest dynamic.
    /// </summary>
    static string Range (ushort key)
    {
        if (key < SNet_Replication.DYNAMIC_REPLICATOR_INDEX_START)
        {
            return key < SNet_Replication.SELFMANAGED_REPLICATOR_INDEX_START ? "manager" : "self-managed";
        }

        return "dynamic";
    }

    internal static void Received (Il2CppStructArray<byte> bytes, uint size, ulong sender)
    {
        // The key takes two bytes and the packet type a third, so shorter packets carry nothing to
        // class.
        if (size < 3 || bytes.Length < 3)
        {
            return;
        }

        // The key is little-endian: bytes 0x34, 0x12 give key 0x1234.
        ushort key = (ushort) (bytes[0] | (bytes[1] << 8));
        var slots = SNet_Replication.s_replicatorSlots;
        // A key past the table's end counts as a miss as well as an empty slot; without a table
        // nothing can be judged.
        if (slots is null || key < slots.Length && slots[key] is not null)
        {
            return;
        }

        Misses.TryGetValue(key, out int before);
        Misses[key] = before + 1;
        if (before != 0)
        {
            return; // The first of each key decides; the rest would only make a long log.
        }

        Assigned.TryGetValue(key, out int assignments);
        _write(
            $"replication.miss key={key} range={Range(key)} packet={bytes[2]} " +
            $"size={size} from-master={SNet.Master?.Lookup == sender} " +
            $"assigned-here={assignments} state={GameStateManager.CurrentStateName}");
    }

    internal static void KeyAssigned (SNetwork.IReplicator replicator, ushort key, bool isRecall)
    {
        Assigned.TryGetValue(key, out int count);
        Assigned[key] = count + 1;
        // Only assignments made in the level are listed; those of the build are already covered by
        // the fingerprint.
        if (GameStateManager.CurrentStateName == global::eGameStateName.InLevel &&
            InPlay.Count < MaximumAssignmentsWritten)
        {
            InPlay.Add(key + ":" + replicator.Type + ":" + replicator.name + (isRecall ? ":recall" : ""));
        }
    }

    /// <summary>
    /// Writes the game's replicator table at the build. This covers the number of occupied
    /// slots and an FNV-1a hash over each slot with its type and name. It also covers the
    /// highest slot used so far in each key range.
    /// </summary>
    static void WriteFingerprint ()
    {
        var slots = SNet_Replication.s_replicatorSlots;
        if (slots is null)
        {
            return;
        }

        // FNV-1a offset basis; each occupied slot mixes its index and then its type and name, so a
        // moved replicator changes the hash as well as a renamed one.
        uint hash = 2166136261;
        int held = 0;
        for (int i = 0; i < slots.Length; i++)
        {
            var replicator = slots[i];
            if (replicator is null)
            {
                continue;
            }

            held++;
            hash = Fnv.MixUtf8(Fnv.Mix32(hash, i), replicator.Type + ":" + replicator.name);
        }

        _write(
            $"replication.build-fingerprint slots={held} hash={hash:x8} " +
            $"next-manager={SNet_Replication.s_highestSlotUsed_Manager} " +
            $"next-self-managed={SNet_Replication.s_highestSlotUsed_SelfManaged} " +
            $"next-dynamic={SNet_Replication.s_highestSlotUsed_Dynamic}");
    }

    /// <summary>Writes what the level measured, then resets, so that each level's numbers
    /// stand on their own.</summary>
    static void Flush ()
    {
        var note = new StringBuilder("replication.level-summary misses=");
        foreach (var (key, count) in Misses)
        {
            // Each entry reads key, x, count, as "4097x12,".
            _ = note.Append(key).Append('x').Append(count).Append(',');
        }

        _ = note.Append(" assigned-in-play=").Append(string.Join(",", InPlay));
        _write(note.ToString());
        // Cleared together so that the next level's misses, assignment counts and list start from
        // nothing.
        Misses.Clear();
        Assigned.Clear();
        InPlay.Clear();
    }
}
