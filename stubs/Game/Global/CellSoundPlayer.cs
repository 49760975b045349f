// Stand-in for the game's sound player CellSoundPlayer (global namespace), written from ForgeCore's callers: a
// positioned emitter of the game's sound engine. Post records what was posted (in Posted, for every player) and
// starts it on the AkSoundEngine stand-in.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CellSoundPlayer : Il2CppSystem.Object
{
    /// <summary>A post: which player, the event, where (null for an unpositioned post), its playing id.</summary>
    public readonly record struct Posting(CellSoundPlayer Player, uint EventId, Vector3? Position, uint PlayingId);

    /// <summary>Every post of every sound player, in order.</summary>
    public static readonly List<Posting> Posted = new();

    public CellSoundPlayer(nint pointer) : base(pointer)
    {
    }

    public CellSoundPlayer() : base(0)
    {
    }

    public CellSoundPlayer(Vector3 pos) : base(0) => Position = pos;

    /// <summary>Where the emitter stands.</summary>
    public Vector3 Position { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint Post(uint eventID, Vector3 pos)
    {
        Position = pos;
        var id = AkSoundEngine.Start(eventID);
        Posted.Add(new Posting(this, eventID, pos, id));
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint Post(uint eventID, bool isGlobal)
    {
        var id = AkSoundEngine.Start(eventID);
        Posted.Add(new Posting(this, eventID, null, id));
        return id;
    }

    public void SetSwitch(uint switchGroup, uint switchID)
    {
    }

    /// <summary>Hands the emitter back to the game's pool.</summary>
    public void Recycle()
    {
    }

    public void Stop()
    {
    }
}
