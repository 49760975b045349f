// Stand-in for the game's RecoilDataBlock, written from ForgeCore's callers.
using UnityEngine;

namespace GameData;

/// <summary>A weapon's recoil.</summary>
public class RecoilDataBlock : GameDataBlockBase<RecoilDataBlock>
{
    public RecoilDataBlock(nint pointer) : base(pointer)
    {
    }

    public RecoilDataBlock() : base(0)
    {
    }

    public MinMaxValue power;

    public float hipFireCrosshairRecoilPop;

    public Vector2 recoilPosImpulse;

    public Vector2 recoilPosShift;

    public Vector2 recoilRotImpulse;

    public float concussionIntensity;
}
