using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>Claims over enemies' body sounds (footsteps, movement): when an enemy's sound player
/// under a claimed root posts one, the claims answer in order, and the first that plays something
/// replaces the game's sound.</summary>
internal static class BodySounds
{
    internal static readonly ClaimBook<BodySoundClaim> Book = new();
    private static string? _disabled;
    private static Dictionary<uint, BodySound>? _kinds;

    internal static BodySoundClaim Claim(string modId, GameObject root, BodySound kinds, Func<BodySound, Vector3, bool> handler, int priority)
    {
        if (root == null) throw new ArgumentNullException(nameof(root));
        var claim = new BodySoundClaim(modId, root, kinds, priority, handler);
        var refused = !AudioKit.ValidIdentity(modId) ? "invalid mod ID"
            : handler == null ? "no handler"
            : kinds == 0 || (kinds & ~(BodySound.Footstep | BodySound.Movement)) != 0 ? "no known body sound kinds"
            : !AudioKit.OnMainThread ? "not on the Unity main thread"
            : NativeObjects.Gone(root) ? "the root is gone"
            : null;
        if (refused == null) Plugin.InstallHooks(HookGroup.Body);
        refused ??= _disabled;
        if (refused != null)
        {
            AudioLog.Report(AudioError.InvalidOptions, (modId ?? "?") + ": body sound claim refused (" + refused + ").");
            return claim;
        }

        claim.Entry = Book.Add(claim, priority, Collect(root));
        return claim;
    }

    /// <summary>The rig under a root: the sound players of the enemies it holds.</summary>
    internal static HashSet<nint> Collect(GameObject root)
    {
        var players = new HashSet<nint>();
        foreach (var enemy in root.GetComponentsInChildren<Enemies.EnemyAgent>(true))
            if (enemy.Sound != null && !enemy.Sound.WasCollected) players.Add(enemy.Sound.Pointer);
        return players;
    }

    /// <summary>The body sound an event is, by its name in the game's event table: footsteps, and
    /// other movement.</summary>
    private static BodySound KindOf(uint eventId)
    {
        if (_kinds == null)
        {
            _kinds = new Dictionary<uint, BodySound>();
            foreach (var property in typeof(AK.EVENTS).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (property.PropertyType != typeof(uint) || property.GetValue(null) is not uint id) continue;
                var name = property.Name.ToUpperInvariant();
                if (name.Contains("FOOTSTEP")) _kinds[id] = BodySound.Footstep;
                else if (name.Contains("MOVE")) _kinds[id] = BodySound.Movement;
            }
        }

        return _kinds.GetValueOrDefault(eventId);
    }

    /// <summary>A sound player posted an event; true when a claim played it instead.</summary>
    internal static bool Posted(nint player, uint eventId, Vector3 position)
    {
        var entries = Book.Entries;
        if (entries.Length == 0) return false;
        var kind = KindOf(eventId);
        if (kind == 0) return false;
        foreach (var entry in entries)
        {
            var claim = entry.Claim;
            if (!entry.Live || (claim.Kinds & kind) == 0 || !entry.Collected.Contains(player)) continue;
            try
            {
                if (claim.Handler(kind, position)) return true;
            }
            catch (Exception e)
            {
                // A failing handler passes the sound on, reported once per claim.
                if (!claim.HandlerFailed) AudioLog.Report(AudioError.CallbackFailed, claim.ModId + ": body sound handler failed: " + e);
                claim.HandlerFailed = true;
            }
        }

        return false;
    }

    internal static void Clear() => Book.Clear();

    /// <summary>The body hooks could not go on: every claim ends and later ones are refused.</summary>
    internal static void Disable(string reason)
    {
        if (_disabled != null) return;
        _disabled = "body sounds are unavailable";
        Book.Clear();
        AudioLog.Report(AudioError.EnvironmentUnavailable, "Body sounds cannot be claimed (" + reason + "); the game's sounds stay.");
    }
}
