// Stand-in for the game's AssetShards.AssetBundleName, written from ForgeCore's callers (no values are named there).
namespace AssetShards;

public enum AssetBundleName
{
}
