// Stand-in for the game's WeaponMuzzleFlashDataBlock, written from ForgeCore's callers.

namespace GameData;

/// <summary>A weapon's muzzle flash prefabs and the shard that holds them.</summary>
public class WeaponMuzzleFlashDataBlock : GameDataBlockBase<WeaponMuzzleFlashDataBlock>
{
    public WeaponMuzzleFlashDataBlock(nint pointer) : base(pointer)
    {
    }

    public WeaponMuzzleFlashDataBlock() : base(0)
    {
    }

    public string muzzleFlashFPS;

    public string muzzleFlash3RD;

    public AssetShards.AssetBundleName AssetBundleName;

    public AssetShards.AssetBundleShard AssetBundleShard;
}
