using ForgeCore;

namespace ForgeAudio;

/// <summary>The network name of a library or cue: a stable 64-bit hash of its name, in any letter
/// case (names match regardless of case).</summary>
internal static class SyncKey
{
    internal static ulong Of(string name) => Fnv.Hash64(name.ToLowerInvariant());
}
