namespace ForgeVisual;

/// <summary>What <see cref="PointLights.Place"/> did.</summary>
public enum PointLightResult
{
    /// <summary>The light is on.</summary>
    Placed,
    /// <summary>Every slot was spoken for, so nothing was placed.</summary>
    Full,
}
