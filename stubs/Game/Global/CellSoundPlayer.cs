// Stand-in for the game's sound player CellSoundPlayer (global namespace), written from ForgeCore's callers: a
// positioned emitter of the game's sound engine. Post records what was posted (in Posted, for every player) and
// starts it on the AkSoundEngine stand-in.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CellSoundPlayer : Il2CppSystem.Object
{
    /// <summary>A post: the event, and where (null for an unpositioned post).</summary>
    public readonly record struct Posting(uint EventId, Vector3? Position);

    /// <summary>Every post of every sound player, in order.</summary>
    public static readonly List<Posting> Posted = new();

    public CellSoundPlayer(nint pointer) : base(pointer)
    {
    }

    public CellSoundPlayer() : base(0)
    {
    }

    public CellSoundPlayer(Vector3 pos) : base(0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint Post(uint eventID, Vector3 pos)
    {
        Posted.Add(new Posting(eventID, pos));
        return AkSoundEngine.Start(eventID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public uint Post(uint eventID, bool isGlobal)
    {
        Posted.Add(new Posting(eventID, null));
        return AkSoundEngine.Start(eventID);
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
