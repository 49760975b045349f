// Stand-in for the game's DamageNoiseLevel, written from ForgeCore's callers.

public enum DamageNoiseLevel
{
    Normal,
}
