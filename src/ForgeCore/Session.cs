namespace ForgeCore;

// The loader's view of the connection the local player is on: who the master is, as
// GameEvents reports it, and the remembered local lookup kept next to it.
public static class Session
{
    // The lookup of whoever is master right now. Zero reads as "nobody".
    public static ulong HostLookup => GameEvents.Master;

    // What the local player is known as within this group. Zero until a player is noted.
    public static ulong LocalLookup { get; private set; }

    /// <summary>
    /// Without the zero check, an unnoted local player and no master (both zero) would read as
    /// host.
    /// </summary>
    public static bool IsHost => GameEvents.Master != 0 && GameEvents.Master == LocalLookup;

    // True when this is a different lookup, not the same one noted again.
    internal static bool NoteLocal(ulong lookup)
    {
        // Noting the same lookup again changes nothing and reports false.
        if (LocalLookup == lookup) return false;
        LocalLookup = lookup;
        return true;
    }

    // The group left.
    internal static void Reset() => LocalLookup = 0;
}
