// Stand-in for the game's eRundownKey, written from ForgeCore's callers.
/// <summary>Which kind of rundown; a local one is the 5 that SoloDrop passes.</summary>
public enum eRundownKey
{
    Local = 5,
    Progression,
    Tutorial,
}
