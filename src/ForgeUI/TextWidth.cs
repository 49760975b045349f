namespace ForgeUI;

/// <summary>
/// A width of text worked out without a font: the sum of typical glyph widths, in the units of the size it is
/// drawn at. For sizing boxes before any text is drawn.
/// </summary>
internal static class TextWidth
{
    /// <summary>About how wide the text is at a size of px; tags take no room.</summary>
    internal static float Estimate(string text, float px)
    {
        if (string.IsNullOrEmpty(text)) return 0f;
        float ems = 0f;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '<')
            {
                int close = text.IndexOf('>', i + 1);
                if (close > i) { i = close; continue; }
            }
            ems += c == ' ' ? 0.28f
                : IsWide(c) ? 1f
                : char.IsUpper(c) || char.IsDigit(c) ? 0.6f
                : c is 'i' or 'l' or 'j' or '.' or ',' or ':' or ';' or '\'' or '!' or '|' ? 0.28f
                : char.IsLetter(c) ? 0.52f
                : 0.45f;
        }
        return ems * px;
    }

    /// <summary>Whether a character is of a wide script: CJK, kana, hangul or a full-width form.</summary>
    internal static bool IsWide(char c)
        => c is >= '\u1100' and <= '\u11FF'      // hangul jamo
            or >= '\u2E80' and <= '\u9FFF'       // CJK radicals, kana, CJK ideographs
            or >= '\uAC00' and <= '\uD7AF'       // hangul syllables
            or >= '\uF900' and <= '\uFAFF'       // CJK compatibility ideographs
            or >= '\uFF00' and <= '\uFF60'       // full-width forms
            or >= '\uFFE0' and <= '\uFFE6';
}
