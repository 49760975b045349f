// Stand-in for the game's eDetectionState, written from ForgeCore's callers.

public enum eDetectionState
{
    Suspect,
    Tracking,
}
