using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// Text broken into lines that fit a width: at spaces where there are any, between any two characters of a wide
/// script, and inside a word only when the word alone is too wide. The last line allowed ends in '…' when text
/// is left over.
/// </summary>
internal static class TextWrap
{
    /// <summary>The lines of text at a size of px, by the estimated width (<see cref="TextWidth.Estimate"/>).</summary>
    internal static void Lines(string text, float px, float width, int maxLines, List<string> into)
        => Lines(text, s => TextWidth.Estimate(s, px), width, maxLines, into);

    /// <summary>
    /// Writes the lines of text into <paramref name="into"/> (cleared first), each as wide as measure says fits
    /// in width, at most maxLines of them. A line break in the text always starts a new line.
    /// </summary>
    internal static void Lines(string text, Func<string, float> measure, float width, int maxLines, List<string> into)
    {
        into.Clear();
        if (string.IsNullOrEmpty(text) || maxLines <= 0) return;
        string[] paragraphs = text.Replace("\r\n", "\n").Split('\n');
        for (int p = 0; p < paragraphs.Length; p++)
        {
            string rest = paragraphs[p].Trim();
            if (rest.Length == 0)
            {
                if (into.Count >= maxLines) return;
                into.Add("");
            }
            while (rest.Length > 0)
            {
                int cut = Fit(rest, measure, width);
                into.Add(rest[..cut].TrimEnd());
                rest = rest[cut..].TrimStart();
                if (into.Count == maxLines && (rest.Length > 0 || p < paragraphs.Length - 1))
                {
                    into[^1] = Ellipsis(into[^1], measure, width);
                    return;
                }
            }
            if (into.Count >= maxLines) return;
        }
    }

    /// <summary>How many characters of text start a line: up to the last break that fits, at least one.</summary>
    private static int Fit(string text, Func<string, float> measure, float width)
    {
        if (measure(text) <= width) return text.Length;
        int lastBreak = -1;
        int fits = 1;
        for (int i = 1; i <= text.Length; i++)
        {
            if (measure(text[..i].TrimEnd()) > width) break;
            fits = i;
            // A break falls after a space, or on either side of a wide character.
            if (i < text.Length && (text[i] == ' ' || text[i - 1] == ' ' || TextWidth.IsWide(text[i]) || TextWidth.IsWide(text[i - 1])))
                lastBreak = i;
        }
        return lastBreak > 0 ? lastBreak : fits;
    }

    /// <summary>A line cut short to end in '…' within the width.</summary>
    private static string Ellipsis(string line, Func<string, float> measure, float width)
    {
        string cut = line.TrimEnd();
        while (cut.Length > 0 && measure(cut + "…") > width) cut = cut[..^1].TrimEnd();
        return cut + "…";
    }
}
