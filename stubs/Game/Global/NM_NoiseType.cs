// Stand-in for the game's NM_NoiseType, written from ForgeCore's callers.
/// <summary>What kind of noise it is.</summary>
public enum NM_NoiseType
{
    Default,
    Detectable,
}
