using System.Globalization;

namespace ForgeUI;

/// <summary>Figures as the HUD writes them.</summary>
internal static class NumberText
{
    private static readonly string[] Small = new string[1000];

    /// <summary>A whole count, with no grouping; the first thousand are made once and kept.</summary>
    internal static string Count(int n)
    {
        if ((uint)n < (uint)Small.Length) return Small[n] ??= n.ToString(CultureInfo.InvariantCulture);
        return n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Figures set in even widths, so a changing count does not jitter.</summary>
    internal static string Tabular(string figures) =>
        string.IsNullOrEmpty(figures) ? "" : "<mspace=0.6em>" + figures + "</mspace>";
}
