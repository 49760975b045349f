namespace ForgeVisual;

/// <summary>
/// Spots of glow, ticked and cleared with the scene. Nothing in ForgeVisual places one yet, so the tick and the
/// clear have nothing to do.
/// </summary>
internal static class GlowSpot
{
    internal static void TickAll(float now)
    {
    }

    internal static void ClearAll()
    {
    }
}
