// Stand-in for the game's LG_ResourceContainer_Storage, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>A resource container's storage.</summary>
public class LG_ResourceContainer_Storage : UnityEngine.MonoBehaviour
{
    public LG_ResourceContainer_Storage(nint pointer) : base(pointer)
    {
    }

    public LG_ResourceContainer_Storage() : base(0)
    {
    }

}
