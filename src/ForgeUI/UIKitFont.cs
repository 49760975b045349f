namespace ForgeUI;

/// <summary>
/// The faces text can be drawn in: the game's own font, or one of the kit's bundled faces (UIKitFonts).
/// </summary>
public enum UIKitFont : byte
{
    /// <summary>The game's own font.</summary>
    Game = 0,
    /// <summary>Rajdhani, the kit's default.</summary>
    Tech,
    /// <summary>Barlow, light and medium.</summary>
    Barlow,
    /// <summary>Saira Semi Condensed.</summary>
    Condensed,
    /// <summary>Noto Serif.</summary>
    Serif,
    /// <summary>Saira Stencil One.</summary>
    Stencil
}
