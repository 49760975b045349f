// Stand-in for the game's static sound posts CellSound (global namespace), written from ForgeCore's callers: a post
// without a sound player of its own. Posted records each one.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class CellSound
{
    /// <summary>Every static post, in order: the event, where, the delay (0 for Post), its playing id.</summary>
    public static readonly List<(uint EventId, Vector3 Position, float Delay, ulong PlayingId)> Posted = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ulong Post(uint eventID, Vector3 pos)
    {
        ulong id = AkSoundEngine.Start(eventID);
        Posted.Add((eventID, pos, 0f, id));
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostDelayed(uint eventID, Vector3 pos, float delay)
    {
        var id = AkSoundEngine.Start(eventID);
        Posted.Add((eventID, pos, delay, id));
        return id;
    }
}
