namespace ForgeVisual;

/// <summary>
/// The Unity side of bone chains (<see cref="ChainState"/>), stepped once a frame. Nothing in ForgeVisual hangs a
/// chain on bones yet, so the tick has nothing to do.
/// </summary>
internal static class Chains
{
    internal static void TickAll()
    {
    }
}
