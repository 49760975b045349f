using UnityEngine;

namespace ForgeAudio;

/// <summary>The kit's clock: the game's play time, in seconds.</summary>
internal static class AudioClock
{
    internal static double Now => Time.time;
}
