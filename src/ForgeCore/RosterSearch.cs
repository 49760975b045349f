namespace ForgeCore;

// Finds one actor in a roster whose entries expose stable lookups: the first entry whose
// lookup equals the wanted one, or none for an absent actor's lookup of zero. Every entry up
// to `count` is checked. `lookupAt` reaches the roster through its caller's accessor.
internal static class RosterSearch
{
    /// <summary>
    /// The state is passed through so that lookupAt need not capture it.
    /// </summary>
    internal static int IndexOf<TState>(int count, TState state,
        System.Func<TState, int, ulong> lookupAt, ulong wanted)
    {
        // Zero never matches, even when an entry's own lookup is zero.
        if (wanted == 0)
        {
            return -1;
        }

        for (var i = 0; i < count; i++)
        {
            if (lookupAt(state, i) == wanted)
            {
                return i;
            }
        }

        return -1;
    }
}
