// Stand-in for the game's sound engine wrapper AkSoundEngine (global namespace), written from ForgeCore's callers.
// No sound plays: the engine keeps which playing ids are live and which event each plays.
using UnityEngine;

public static class AkSoundEngine
{
    private static readonly Dictionary<uint, uint> Playing = new();
    private static uint _nextPlayingId;

    /// <summary>Starts an event: a fresh playing id, live until stopped.</summary>
    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID) => Start(in_eventID);

    /// <summary>The playing id a sound player's post gets (CellSoundPlayer and CellSound post through here).</summary>
    internal static uint Start(uint eventId)
    {
        var id = ++_nextPlayingId;
        Playing[id] = eventId;
        return id;
    }

    public static void StopPlayingID(uint in_playingID) => Playing.Remove(in_playingID);

    /// <summary>0 once the playing id has stopped.</summary>
    public static uint GetEventIDFromPlayingID(uint in_playingID) => Playing.GetValueOrDefault(in_playingID);

    /// <summary>Stopping an event stops every playing id of it.</summary>
    public static int ExecuteActionOnEvent(uint in_eventID, AkActionOnEventType in_ActionType)
    {
        if (in_ActionType == AkActionOnEventType.AkActionOnEventType_Stop)
            foreach (var id in Playing.Where(row => row.Value == in_eventID).Select(row => row.Key).ToArray())
                Playing.Remove(id);
        return 1;
    }
}
