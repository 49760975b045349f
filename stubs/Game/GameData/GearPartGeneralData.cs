// Stand-in for the game's GearPartGeneralData, written from ForgeCore's callers.

namespace GameData;

/// <summary>A gear part's model and the bundle and shard it is authored in.</summary>
public class GearPartGeneralData : Il2CppSystem.Object
{
    public GearPartGeneralData(nint pointer) : base(pointer)
    {
    }

    public GearPartGeneralData() : base(0)
    {
    }

    public string Model;
    public AssetShards.AssetBundleName AssetBundle;
    public AssetShards.AssetBundleShard BundleShard;
}
