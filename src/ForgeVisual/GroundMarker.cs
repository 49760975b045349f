namespace ForgeVisual;

/// <summary>
/// Markers laid on the ground, ticked and cleared with the scene. Nothing in ForgeVisual lays one yet, so the tick
/// and the clear have nothing to do.
/// </summary>
internal static class GroundMarker
{
    internal static void TickAll(float now)
    {
    }

    internal static void ClearAll()
    {
    }
}
