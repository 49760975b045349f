namespace ForgeCore;

/// <summary>
/// Shared path rules for manifest strings. Paths normalise to `/`; strings with a backslash do not count as relative.
/// </summary>
public static class PosixPath
{
    /// <summary>Normalises a manifest path (`\` to `/`).</summary>
    public static string ToPosix(string value) => value.Replace('\\', '/');

    /// <summary>True for a non-empty relative path: no leading `/`, no empty / `.` / `..` segment, no `\`.</summary>
    public static bool IsRelative(string path)
    {
        // A backslash is rejected rather than normalised. Callers wanting Windows-style input must
        // run ToPosix first.
        if (path.Length == 0 || path.IndexOf('\\') >= 0) return false;
        // Splitting on '/' also catches a leading "/", a trailing "/" and "a//b", because each
        // yields an empty segment.
        foreach (var segment in path.Split('/'))
            if (segment == "" || segment == "." || segment == "..") return false;
        return true;
    }

    /// <summary>IsRelative plus a file name safe on Windows: no <c>" * : &lt; &gt; ? |</c> or control character, no segment ending in a space or dot, and no device-name segment — CON, PRN, AUX, NUL, and COM#/LPT# over # = 1-9 — with or without an extension.</summary>
    public static bool IsRelativeFile(string path)
    {
        if (!IsRelative(path)) return false;
        foreach (var c in path)
            if (c < ' ' || c is '"' or '*' or ':' or '<' or '>' or '?' or '|') return false;
        foreach (var segment in path.Split('/'))
        {
            // Safe to index: IsRelative has already ruled out empty segments.
            var last = segment[^1];
            if (last == ' ' || last == '.') return false;
            if (IsDeviceName(segment)) return false;
        }
        return true;
    }

    /// <summary>Windows reserves these names with any extension, regardless of case.</summary>
    private static bool IsDeviceName(string segment)
    {
        // The stem runs to the first dot, so "CON.tar.gz" is tested as "con". "com0" is not
        // reserved because only 1-9 match.
        var dot = segment.IndexOf('.');
        var stem = dot < 0 ? segment : segment.Substring(0, dot);
        if (stem.Length == 3)
            return stem.Equals("con", StringComparison.OrdinalIgnoreCase) ||
                   stem.Equals("prn", StringComparison.OrdinalIgnoreCase) ||
                   stem.Equals("aux", StringComparison.OrdinalIgnoreCase) ||
                   stem.Equals("nul", StringComparison.OrdinalIgnoreCase);
        if (stem.Length == 4)
        {
            var n = stem[3];
            if (n is >= '1' and <= '9' &&
                (stem.StartsWith("com", StringComparison.OrdinalIgnoreCase) ||
                 stem.StartsWith("lpt", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }
}
