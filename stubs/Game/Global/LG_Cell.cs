// Stand-in for the game's LG_Cell, written from ForgeCore's callers.

/// <summary>One cell of a grid, and what fills it.</summary>
public class LG_Cell : Il2CppSystem.Object
{
    public LG_Cell(nint pointer) : base(pointer)
    {
    }

    public LG_Cell() : base(0)
    {
    }

    public Il2CppSystem.Object m_grouping;
}
