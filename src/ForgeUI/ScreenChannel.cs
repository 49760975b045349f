namespace ForgeUI;

/// <summary>The channels of the screen effect stack: each is drawn once, merged from every effect pushed on it.</summary>
public enum ScreenChannel : byte { Flash, Vignette, LowHealth, Blur, Chromatic }
