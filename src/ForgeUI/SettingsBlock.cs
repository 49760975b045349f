namespace ForgeUI;

/// <summary>Which of the game's settings pages a mod's block of rows goes on (SettingsPages.AddRows).</summary>
public enum SettingsBlock
{
    /// <summary>The advanced graphics page.</summary>
    AdvancedGraphics,
    /// <summary>The HUD page.</summary>
    Hud
}
