// Stand-in for the game's eRundownKey, written from ForgeCore's callers.
/// <summary>Which kind of rundown.</summary>
public enum eRundownKey
{
    Local,
    Progression,
    Tutorial,
}
