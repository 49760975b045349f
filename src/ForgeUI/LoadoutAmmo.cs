namespace ForgeUI;

/// <summary>
/// A mod's own ammunition count for a loadout row, read in place of the game's: the magazine, the
/// reserve, and what each holds full (0 or less where it is not known).
/// </summary>
public readonly struct LoadoutAmmo
{
    public LoadoutAmmo(int clip, int reserve, int clipSize = 0, int reserveMax = 0)
    {
        Clip = clip;
        Reserve = reserve;
        ClipSize = clipSize;
        ReserveMax = reserveMax;
    }

    public int Clip { get; }
    public int Reserve { get; }
    public int ClipSize { get; }
    public int ReserveMax { get; }
}
