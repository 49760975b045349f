using System;
using System.Globalization;

namespace ForgeUI;

/// <summary>
/// Where the player stands, as text: the zone ("ZONE 49"), the heading (a compass point and its
/// degrees, "NE 045") and the altitude in whole metres ("-12M"). Version moves whenever any of
/// them reads differently.
/// </summary>
internal sealed class LocationReadout
{
    private static readonly string[] Points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

    private int? _zone;
    private int _degrees = -1;
    private int _metres = int.MinValue;

    internal string Zone { get; private set; } = "";
    internal string Heading { get; private set; } = "";
    internal string Altitude { get; private set; } = "";
    internal int Version { get; private set; }

    internal void Clear()
    {
        if (Zone.Length == 0 && Heading.Length == 0 && Altitude.Length == 0) return;
        _zone = null;
        _degrees = -1;
        _metres = int.MinValue;
        Zone = Heading = Altitude = "";
        Version++;
    }

    internal void SetZone(int? zone)
    {
        if (zone == _zone && (zone != null || Zone.Length == 0)) return;
        _zone = zone;
        Zone = zone is { } z ? "ZONE " + z.ToString(CultureInfo.InvariantCulture) : "";
        Version++;
    }

    /// <summary>The heading of a horizontal direction: 0 north (+z), 90 east (+x).</summary>
    internal void SetHeading(float x, float z)
    {
        if ((x == 0f && z == 0f) || !float.IsFinite(x) || !float.IsFinite(z)) return;
        var degrees = (int)MathF.Round(MathF.Atan2(x, z) * (180f / MathF.PI));
        degrees = ((degrees % 360) + 360) % 360;
        if (degrees == _degrees) return;
        _degrees = degrees;
        Heading = Points[(int)MathF.Round(degrees / 45f) % 8] + " " + degrees.ToString("000", CultureInfo.InvariantCulture);
        Version++;
    }

    internal void SetAltitude(float y)
    {
        if (!float.IsFinite(y)) return;
        var metres = (int)MathF.Round(y);
        if (metres == _metres) return;
        _metres = metres;
        Altitude = metres.ToString(CultureInfo.InvariantCulture) + "M";
        Version++;
    }
}
