using System;
using System.Globalization;

namespace ForgeUI;

/// <summary>A placed readout's template: <c>{value}</c>, <c>{max}</c>, <c>{percent}</c> and <c>{time}</c> filled in.</summary>
internal static class HudPlacedText
{
    private static readonly string[] Placeholders = { "{value}", "{max}", "{percent}", "{time}" };

    /// <summary>Where the first placeholder starts, or -1 when there is none.</summary>
    internal static int FirstPlaceholder(string text)
    {
        if (string.IsNullOrEmpty(text)) return -1;
        var first = -1;
        foreach (var tag in Placeholders)
        {
            var at = text.IndexOf(tag, StringComparison.Ordinal);
            if (at >= 0 && (first < 0 || at < first)) first = at;
        }
        return first;
    }

    /// <summary>The template with every placeholder filled; whole numbers show without a decimal.</summary>
    internal static string Fill(string text, double value, double maximum, int percent, string clock)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text ?? "";
        return text
            .Replace("{value}", Number(value), StringComparison.Ordinal)
            .Replace("{max}", Number(maximum), StringComparison.Ordinal)
            .Replace("{percent}", percent.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{time}", clock, StringComparison.Ordinal);
    }

    private static string Number(double n) =>
        Math.Abs(n - Math.Round(n)) < 0.05 ? Math.Round(n).ToString("0", CultureInfo.InvariantCulture) : n.ToString("0.0", CultureInfo.InvariantCulture);
}
