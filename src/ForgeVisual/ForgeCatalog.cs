using System.Text.Json;

namespace ForgeVisual;

/// <summary>
/// The engine sprites the forge draws with, each with what it is for.
/// </summary>
static class ForgeCatalog
{
    internal const string SoftDot = "soft-dot";
    internal const string SoftLine = "soft-line";

    /// <summary>
    /// The names come from the constants above, so code and list share one spelling.
    /// </summary>
    internal static readonly (string name, string purpose)[] Sprites =
    {
        (SoftDot, "A round soft-edged dot: glows, sparks, smoke puffs and light spots; "
                   + "tinted and sized per use."),
        (SoftLine, "A soft-edged streak across its length: tracers, beams and trails; "
                   + "tinted and sized per use."),
    };
}
