// Stand-in for the game's RundownDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>A rundown: its expeditions by tier.</summary>
public class RundownDataBlock : GameDataBlockBase<RundownDataBlock>
{
    public RundownDataBlock(nint pointer) : base(pointer)
    {
    }

    public RundownDataBlock() : base(0)
    {
    }

    public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierA = new();

    public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierB = new();

    public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierC = new();

    public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierD = new();

    public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierE = new();
}
