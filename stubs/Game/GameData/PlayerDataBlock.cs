// Stand-in for the game's PlayerDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>The player's movement data.</summary>
public class PlayerDataBlock : GameDataBlockBase<PlayerDataBlock>
{
    public PlayerDataBlock(nint pointer) : base(pointer)
    {
    }

    public PlayerDataBlock() : base(0)
    {
    }

    public float jumpVerticalVelocityMax;

    public float jumpVelInitial;
}
