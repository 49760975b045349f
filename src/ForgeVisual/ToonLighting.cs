namespace ForgeVisual;

/// <summary>The rendering path a toon material is made for.</summary>
public enum ToonLighting
{
    Forward,
    Deferred,
}
