using System;

namespace ForgeCore;

/// <summary>A note a mod makes for a recording.</summary>
/// <param name="ModId">Who noted it, which gives the payload a meaning.</param>
/// <param name="Kind">Which of the mod's actions it is, for the mod's own dispatching.</param>
/// <param name="Payload">Whatever the mod needs to carry with it.</param>
/// <param name="Mark">Whether it is to be shown as a mark.</param>
public readonly record struct RecordingNote(string ModId, string Kind, string Payload, bool Mark);

/// <summary>ForgeCore's note observers.</summary>
internal static class RecordingNotes
{
    static readonly Observers<Action<RecordingNote>> All = new();

    /// <summary>Subscribes to the notes; disposing the returned subscription removes the listener.</summary>
    internal static IDisposable Add(Action<RecordingNote> listener) => All.Add(listener);

    /// <summary>
    /// Tells every subscriber, isolating each one's failure from the rest and from the caller.
    /// </summary>
    /// <param name="note">The note to deliver.</param>
    /// <param name="failed">Told of each subscriber that threw, after which the rest are still tried.</param>
    internal static void Send(in RecordingNote note, Action<Exception> failed)
    {
        // Items is read once, so a listener subscribing or unsubscribing during delivery affects
        // only later notes.
        foreach (var listener in All.Items)
        {
            // A failure goes to failed and the loop carries on; an exception from failed itself is
            // not caught.
            try { listener(note); }
            catch (Exception e) { failed(e); }
        }
    }
}
