namespace ForgeVisual;

/// <summary>Parts of the game's first-person body, as flags.</summary>
[System.Flags]
public enum BodyParts
{
    Head = 1,
    Torso = 2,
    Legs = 4,
    Arms = 8,
}
