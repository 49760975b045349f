using System;
using System.Collections.Generic;
using System.Text;

namespace ForgeUI;

/// <summary>
/// Rich text as TextMesh Pro reads it: tags in angle brackets. Plain text is made safe to show, tags are taken
/// out or toned, and highlighted spans are carried across wrapping.
/// </summary>
internal static class RichText
{
    /// <summary>Breaks a '&lt;' so TextMesh Pro never reads a tag from it; it still shows as '&lt;'.</summary>
    private const string OpenBreak = "<\u200B";

    /// <summary>Text shown as it is: no part of it can be read as a tag. Null gives "".</summary>
    internal static string Plain(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.IndexOf('<') < 0 ? text : text.Replace("<", OpenBreak, StringComparison.Ordinal);
    }

    /// <summary>The text with every tag (from '&lt;' to the next '&gt;') taken out. Null gives "".</summary>
    internal static string StripTags(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        if (text.IndexOf('<') < 0) return text;
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int close;
            if (text[i] == '<' && (close = text.IndexOf('>', i + 1)) > i + 1 && text.IndexOf('<', i + 1, close - i - 1) < 0)
            {
                i = close + 1;
                continue;
            }
            result.Append(text[i++]);
        }
        return result.ToString();
    }

    /// <summary>
    /// The game's coloured words in two tones: a red colour tag becomes the alarm colour, any other colour tag the
    /// highlight colour (both hex, without '#'). Null gives "".
    /// </summary>
    internal static string Toned(string text, string highlight, string alarm)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var result = new StringBuilder(text.Length + 16);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '<' && string.Compare(text, i, "<color=", 0, 7, StringComparison.OrdinalIgnoreCase) == 0)
            {
                int close = text.IndexOf('>', i);
                if (close > 0)
                {
                    string colour = text.Substring(i + 7, close - i - 7).Trim('"', '\'', ' ');
                    result.Append("<color=#").Append(IsRed(colour) ? alarm : highlight).Append('>');
                    i = close + 1;
                    continue;
                }
            }
            result.Append(text[i++]);
        }
        return result.ToString();
    }

    /// <summary>Whether a tag's colour (a name or #hex) reads as red: strong red, weak green and blue.</summary>
    private static bool IsRed(string colour)
    {
        if (colour.Equals("red", StringComparison.OrdinalIgnoreCase)) return true;
        string hex = colour.TrimStart('#');
        if (hex.Length < 6) return false;
        if (!int.TryParse(hex.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber, null, out int r)
            || !int.TryParse(hex.AsSpan(2, 2), System.Globalization.NumberStyles.HexNumber, null, out int g)
            || !int.TryParse(hex.AsSpan(4, 2), System.Globalization.NumberStyles.HexNumber, null, out int b))
            return false;
        return r >= 160 && g < r / 2 && b < r / 2;
    }

    /// <summary>
    /// The text without its tags, with the spans (start, length) of the words a colour tag covered written into
    /// <paramref name="spans"/>, indexed in the returned text.
    /// </summary>
    internal static string Highlights(string text, List<(int, int)> spans)
    {
        spans.Clear();
        if (string.IsNullOrEmpty(text)) return "";
        var result = new StringBuilder(text.Length);
        int start = -1, i = 0;
        while (i < text.Length)
        {
            int close;
            if (text[i] == '<' && (close = text.IndexOf('>', i + 1)) > i + 1 && text.IndexOf('<', i + 1, close - i - 1) < 0)
            {
                string tag = text.Substring(i + 1, close - i - 1);
                if (tag.StartsWith("color", StringComparison.OrdinalIgnoreCase) && start < 0) start = result.Length;
                else if (tag.StartsWith("/color", StringComparison.OrdinalIgnoreCase) && start >= 0)
                {
                    if (result.Length > start) spans.Add((start, result.Length - start));
                    start = -1;
                }
                i = close + 1;
                continue;
            }
            result.Append(text[i++]);
        }
        if (start >= 0 && result.Length > start) spans.Add((start, result.Length - start));
        return result.ToString();
    }

    /// <summary>
    /// A piece of the text <see cref="Highlights"/> gave, starting at <paramref name="offset"/> in it, with the parts
    /// the spans cover coloured (hex, without '#') and the rest shown plain.
    /// </summary>
    internal static string Mark(string piece, int offset, List<(int, int)> spans, string colour)
    {
        if (string.IsNullOrEmpty(piece)) return "";
        var result = new StringBuilder(piece.Length + 24);
        int at = 0;
        foreach (var (start, length) in spans)
        {
            int from = Math.Max(start - offset, at), to = Math.Min(start + length - offset, piece.Length);
            if (to <= from) continue;
            result.Append(Plain(piece.Substring(at, from - at)));
            result.Append("<color=#").Append(colour).Append('>').Append(Plain(piece.Substring(from, to - from))).Append("</color>");
            at = to;
        }
        result.Append(Plain(piece.Substring(at)));
        return result.ToString();
    }

    /// <summary>
    /// The text with each run of wide script (Chinese, Japanese, Korean, full-width forms) drawn at a percentage
    /// of the size, so it stands as tall as the Latin beside it; null when the text has none.
    /// </summary>
    internal static string ScriptSized(string text, int percent)
    {
        if (string.IsNullOrEmpty(text)) return null;
        StringBuilder result = null;
        bool inWide = false;
        for (int i = 0; i < text.Length; i++)
        {
            bool wide = TextWidth.IsWide(text[i]);
            if (wide && result == null) result = new StringBuilder(text, 0, i, text.Length + 32);
            if (result == null) continue;
            if (wide && !inWide) result.Append("<size=").Append(percent).Append("%>");
            else if (!wide && inWide) result.Append("</size>");
            inWide = wide;
            result.Append(text[i]);
        }
        if (result == null) return null;
        if (inWide) result.Append("</size>");
        return result.ToString();
    }
}
