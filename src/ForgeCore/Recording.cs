namespace ForgeCore;

using Agents;
using Enemies;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;

/// <summary>
///   Passes the effects, sounds, models, poses and notes mods show on to every recording observer.
/// </summary>
public static class Recording
{
    /// <summary>True while someone records one.</summary>
    public static bool Watched => All.Any;

    /// <summary>Adds an observer until the returned handle is disposed.</summary>
    public static IDisposable Observe(IShownObserver observer) => All.Add(observer);

    /// <summary>
    ///   Sends a note of what a mod did to the note listeners.
    /// </summary>
    /// <param name="mark">Whether the note is marked.</param>
    public static void Note(string modId, string kind, string payload = "", bool mark = false)
    {
        // Mod and kind are required, so every note can be told apart by its sender.
        if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(kind))
            throw new ArgumentException("A recording note names its mod and its kind.");
        // A null payload is sent as an empty string.
        var note = new RecordingNote(modId, kind, payload ?? "", mark);
        RecordingNotes.Send(in note, Failed);
    }

    /// <summary>
    ///   Tells <paramref name="listener"/> of every note, until the returned handle is disposed.
    /// </summary>
    public static IDisposable ObserveNotes(Action<RecordingNote> listener) => RecordingNotes.Add(listener);

    /// <summary>Tells every observer of an effect.</summary>
    public static void Effect(in ShownEffect effect)
    {
        // The array is read once, so observers added or removed while sending do not shift the
        // loop.
        var observers = All.Items;
        for (var i = 0; i < observers.Length; i++)
        {
            try
            {
                observers[i].Effect(in effect);
            }
            catch (Exception ex)
            {
                // One failing observer is logged and the rest are still told.
                Failed(ex);
            }
        }
    }

    /// <summary>Tells every observer of a sound.</summary>
    public static void Sound(in ShownSound sound)
    {
        var observers = All.Items;
        for (var i = 0; i < observers.Length; i++)
        {
            try
            {
                observers[i].Sound(in sound);
            }
            catch (Exception ex)
            {
                Failed(ex);
            }
        }
    }

    /// <summary>Tells every observer that the sound a <see cref="ShownSound.Loop"/> names has ended.</summary>
    public static void SoundEnded(long loop)
    {
        var observers = All.Items;
        for (var i = 0; i < observers.Length; i++)
        {
            try
            {
                observers[i].SoundEnded(loop);
            }
            catch (Exception ex)
            {
                Failed(ex);
            }
        }
    }

    /// <summary>Tells every observer of a model.</summary>
    public static void Model(in ShownModel model)
    {
        var observers = All.Items;
        for (var i = 0; i < observers.Length; i++)
        {
            try
            {
                observers[i].Model(in model);
            }
            catch (Exception ex)
            {
                Failed(ex);
            }
        }
    }

    /// <summary>Tells every observer of a pose started or ended.</summary>
    public static void Pose(in ShownPose pose)
    {
        var observers = All.Items;
        for (var i = 0; i < observers.Length; i++)
        {
            try
            {
                observers[i].Pose(in pose);
            }
            catch (Exception ex)
            {
                Failed(ex);
            }
        }
    }

    /// <summary>What <paramref name="at"/> is worn on, if it is a player's or an enemy's.</summary>
    /// <remarks>
    ///   The node is left out where <paramref name="at"/> is the agent's own transform.
    /// </remarks>
    public static ShownAnchor Anchor(Transform? at)
    {
        // A destroyed transform gives the default anchor instead of throwing.
        if (at == null || at.WasCollected) return default;

        if (at.GetComponentInParent<PlayerAgent>() is { } player)
            return new(AnchorKind.Player, player, null,
                at.Pointer == player.transform.Pointer ? null : at);

        if (at.GetComponentInParent<EnemyAgent>() is { } enemy)
            return new(AnchorKind.Enemy, null, enemy,
                at.Pointer == enemy.transform.Pointer ? null : at);

        // Parts not under the agent in the hierarchy are matched to a player through its body
        // animator.
        foreach (var candidate in PlayerManager.PlayerAgentsInLevel)
        {
            var body = candidate == null ? null : candidate.AnimatorBody;
            if (body != null && at.IsChildOf(body.transform))
                return new(AnchorKind.Player, candidate, null, at);
        }

        return default;
    }

    private static void Failed(Exception error)
        => Plugin.Logger.ErrorOnce("core-recording-observer-failed", "A recording observer failed: " + error);

    private static readonly Observers<IShownObserver> All = new();
}
