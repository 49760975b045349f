// Stand-in for the game's eRundownTier, written from ForgeCore's callers.
/// <summary>A rundown tier.</summary>
public enum eRundownTier
{
}
