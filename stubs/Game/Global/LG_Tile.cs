// Stand-in for the game's LG_Tile, written from ForgeCore's callers.

/// <summary>A tile of a cell: its room, if it has one.</summary>
public class LG_Tile : Il2CppSystem.Object
{
    public LG_Tile(nint pointer) : base(pointer)
    {
    }

    public LG_Tile() : base(0)
    {
    }

    public UnityEngine.GameObject m_geoRoot;
}
