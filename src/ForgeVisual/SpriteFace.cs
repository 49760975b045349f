namespace ForgeVisual;

/// <summary>Which way a sprite's quad is turned.</summary>
public enum SpriteFace
{
    /// <summary>Toward the eye, turned about its own spin.</summary>
    Camera,
    /// <summary>Stretched along its motion, trailing behind its position.</summary>
    Streak,
    /// <summary>Lying flat on a surface, facing along its normal.</summary>
    Floor,
}
