namespace ForgeUI;

/// <summary>
/// Where the rows of one lobby area stand, relative to the APPAREL button: how many rows there are, how long each
/// is (in button units, before <see cref="Scale"/>), the shift of the first row's start and the step between
/// rows, the scale buttons are drawn at and how much of their height a row gives them.
/// </summary>
internal readonly struct LobbySpots
{
    internal LobbySpots(int rows, float length, float startX, float startY, float stepY, float scale, float squash)
    {
        Rows = rows;
        Length = length;
        StartX = startX;
        StartY = startY;
        StepY = stepY;
        Scale = scale;
        Squash = squash;
    }

    /// <summary>How many rows the area has; 0 when it has no room.</summary>
    internal int Rows { get; }
    /// <summary>How long a row is, in button units.</summary>
    internal float Length { get; }
    /// <summary>The shift, across, of a row's start from the APPAREL button.</summary>
    internal float StartX { get; }
    /// <summary>The shift, up, of the first row from the APPAREL button.</summary>
    internal float StartY { get; }
    /// <summary>From one row to the next, up (negative: down).</summary>
    internal float StepY { get; }
    /// <summary>The scale buttons are drawn at in this area.</summary>
    internal float Scale { get; }
    /// <summary>The share of a button's height its row gives it.</summary>
    internal float Squash { get; }

    /// <summary>The shift from the APPAREL button of a block in a row, offset along the row in button units.</summary>
    internal (float Across, float Up) At(int row, float offset) => (StartX + offset * Scale, StartY + row * StepY);
}
