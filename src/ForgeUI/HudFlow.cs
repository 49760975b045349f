namespace ForgeUI;

/// <summary>The way an element's region flows, for laying out inside its own box.</summary>
internal static class HudFlow
{
    /// <summary>The element's flow across and up: see <see cref="HudRegions.Flow"/>.</summary>
    internal static (int X, int Y) Of(HudElement element) => HudRegions.Flow(element.Region);
}
