// Stand-in for the game's ItemInLevel, written from ForgeCore's callers.

namespace LevelGeneration;

/// <summary>An item lying in the level.</summary>
public class ItemInLevel : Item
{
    public ItemInLevel(nint pointer) : base(pointer)
    {
    }

    public ItemInLevel() : base(0)
    {
    }

}
