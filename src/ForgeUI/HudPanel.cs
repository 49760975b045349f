namespace ForgeUI;

/// <summary>Names for the panel styles where the vitals read them: a filled panel is the plate.</summary>
internal static class HudPanel
{
    /// <summary>A panel drawn on a filled plate.</summary>
    internal const HudPanelStyle Filled = HudPanelStyle.Plate;
}
