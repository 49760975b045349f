// Stand-in for the game's SurvivalWaveSpawnType, written from ForgeCore's callers.
/// <summary>Where a wave's enemies come from.</summary>
public enum SurvivalWaveSpawnType
{
}
