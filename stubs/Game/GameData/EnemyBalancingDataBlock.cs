// Stand-in for the game's EnemyBalancingDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>An enemy type's balancing.</summary>
public class EnemyBalancingDataBlock : GameDataBlockBase<EnemyBalancingDataBlock>
{
    public EnemyBalancingDataBlock(nint pointer) : base(pointer)
    {
    }

    public EnemyBalancingDataBlock() : base(0)
    {
    }

    public float EnemyCollisionRadius;
}
