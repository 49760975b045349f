// Stand-in for the game's LG_WeakLock, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A door's weak lock.</summary>
public class LG_WeakLock : UnityEngine.MonoBehaviour
{
    public LG_WeakLock(nint pointer) : base(pointer)
    {
    }

    public LG_WeakLock() : base(0)
    {
    }

    public void OnSyncStatusChanged(eWeakLockStatus status, bool open, bool isRecall)
    {
    }
}
