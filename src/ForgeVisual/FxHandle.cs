namespace ForgeVisual;

/// <summary>
/// One registered effect, as <see cref="Fx.Play"/> takes it: a prefab from a pack with how it plays, a light that
/// flashes alone, or both. <see cref="Nothing"/> plays nothing.
/// </summary>
public sealed class FxHandle
{
    /// <summary>The effect that draws nothing: what a slot that is missing or declared None gives.</summary>
    public static readonly FxHandle Nothing = new("", null, null, 0f);

    /// <summary>A slot that is only a light, flashed <paramref name="delay"/> seconds after each play.</summary>
    public FxHandle(string name, PointLightSpec light, float delay) : this(name, null, light, delay)
    {
    }

    internal FxHandle(string name, FxPrefab prefab, PointLightSpec? light, float delay)
    {
        Name = name;
        Prefab = prefab;
        Light = light;
        LightDelay = delay;
        Seen = name.Length == 0 ? 0 : ForgeCore.RecordingNames.Of(name);
    }

    /// <summary>The name it was registered under, "Pack:key".</summary>
    public string Name { get; }

    /// <summary>The prefab it plays and its copies; null for a light-only slot.</summary>
    internal FxPrefab Prefab { get; }

    /// <summary>The light flashed with each play, if any.</summary>
    internal PointLightSpec? Light { get; }

    internal float LightDelay { get; }

    internal readonly int Seen;
}
