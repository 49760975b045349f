using System;
using System.Globalization;

namespace ForgeUI;

/// <summary>The sums and words of a marker's countdown.</summary>
internal static class Countdown
{
    /// <summary>Under this many seconds the countdown is urgent: shown in tenths and in the accent.</summary>
    internal const float UrgentBelow = 10f;

    /// <summary>The tenth of a second the label shows: whole seconds (rounded up) until urgent, tenths after.</summary>
    internal static decimal Tenth(float remaining)
    {
        if (!(remaining > 0f)) return 0m;
        return Urgent(remaining)
            ? Math.Ceiling((decimal)remaining * 10m) / 10m
            : Math.Ceiling((decimal)remaining);
    }

    internal static bool Urgent(float remaining) => remaining > 0f && remaining < UrgentBelow;

    /// <summary>The seconds as the label writes them: "42", or "7.3" when urgent.</summary>
    internal static string Digits(float remaining)
    {
        var tenth = Tenth(remaining);
        return Urgent(remaining)
            ? tenth.ToString("0.0", CultureInfo.InvariantCulture)
            : tenth.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>The marker's name as it heads the label: trimmed, on one line.</summary>
    internal static string NamePart(string name) =>
        string.IsNullOrWhiteSpace(name) ? "" : name.Replace('\n', ' ').Replace('\r', ' ').Trim();

    /// <summary>
    /// The label: the name, then the seconds; the seconds in the accent while urgent; the name
    /// alone once arrived.
    /// </summary>
    internal static string Label(string namePart, float remaining, string accentHex, string seconds)
    {
        if (!(remaining > 0f)) return namePart;
        var time = Urgent(remaining) && !string.IsNullOrEmpty(accentHex)
            ? "<color=#" + accentHex + ">" + seconds + "</color>"
            : seconds;
        return namePart.Length > 0 ? namePart + "\n" + time : time;
    }

    /// <summary>
    /// A point beside the target as the camera sees it: <paramref name="gap"/> to the right of the
    /// target across the camera's horizontal view, at the target's height raised 1.7.
    /// </summary>
    internal static (float X, float Y, float Z) Beside(float cx, float cy, float cz, float forwardX, float forwardZ, float x, float y, float z, float gap)
    {
        // The right of the view on the ground plane; straight along +x when looking straight up or down.
        var length = MathF.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
        float rightX = 1f, rightZ = 0f;
        if (length > 1e-5f)
        {
            rightX = forwardZ / length;
            rightZ = -forwardX / length;
        }
        // The gap grows with distance, so the anchor keeps its place on screen.
        var dx = x - cx;
        var dz = z - cz;
        var distance = MathF.Sqrt(dx * dx + dz * dz + (y - cy) * (y - cy));
        var offset = gap * Math.Max(1f, distance * 0.1f);
        return (x + rightX * offset, y + 1.7f, z + rightZ * offset);
    }
}
