// Stand-ins for TextMesh Pro's enums (TextAlignmentOptions, HorizontalAlignmentOptions, TextOverflowModes, FontStyles,
// AtlasPopulationMode), written from ForgeCore's callers, with TextMesh Pro's values.
namespace TMPro;

/// <summary>The low byte holds the horizontal alignment, the rest the vertical.</summary>
public enum TextAlignmentOptions
{
    TopLeft = 257,
    Top = 258,
    TopRight = 260,
    Left = 513,
    Center = 514,
    Bottom = 1026,
    MidlineLeft = 4097,
    Midline = 4098,
    MidlineRight = 4100,
}

public enum HorizontalAlignmentOptions
{
    Left = 1,
    Center = 2,
    Right = 4,
}

public enum TextOverflowModes
{
    Overflow = 0,
    Ellipsis = 1,
    Truncate = 3,
}

[Flags]
public enum FontStyles
{
    Normal = 0,
    Bold = 1,
}

public enum AtlasPopulationMode
{
    Static = 0,
    Dynamic = 1,
}
