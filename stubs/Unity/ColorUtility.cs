// Stand-in for UnityEngine.ColorUtility, written from ForgeCore's callers.
using System.Globalization;

namespace UnityEngine;

public static class ColorUtility
{
    public static string ToHtmlStringRGB(Color color)
    {
        Color32 c = color;
        return $"{c.r:X2}{c.g:X2}{c.b:X2}";
    }

    public static string ToHtmlStringRGBA(Color color)
    {
        Color32 c = color;
        return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
    }

    /// <summary>Reads #RGB, #RGBA, #RRGGBB or #RRGGBBAA.</summary>
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
        color = default;
        // A string that does not begin with '#' gives false here, unlike Unity, which also reads
        // colour names such as red or cyan.
        if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#')
            return false;
        string hex = htmlString[1..];
        if (hex.Length is 3 or 4)
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length == 6)
            hex += "FF";
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            return false;
        color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }
}
