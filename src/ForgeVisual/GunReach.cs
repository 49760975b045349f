namespace ForgeVisual;

/// <summary>Whether an arm reaches a hand target.</summary>
public enum GunReach
{
    Within,
    Out,
}
