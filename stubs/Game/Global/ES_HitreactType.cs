// Stand-in for the game's ES_HitreactType, written from ForgeCore's callers.

public enum ES_HitreactType
{
    ToDeath,
}
