namespace ForgeUI;

/// <summary>A corner of the screen, where the visor's cracks start from.</summary>
public enum ScreenCorner : byte { TopLeft, TopRight, BottomLeft, BottomRight }
