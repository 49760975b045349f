using System;

namespace ForgeCore;

/// <summary>
/// The recording channel's own path to its listeners.
/// </summary>
internal static class RecordingNotes
{
    private static readonly Observers<Action<RecordingNote>> All =
        new();

    internal static IDisposable Add(Action<RecordingNote> listener) => All.Add(listener);

    /// <summary>
    /// Hands a note to every listener, answering a failing one through <paramref name="failed"/>,
    /// so no listener's exception reaches the sender's call path.
    /// </summary>
    internal static void Send(in RecordingNote note, Action<Exception> failed)
    {
        // This is a snapshot. A listener added or removed during Send does not change this loop.
        var listeners = All.Items;
        for (var i = 0; i < listeners.Length; i++)
        {
            try
            {
                listeners[i](note);
            }
            catch (Exception e)
            {
                // The loop then carries on, so later listeners still get the note.
                failed(e);
            }
        }
    }
}
