namespace ForgeVisual;

/// <summary>How an effect's colour meets what is behind it: added on (light, fire, glow) or laid over by its alpha (smoke, dust, marks).</summary>
public enum FxBlend
{
    Additive,
    Alpha,
}
