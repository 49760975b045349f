using GTFO.API;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace ForgeCore {
    /// <summary>A client shows what the session asks of it.</summary>
    public static class Recording {
        /// <summary>
        /// Observers are always called in a try/catch, so one throwing listener never stops the
        /// others or the caller.
        /// </summary>
        static readonly Observers<IShownObserver> All = new();
        /// <summary>
        /// Keyed by the int name from RecordingNames.Of, not by the key string. A second Track for
        /// the same name replaces the body.
        /// </summary>
        static readonly Dictionary<int, GameObject> TrackedBodies = new();
        /// <summary>
        /// Kept in registration order, so an earlier provider wins in Find and Apply.
        /// </summary>
        static readonly List<(string, IRecordingProvider)> Providers = new();

        internal static bool Watched => All.Any;
        /// <summary>
        /// Watch what this client shows. Bodies tracked already are handed to the listener's
        /// <see cref="IShownObserver.Tracked"/> at once; later ones arrive there as they are tracked.
        /// A throwing listener is isolated.
        /// </summary>
        public static IDisposable Observe(IShownObserver observer) {
            // The observer is added before the replay. The subscription stands even if every
            // replayed Tracked call throws.
            var subscription = All.Add(observer);
            foreach (var (name, body) in TrackedBodies) {
                try { observer.Tracked(name, body); } catch (Exception error) { Failed(error); }
            }
            return subscription;
        }
        /// <summary>
        /// Mark a game object known by <paramref name="key"/> as the body of shown state, until the
        /// subscription is disposed.
        /// </summary>
        public static IDisposable Track(string key, GameObject body) {
            if (string.IsNullOrEmpty(key) || body == null) {
                throw new ArgumentException("A tracked object has a key and a body.");
            }
            var name = RecordingNames.Of(key);
            // A re-track under the same name silently replaces the previous body rather than
            // failing.
            TrackedBodies[name] = body;
            TellTracked(name, body);
            return new Subscription(() => {
                // Removes only while the entry still holds this body, so disposing an older
                // subscription after a re-track leaves the newer body in place.
                if (TrackedBodies.TryGetValue(name, out var current) && current == body) TrackedBodies.Remove(name);
            });
        }
        /// <summary>Report a tracked object's state to every observer.</summary>
        public static void State(string key, string value) {
            // Without observers there is nothing to tell. An empty key is ignored here, where
            // Track would throw.
            if (!All.Any || string.IsNullOrEmpty(key)) return;
            var name = RecordingNames.Of(key);
            var observers = All.Items;
            foreach (var observer in observers) {
                try { observer.StateChanged(name, value); } catch (Exception error) { Failed(error); }
            }
        }
        /// <summary>
        /// Let <paramref name="provider"/> answer <see cref="Find"/>, <see cref="Apply"/> and
        /// <see cref="Placed"/> for keys that begin with <paramref name="prefix"/>.
        /// Empty prefixes and null providers are rejected.
        /// </summary>
        public static IDisposable Provide(string prefix, IRecordingProvider provider) {
            if (string.IsNullOrEmpty(prefix) || provider == null) {
                throw new ArgumentException("A recording provider has a prefix and a provider.");
            }
            // Tuples compare by value. If the same prefix and provider are registered twice, each
            // disposal removes the earliest equal entry.
            var entry = (prefix, provider);
            Providers.Add(entry);
            return new Subscription(() => {
                Providers.Remove(entry);
            });
        }
        /// <summary>
        /// The game object a key names: a tracked body, else the first provider whose prefix leads and
        /// which returns a live object. A throwing provider is skipped. Null when nothing answers.
        /// </summary>
        public static GameObject Find(string key) {
            if (string.IsNullOrEmpty(key)) return null;
            // A tracked body is preferred over any provider. A collected one falls through to the
            // providers rather than being returned.
            if (TrackedBodies.TryGetValue(RecordingNames.Of(key), out var tracked) &&
                tracked != null && !tracked.WasCollected) return tracked;
            foreach (var (prefix, provider) in Providers) {
                // Ordinal and case-sensitive: a prefix "Door" does not lead the key "door.3".
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                try {
                    var found = provider.Find(key);
                    // "is not null" is a plain reference test, so WasCollected alone decides
                    // whether the wrapper is still live.
                    if (found is not null && !found.WasCollected) return found;
                } catch (Exception error) { Failed(error); }
            }
            return null;
        }
        /// <summary>
        /// Reproduce a recorded change to a key: providers whose prefix leads are asked in turn until
        /// one claims it. False when none does.
        /// </summary>
        public static bool Apply(string key, string value) {
            if (string.IsNullOrEmpty(key)) return false;
            foreach (var (prefix, provider) in Providers) {
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // A provider that returns false or throws passes the key on to the next matching
                // one.
                try { if (provider.Apply(key, value)) return true; } catch (Exception error) { Failed(error); }
            }
            return false;
        }
        /// <summary>
        /// Tell every provider whose prefix leads that its body at a key is reproduced and shown.
        /// A throwing provider is isolated; the others still hear of the placement.
        /// </summary>
        public static void Placed(string key) {
            if (string.IsNullOrEmpty(key)) return;
            // Unlike Apply, every matching provider is told, not just the first that claims it.
            foreach (var (prefix, provider) in Providers) {
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                try { provider.Placed(key); } catch (Exception error) { Failed(error); }
            }
        }
        // Listeners are isolated from one another.
        static void TellTracked(int name, GameObject body) {
            var observers = All.Items;
            foreach (var observer in observers) {
                try { observer.Tracked(name, body); } catch (Exception error) { Failed(error); }
            }
        }
        /// <summary>
        /// Put a fact in the recording. Any mod: say where it came from and what happened, then whatever
        /// you want to find the moment by. Set <paramref name="mark"/> for what stands out.
        /// </summary>
        public static void Note(string modId, string kind, string payload = "", bool mark = false) {
            if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(kind)) {
                throw new ArgumentException("A recording note names its mod and its kind.");
            }
            // A null payload is stored as an empty string, so listeners never see null.
            var note = new RecordingNote(modId, kind, payload ?? "", mark);
            RecordingNotes.Send(in note, Failed);
        }
        /// <summary>Hear the notes put in the recording.</summary>
        public static IDisposable ObserveNotes(Action<RecordingNote> listener) =>
            RecordingNotes.Add(listener);
        internal static void Effect(in ShownEffect effect) {
            var observers = All.Items;
            foreach (var observer in observers) {
                try { observer.Effect(in effect); } catch (Exception error) { Failed(error); }
            }
        }
        internal static void Sound(in ShownSound sound) {
            var observers = All.Items;
            foreach (var observer in observers) {
                try { observer.Sound(in sound); } catch (Exception error) { Failed(error); }
            }
        }
        internal static void SoundEnded(long loop) {
            var observers = All.Items;
            foreach (var observer in observers) {
                try { observer.SoundEnded(loop); } catch (Exception error) { Failed(error); }
            }
        }
        internal static void Model(in ShownModel model) {
            var observers = All.Items;
            foreach (var observer in observers) {
                try { observer.Model(in model); } catch (Exception error) { Failed(error); }
            }
        }
        internal static void Pose(in ShownPose pose) {
            var observers = All.Items;
            foreach (var observer in observers) {
                try { observer.Pose(in pose); } catch (Exception error) { Failed(error); }
            }
        }
        /// <summary>The object an attachment element follows, named in the language playback reproduces.</summary>
        public static ShownAnchor Anchor(Transform at) {
            // The default anchor stands for "nothing to follow".
            if (at == null || at.WasCollected) return default;
            var player = at.GetComponentInParent<Player.PlayerAgent>();
            // The element is null when the transform is the agent's own root. It is the child only
            // for a part below it. Pointers are compared so that two wrappers of one native object
            // count as the same.
            if (player != null) return new ShownAnchor(AnchorKind.Player, player, null, at.Pointer == player.transform.Pointer ? null : at);
            // Reached only when no player is a parent, so a player takes precedence over an enemy.
            var enemy = at.GetComponentInParent<global::Enemies.EnemyAgent>();
            if (enemy != null) return new ShownAnchor(AnchorKind.Enemy, null, enemy, at.Pointer == enemy.transform.Pointer ? null : at);
            // Parts of a player's body rig that sit outside the agent's own hierarchy.
            foreach (var agent in Player.PlayerManager.PlayerAgentsInLevel) {
                var animator = agent == null ? null : agent.AnimatorBody;
                if (animator != null && at.IsChildOf(animator.transform)) return new ShownAnchor(AnchorKind.Player, agent, null, at);
            }
            return default;
        }
        static void Failed(Exception error) =>
            Plugin.Logger.ErrorOnce("core-recording-observer-failed", $"A recording observer failed: {error}");
    }
    /// <summary>Which numbers the game misses, and what each number meant when it was told.</summary>
    static class ReplicationMisses {
        const int MaximumAssignmentsWritten = 512;

        static readonly Dictionary<ushort, int> Misses = new();
        static readonly Dictionary<ushort, int> Assigned = new();
        static readonly List<string> InPlay = new();
        static Action<string> _write = _ => { };

        internal static void Start(Action<string> write) {
            // Off by default. When off, _write stays a no-op, no patch is applied and no level
            // events are hooked.
            if (!Settings.Bind("EvtaNix.ForgeCore", "Diagnostics", "ReplicationMisses", false,
                "Writes which replicator key each of the game's Bad packet lines named. For a " +
                "multiplayer investigation; leave off otherwise.").Value) return;
            _write = write;
            Patches.Ensure("Net.ReplicationMisses", typeof(ReplicationMissHook));
            LevelAPI.OnBuildDone += WriteFingerprint;
            LevelAPI.OnLevelCleanup += Flush;
        }

        /// <summary>
        /// Keys below the self-managed start are manager keys, keys below the dynamic start are
        /// self-managed, and the rest are dynamic.
        /// </summary>
        static string Range(ushort key) => key switch {
            < SNetwork.SNet_Replication.SELFMANAGED_REPLICATOR_INDEX_START => "manager",
            < SNetwork.SNet_Replication.DYNAMIC_REPLICATOR_INDEX_START => "self-managed",
            _ => "dynamic",
        };

        internal static void Received(Il2CppStructArray<byte> bytes, uint size, ulong sender) {
            // Fewer than three bytes hold no key and packet byte.
            if (size < 3 || bytes.Length < 3) return;
            // Little-endian key from the first two bytes. For example, bytes 0x34 0x12 give key
            // 0x1234 = 4660.
            var key = (ushort)(bytes[0] | (bytes[1] << 8));
            var slots = SNetwork.SNet_Replication.s_replicatorSlots;
            // A miss is a key past the slot table or one whose slot is empty. Nothing is recorded
            // until the table exists.
            if (slots == null || key < slots.Length && slots[key] != null) return;
            Misses.TryGetValue(key, out var seen);
            Misses[key] = seen + 1;
            // Only the first miss of a key per level is written. Later ones are only counted for
            // the summary.
            if (seen != 0) return;
            // How often this client assigned the key since the last cleanup, or 0 if never.
            _ = Assigned.TryGetValue(key, out var here);
            _write("replication.miss key=" + key + " range=" + Range(key) +
                " packet=" + bytes[2] + " size=" + size +
                " from-master=" + (SNetwork.SNet.Master?.Lookup == sender) +
                " assigned-here=" + here + " state=" + GameStateManager.CurrentStateName);
        }

        internal static void KeyAssigned(SNetwork.IReplicator replicator, ushort key, bool isRecall) {
            _ = Assigned.TryGetValue(key, out var count);
            Assigned[key] = count + 1;
            // Only assignments made in play are listed, capped at 512 so the summary line stays
            // bounded. The counts are kept for every state.
            if (GameStateManager.CurrentStateName == eGameStateName.InLevel && InPlay.Count < MaximumAssignmentsWritten) {
                InPlay.Add(key + ":" + replicator.Type + ":" + replicator.name + (isRecall ? ":recall" : ""));
            }
        }

        static void WriteFingerprint() {
            var slots = SNetwork.SNet_Replication.s_replicatorSlots;
            if (slots == null) return;
            // FNV-1a over each occupied slot's index, type and name.
            uint hash = Fnv.Offset32;
            int placed = 0;
            for (var index = 0; index < slots.Length; index++) {
                var replicator = slots[index];
                if (replicator == null) continue;
                placed++;
                hash = Fnv.MixUtf8(Fnv.Mix32(hash, index), replicator.Type + ":" + replicator.name);
            }
            _write("replication.build-fingerprint slots=" + placed + " hash=" + hash.ToString("x8") +
                " next-manager=" + SNetwork.SNet_Replication.s_highestSlotUsed_Manager +
                " next-self-managed=" + SNetwork.SNet_Replication.s_highestSlotUsed_SelfManaged +
                " next-dynamic=" + SNetwork.SNet_Replication.s_highestSlotUsed_Dynamic);
        }

        static void Flush() {
            var report = new System.Text.StringBuilder("replication.level-summary misses=");
            // Each entry reads key x count with a trailing comma. For example, key 70 missed 3
            // times gives "70x3,".
            foreach (var (key, count) in Misses) report.Append(key).Append('x').Append(count).Append(',');
            report.Append(" assigned-in-play=").Append(string.Join(",", InPlay));
            _write(report.ToString());
            // All three are cleared after writing, so every figure is per level.
            Misses.Clear();
            Assigned.Clear();
            InPlay.Clear();
        }
    }

    static class ReplicationMissHook {
        /// <summary>
        /// A prefix, so it sees each packet before the game handles it. Last priority puts it after
        /// other prefixes.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(SNetwork.SNet_Replication), nameof(SNetwork.SNet_Replication.RecieveBytes)), HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        static void Received(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> bytes, uint size, ulong messagerID) =>
            ReplicationMisses.Received(bytes, size, messagerID);

        /// <summary>
        /// A postfix, so it runs once the key has been assigned.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(SNetwork.SNet_Replication), nameof(SNetwork.SNet_Replication.AssignReplicatorKey)), HarmonyLib.HarmonyPostfix]
        static void Assigned(SNetwork.IReplicator replicator, ushort key, bool isRecall) => ReplicationMisses.KeyAssigned(replicator, key, isRecall);
    }
}
