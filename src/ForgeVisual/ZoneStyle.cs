namespace ForgeVisual;

/// <summary>How a <see cref="ZoneVolume"/> is drawn.</summary>
public enum ZoneStyle
{
    /// <summary>A translucent body.</summary>
    Solid,
    /// <summary>A faint body with a disc on the floor beneath it.</summary>
    Sensor,
    /// <summary>Only its edges, as lines.</summary>
    WireTubes,
}
