namespace ForgeCore;

/// <summary>The outcome of asking for a gear presentation's assets.</summary>
public enum GearAssetStatus
{
    /// <summary>All assets are loaded; spawn away.</summary>
    Ready,

    /// <summary>Requested or already loading — retry on a later spawn.</summary>
    Loading,

    /// <summary>Asset truth says they cannot load. Do not poll forever.</summary>
    Failed,
}

/// <summary>
/// A single observation of gear-presentation asset availability.
/// </summary>
public readonly record struct GearAssetReading(GearAssetStatus Status, string Detail = "");
