// Stand-in for the game's EnemyDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>An enemy type: its prefabs and balancing.</summary>
public class EnemyDataBlock : GameDataBlockBase<EnemyDataBlock>
{
    public EnemyDataBlock(nint pointer) : base(pointer)
    {
    }

    public EnemyDataBlock() : base(0)
    {
    }

    public Il2CppSystem.Collections.Generic.List<string> BasePrefabs;

    public uint BalancingDataId;
}
