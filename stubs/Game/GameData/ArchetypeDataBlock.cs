// Stand-in for the game's ArchetypeDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>A weapon archetype's data.</summary>
public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
{
    public ArchetypeDataBlock(nint pointer) : base(pointer)
    {
    }

    public ArchetypeDataBlock() : base(0)
    {
    }

    public string PublicName { get; set; }

    public float Damage { get; set; }
}
