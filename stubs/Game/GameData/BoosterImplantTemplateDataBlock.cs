// Stand-in for the game's GameData.BoosterImplantTemplateDataBlock, written from ForgeCore's callers.
namespace GameData;

public class BoosterImplantTemplateDataBlock : GameDataBlockBase<BoosterImplantTemplateDataBlock>
{
    public BoosterImplantTemplateDataBlock(nint pointer) : base(pointer) { }
    public BoosterImplantTemplateDataBlock() : base(0) { }

    public string PublicName = "";

    /// <summary>The booster's shown name by its ID, or null when there is no such booster.</summary>
    public static string GetPublicName(uint id) => GetBlock(id)?.PublicName;
}
