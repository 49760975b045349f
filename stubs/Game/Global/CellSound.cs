// Stand-in for the game's static sound posts CellSound (global namespace), written from ForgeCore's callers: a post
// without a sound player of its own.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class CellSound
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ulong Post(uint eventID, Vector3 pos) => AkSoundEngine.Start(eventID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static uint PostDelayed(uint eventID, Vector3 pos, float delay) => AkSoundEngine.Start(eventID);
}
