// Stand-in for the game's GearCategoryDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>A gear category: its archetype per fire mode.</summary>
public class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock>
{
    public GearCategoryDataBlock(nint pointer) : base(pointer)
    {
    }

    public GearCategoryDataBlock() : base(0)
    {
    }

    public uint SemiArchetype;

    public uint BurstArchetype;

    public uint AutoArchetype;

    public uint SemiBurstArchetype;
}
